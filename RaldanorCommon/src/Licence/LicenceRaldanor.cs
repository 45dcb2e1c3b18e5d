/*
 * Checks and stores a per-product licence kept in tbl_llicencies, where the row for each tipus
 * holds an activation code and an encrypted XML licence string. CheckLicence runs
 * CheckLicenceIntern, which reads or creates that row, fetches a licence from the licences web
 * service when none is stored, and hands the string to ParseLicence. ParseLicence decrypts it with
 * the passphrase and checks demo dates, activation and maintenance status, and seats in
 * tbl_llicencies_detalls, rewriting the stored licence as its check dates change. The delegate
 * supplies the machine code, hears about failures and may be asked for a replacement licence.
 */
namespace Raldanor.Common.Licence
{
	using System;
	using System.Text;
	using System.Xml;
	using System.Data;

	using FirebirdSql.Data.FirebirdClient;
	using Raldanor.Common.Xml;
	using Raldanor.Common.Database;

	/// <summary>
	/// Reasons a licence check could not be completed, passed to
	/// ILicenceRaldanorDelegate.NotifyMessage.
	/// </summary>
	public enum EnumLicenceRaldanorMessageType
	{
		CouldNotCheckActivation,
		CouldNotCheckSupport
	}

	/// <summary>
	/// Lets the host application supply the machine code, ask the user for a new licence and
	/// receive notices. Every caller in LicenceRaldanor checks for a null delegate first, so a null
	/// delegate is allowed.
	/// </summary>
	public interface ILicenceRaldanorDelegate
	{
		string GetMachineCode();
		LicenceState AskForNewLicence(LicenceState currentState, LicenceRaldanor licence);

		void NotifyMessage(EnumLicenceRaldanorMessageType type, LicenceRaldanor licence);
		void NotifyGetLicenceError(Raldanor.ELicencesWebService.ResponseErrorCodes errorCode, LicenceRaldanor licence);
	}

	/// <summary>
	/// Does nothing: it gives an empty machine code, hands the current state back unchanged from
	/// AskForNewLicence and drops notices. Every method is virtual, so subclasses override only
	/// what they need.
	/// </summary>
	public class LicenceRaldanorDelegateDummy : ILicenceRaldanorDelegate
	{
		public virtual string GetMachineCode()
		{
			return string.Empty;
		}

		public virtual LicenceState AskForNewLicence(LicenceState currentState, LicenceRaldanor licence)
		{
			return currentState;
		}

        public virtual void NotifyMessage(EnumLicenceRaldanorMessageType type, LicenceRaldanor licence)
        {
        }

        public virtual void NotifyGetLicenceError(Raldanor.ELicencesWebService.ResponseErrorCodes errorCode, LicenceRaldanor licence)
        {
        }
    }

	/// <summary>
	/// Dummy delegate that writes the two notices and licence fetch errors to a LogBase; with a
	/// null log it behaves exactly like the base.
	/// </summary>
	public class LicenceRaldanorDelegateDummyWithLog : LicenceRaldanorDelegateDummy
	{
		LogBase _log;
		public LicenceRaldanorDelegateDummyWithLog(LogBase log)
			: base()
		{
			_log = log;
		}

        public override void NotifyMessage(EnumLicenceRaldanorMessageType type, LicenceRaldanor licence)
        {
            base.NotifyMessage(type, licence);

            if (_log != null)
            {
                switch (type)
                {
                    case EnumLicenceRaldanorMessageType.CouldNotCheckActivation:
                        _log.LogLine("Couldn't check license activation" + GetLicenceInfo(licence));
                        break;
                    case EnumLicenceRaldanorMessageType.CouldNotCheckSupport:
                        _log.LogLine("Couldn't check license maintenance" + GetLicenceInfo(licence));
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the suffix appended to each log line from the licence's LicenceType and
        /// NomLlicenciat; it reads both through licence, so a null licence would throw here.
        /// </summary>
        private string GetLicenceInfo(LicenceRaldanor licence)
        {
            return " (licence type: " + licence.LicenceType + ", licensed to: " + licence.NomLlicenciat + ")";
        }

        public override void NotifyGetLicenceError(Raldanor.ELicencesWebService.ResponseErrorCodes errorCode, LicenceRaldanor licence)
        {
            base.NotifyGetLicenceError(errorCode, licence);

            if (_log != null)
            {
                _log.LogLine("Couldn't get license" + GetLicenceInfo(licence));
            }
        }
	}

	public class LicenceRaldanor : LicencePC
	{
		/// <summary>
		/// XML element names inside the encrypted licence. GenerateDemoLicence and
		/// GenerateValidLicence write them and ParseLicence reads them back, so renaming one makes
		/// stored licences unreadable.
		/// </summary>
		private static string XmlNodeNameLicence = "licence";
		private static string XmlNodeNameCode = "code";
		private static string XmlNodeNameDemo = "demo";
		private static string XmlNodeNameFirstDay = "first_day";
		private static string XmlNodeNameLastDay = "last_day";

		/// <summary>
		/// A demo lasts this long from its first day: ParseLicence expires it once the elapsed
		/// whole days exceed 30.
		/// </summary>
		public const int MaxDemoDays = 30;
		/// <summary>
		/// Grace period for failed online checks: once the first failed activation or maintenance
		/// check is more than 30 days old, the licence is treated as Invalid.
		/// </summary>
		private const int MaxCheckDays = 30;

		/// <summary>
		/// Key for Common.EncryptString and DecryptString; it must match the key used when the
		/// stored licences were generated.
		/// </summary>
		private string _passphrase = string.Empty;
		private DatabaseBase _database;

		public DatabaseBase Database
		{
			get { return _database; }
			set { _database = value; }
		}
		private ILicenceRaldanorDelegate _delegate;

		public ILicenceRaldanorDelegate Delegate
		{
			get { return _delegate; }
			set { _delegate = value; }
		}

		/// <summary>
		/// Product type; every table query uses it as the tipus key, and it is sent as ProductType
		/// to the web service.
		/// </summary>
		private short _licenceType = 1;

		public int LicenceType
		{
			get { return _licenceType; }
		}

		/// <summary>
		/// MachineId is taken from the delegate only when the base left it blank. This overload
		/// keeps CheckNumLicences at its default of true.
		/// </summary>
		public LicenceRaldanor(string passphrase, DatabaseBase database, short licenceType, bool canBeDemo, string appVersion, ILicenceRaldanorDelegate del = null)
			: base(canBeDemo, appVersion)
		{
			_passphrase = passphrase;
			_database = database;
			_licenceType = licenceType;
			_delegate = del;

			if (_delegate != null && string.IsNullOrWhiteSpace(MachineId))
			{
				MachineId = _delegate.GetMachineCode();
			}
		}

		/// <summary>
		/// Same as the other constructor, but also sets whether ParseLicence enforces the seat
		/// count in tbl_llicencies_detalls.
		/// </summary>
		public LicenceRaldanor(string passphrase, DatabaseBase database, short licenceType, bool canBeDemo, string appVersion, bool checkNumLicences, ILicenceRaldanorDelegate del = null)
			: base(canBeDemo, appVersion)
		{
			_passphrase = passphrase;
			_database = database;
			_licenceType = licenceType;
			_delegate = del;

			if (_delegate != null && string.IsNullOrWhiteSpace(MachineId))
			{
				MachineId = _delegate.GetMachineCode();
			}

			_checkNumLicences = checkNumLicences;
		}

		/// <summary>
		/// Public entry point. An Invalid result caused by a failed activation or maintenance check
		/// becomes delegate notices and a fresh licence row; the delegate may then offer a new
		/// licence for other non-valid states.
		/// </summary>
		public override LicenceState CheckLicence()
		{
			LicenceState state = CheckLicenceIntern();

			if (state == LicenceState.Invalid)
			{
				if (_errActiva || _errManteniment)
				{
					if (_errActiva && _delegate != null)
					{
						_delegate.NotifyMessage(EnumLicenceRaldanorMessageType.CouldNotCheckActivation, this);
					}
					if (_errManteniment && _delegate != null)
					{
						_delegate.NotifyMessage(EnumLicenceRaldanorMessageType.CouldNotCheckSupport, this);
					}
					// Drops the stored licence and issues a new activation code, so the next check
					// starts from an empty licence string and fetches one again.
					ResetCurrentLicence();
				}
			}

			// Inactive, AllLicencesUsed and NetworkUnavailable come from the machine or seat
			// check, not from the licence text, so they are returned without asking for a new
			// licence.
			if (!LicenceStateValid(state) && state != LicenceState.Inactive && state != LicenceState.AllLicencesUsed &&
				state != LicenceState.NetworkUnavailable && _delegate != null)
			{
				return _delegate.AskForNewLicence(state, this);
			}

			return state;
		}

		/// <summary>
		/// Reads the row for this licence type, using only the first one returned, or creates it
		/// when absent, and returns the parsed state.
		/// </summary>
		private LicenceState CheckLicenceIntern()
		{
			string licenceStr = string.Empty;
			bool bExisteix = false;

			string sql = string.Format("select * from tbl_llicencies where tipus={0}", _licenceType);
			using (IDbCommand cmd = _database.CreateCommand(sql))
			{
				using (IDataReader reader = cmd.ExecuteReader())
				{
					bExisteix = reader.Read();
					if (bExisteix)
					{
						licenceStr = _database.GetReaderValueString(reader, "llicencia");
						_licenceCode = _database.GetReaderValueString(reader, "codi");
					}
				}
			}

			if (bExisteix)
			{
				// A row without a code gets a new one in memory only. ParseLicence compares the
				// licence's own code against it, so a licence made for another code turns Invalid.
				if (string.IsNullOrWhiteSpace(_licenceCode))
				{
					_licenceCode = GenerateNewLicenceCode();
				}

				bool bTrySaveLicence = false;
				// No stored licence: ask the web service, and save the result only once it parses
				// as Valid.
				if (string.IsNullOrWhiteSpace(licenceStr))
				{
					licenceStr = GetInternetLicence();
					bTrySaveLicence = true;
				}

				if (!string.IsNullOrWhiteSpace(_licenceCode) && !string.IsNullOrWhiteSpace(licenceStr))
				{
					LicenceState state = ParseLicence(licenceStr, _licenceCode);

					if (state == LicenceState.Valid && bTrySaveLicence != false)
					{
						SaveLicence(licenceStr, false);
					}
					else if (LicenceStateDemo(state))
					{
						// A demo licence is rewritten on each check, keeping its first day and
						// setting the last day to today. ParseLicence compares that last day
						// against the current time on later runs.
						licenceStr = GenerateDemoLicence(_passphrase, _licenceCode, _demoFirstDay);
						SaveLicence(licenceStr, false);
					}

					// Also reached for non-valid states such as Invalid on a code mismatch;
					// nothing is saved then.
					return state;
				}
			}
			else
			{
				// First run for this type: make a new code, then either a demo starting today when
				// demos are allowed, or a licence from the web service.
				_licenceCode = GenerateNewLicenceCode();

				if (_canBeDemo)
				{
					licenceStr = GenerateDemoLicence(_passphrase, _licenceCode, DateTime.Today);
				}
				else
				{
					licenceStr = GetInternetLicence();
				}

				// The row is inserted without licence text; SaveLicence below parses the string
				// and stores it only if it passes.
				string format = "insert into tbl_llicencies(tipus,maquina,codi,data_alta) values({0},'{1}','{2}','{3}')";

				sql = string.Format(format, _licenceType, _database.ParseStringToSQL(MachineId), _database.ParseStringToSQL(_licenceCode), _database.ParseDateTimeToSQL(DateTime.Now));

				IDbCommand cmd = _database.CreateCommand(sql);
				try
				{
					cmd.ExecuteNonQuery();
				}
				finally
				{
					if (cmd != null)
					{
						cmd.Dispose();
					}
				}

				if (!string.IsNullOrWhiteSpace(licenceStr))
				{
					// Parses with parse set to true, which fills the licence fields and writes the
					// string only when LicenceStateValid accepts the result.
					return SaveLicence(licenceStr, true);
				}
			}

			// Reached when the code or licence string ended up empty, for example when the web
			// service returned nothing.
			return LicenceState.Invalid;
		}

		/// <summary>
		/// Without a delegate there is no way to obtain a licence, so the answer is Invalid.
		/// </summary>
		public override LicenceState AskForNewLicence()
		{
			if (_delegate != null)
			{
				return _delegate.AskForNewLicence(LicenceState.Invalid, this);
			}
			return LicenceState.Invalid;
		}

		public override LicenceState SaveLicence(string licence)
		{
			return SaveLicence(licence, true);
		}

		/// <summary>
		/// With parse false the string is taken as Valid and written at once. ParseLicence relies
		/// on this to store a rewritten licence without calling itself again.
		/// </summary>
		private LicenceState SaveLicence(string licence, bool parse)
		{
			LicenceState state = LicenceState.Valid;

			if (parse)
			{
				state = ParseLicence(licence, _licenceCode);
			}

			if (LicenceStateValid(state))
			{
				string sql;

				sql = string.Format("update tbl_llicencies set llicencia='{0}' where tipus={1}", _database.ParseStringToSQL(licence), _licenceType);

				using (IDbCommand cmd = _database.CreateCommand(sql))
				{
					cmd.ExecuteNonQuery();
				}

				return state;
			}

			return state;
		}

		/// <summary>
		/// Builds the demo XML without indentation (code, demo set to 1, first day, and today as
		/// last day) and encrypts it with the passphrase.
		/// </summary>
		public static string GenerateDemoLicence(string passphrase, string code, DateTime firstDay)
		{
			SettingsParser parser = new SettingsParser();
			parser.Indentation = 0;

			parser.PutString(XmlNodeNameCode, code);

			parser.PutInt(XmlNodeNameDemo, 1);
			parser.PutDateTime(XmlNodeNameFirstDay, firstDay);
			parser.PutDateTime(XmlNodeNameLastDay, DateTime.Today);

			return Common.EncryptString(parser.WriteString(XmlNodeNameLicence), passphrase);
		}

		private static string XmlNodeNameNumLicences = "num_licences";
		private static string XmlNodeNameLicensedName = "name_licensed";
		private static string XmlNodeNameVersion = "version";
		private static string XmlNodeNameActive = "active";
		private static string XmlNodeNameMaintenance = "maintenance";
		private static string XmlNodeNameActiveCheckFirstDay = "active_check_first_day";
		private static string XmlNodeNameMaintenanceCheckFirstDay = "maintenance_check_first_day";
		private static string XmlNodeNameActiveCheckLastDay = "active_check_last_day";
		private static string XmlNodeNameMaintenanceCheckLastDay = "maintenance_check_last_day";

		/// <summary>
		/// Encodes a full licence. Check dates equal to DateTime.MinValue are left out, and
		/// ParseLicence reads a missing date back as MinValue, so that value survives the round
		/// trip.
		/// </summary>
		public static string GenerateValidLicence(string passphrase, string code, int numLicences, string licensedName,
			string versioComprada, bool activa, bool manteniment,
			DateTime activaCheckFirstDay, DateTime mantenimentCheckFirstDay, DateTime activaCheckLastDay, DateTime mantenimentCheckLastDay)
		{
			SettingsParser parser = new SettingsParser();
			parser.Indentation = 0;

			parser.PutString(XmlNodeNameCode, code);

			parser.PutInt(XmlNodeNameNumLicences, numLicences);
			parser.PutString(XmlNodeNameLicensedName, licensedName);
			parser.PutString(XmlNodeNameVersion, versioComprada);
			parser.PutInt(XmlNodeNameActive, activa ? 1 : 0);
			parser.PutInt(XmlNodeNameMaintenance, manteniment ? 1 : 0);
			if (activaCheckFirstDay != DateTime.MinValue)
			{
				parser.PutDateTime(XmlNodeNameActiveCheckFirstDay, activaCheckFirstDay);
			}
			if (mantenimentCheckFirstDay != DateTime.MinValue)
			{
				parser.PutDateTime(XmlNodeNameMaintenanceCheckFirstDay, mantenimentCheckFirstDay);
			}
			if (activaCheckLastDay != DateTime.MinValue)
			{
				parser.PutDateTime(XmlNodeNameActiveCheckLastDay, activaCheckLastDay);
			}
			if (mantenimentCheckLastDay != DateTime.MinValue)
			{
				parser.PutDateTime(XmlNodeNameMaintenanceCheckLastDay, mantenimentCheckLastDay);
			}

			return Common.EncryptString(parser.WriteString(XmlNodeNameLicence), passphrase);
		}

		/// <summary>
		/// Full licence with no check dates recorded.
		/// </summary>
		public static string GenerateValidLicence(string passphrase, string code, int numLicences, string licensedName, string versioComprada, bool activa, bool manteniment)
		{
			return GenerateValidLicence(passphrase, code, numLicences, licensedName, versioComprada, activa, manteniment,
				DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
		}

		/// <summary>
		/// Re-encodes the currently parsed state; ParseLicence calls it after changing check dates
		/// or flags, so SaveLicence can store the updated licence.
		/// </summary>
		public string GenerateValidLicence(string passphrase)
		{
			return GenerateValidLicence(passphrase, _licenceCode, _numLlicencies, _nomLlicenciat, _versioComprada, _activa, _manteniment,
				_activaCheckFirstDay, _mantenimentCheckFirstDay, _activaCheckLastDay, _mantenimentCheckLastDay);
		}

		/// <summary>
		/// When false, ParseLicence returns Valid for any licence with a positive seat count
		/// without touching tbl_llicencies_detalls.
		/// </summary>
		private bool _checkNumLicences = true;

		public bool CheckNumLicences
		{
			get { return _checkNumLicences; }
			set { _checkNumLicences = value; }
		}

		private string _internetLanguage = "en_EN";

		public string InternetLanguage
		{
			get { return _internetLanguage; }
			set { _internetLanguage = value; }
		}

		/// <summary>
		/// When false, ParseLicence makes no web service calls and relies only on the check dates
		/// stored in the licence.
		/// </summary>
		private bool _doCheksInternet = true;

		public bool DoCheksInternet
		{
			get { return _doCheksInternet; }
			set { _doCheksInternet = value; }
		}

		private int _numLlicencies = 0;

		public int NumLlicencies
		{
			get { return _numLlicencies; }
		}
		private string _nomLlicenciat = string.Empty;

		public string NomLlicenciat
		{
			get { return _nomLlicenciat; }
		}
		private string _versioComprada = string.Empty;

		public string VersioComprada
		{
			get { return _versioComprada; }
		}
		private bool _activa;

		public bool Activa
		{
			get { return _activa; }
		}
		private bool _manteniment;

		public bool Manteniment
		{
			get { return _manteniment; }
		}
		/// <summary>
		/// First and latest dates of failed online checks, with MinValue meaning none recorded.
		/// They are stored inside the licence string, not in separate table columns.
		/// </summary>
		private DateTime _activaCheckFirstDay = DateTime.MinValue;
		private DateTime _mantenimentCheckFirstDay = DateTime.MinValue;
		private DateTime _activaCheckLastDay = DateTime.MinValue;
		private DateTime _mantenimentCheckLastDay = DateTime.MinValue;

		/// <summary>
		/// Set by ParseLicence when Invalid comes from the activation or maintenance check;
		/// CheckLicence reads them to notify the delegate and reset the licence.
		/// </summary>
		private bool _errActiva;
		public bool ErrActiva
		{
			get { return _errActiva; }
		}
		private bool _errManteniment;
		public bool ErrManteniment
		{
			get { return _errManteniment; }
		}

		/// <summary>
		/// Decrypts and checks a licence string against code and fills the licence fields. Any
		/// exception from decryption, XML reading or version parsing is swallowed and ends as
		/// Invalid.
		/// </summary>
		private LicenceState ParseLicence(string licence, string code)
		{
			try
			{
				string xmlLicence;
				xmlLicence = Common.DecryptString(licence, _passphrase);

				SettingsParser parser = new SettingsParser();
				parser.Indentation = 0;

				parser.ReadString(xmlLicence, XmlNodeNameLicence);

				// Cleared only after the XML has been read, so a decryption failure leaves the
				// previous flag values in place.
				_errActiva = false;
				_errManteniment = false;

				String checkCode = parser.GetString(XmlNodeNameCode);
				if (checkCode != code)
				{
					return LicenceState.Invalid;
				}

				// Demo only when the demo element is exactly 1; a missing element reads as 0.
				_isDemo = parser.GetInt(XmlNodeNameDemo, 0) == 1;

				TimeSpan ts;

				if (_isDemo)
				{
					if (!_canBeDemo)
					{
						return LicenceState.Invalid;
					}

					_demoFirstDay = parser.GetDateTime(XmlNodeNameFirstDay, DateTime.MinValue);
					DateTime dtLast = parser.GetDateTime(XmlNodeNameLastDay, DateTime.MinValue);
					// Missing dates, a last day before the first, or a last day later than now all
					// count as expired.
					if (_demoFirstDay == DateTime.MinValue || dtLast == DateTime.MinValue ||
						dtLast < _demoFirstDay || dtLast > DateTime.Now)
					{
						return LicenceState.DemoExpired;
					}
					// Example: a first day 10 days ago gives ts.Days of 10 and 20 days left. Day
					// 30 still returns Demo with 0 days left; day 31 expires.
					ts = DateTime.Now - _demoFirstDay;
					if (ts.Days > MaxDemoDays)
					{
						return LicenceState.DemoExpired;
					}
					_demoDaysLeft = MaxDemoDays - ts.Days;
					return LicenceState.Demo;
				}

				_numLlicencies = parser.GetInt(XmlNodeNameNumLicences);
				_nomLlicenciat = parser.GetString(XmlNodeNameLicensedName);
				_versioComprada = parser.GetString(XmlNodeNameVersion);
				_activa = parser.GetInt(XmlNodeNameActive) == 1;
				_manteniment = parser.GetInt(XmlNodeNameMaintenance) == 1;
				_activaCheckFirstDay = parser.GetDateTime(XmlNodeNameActiveCheckFirstDay, DateTime.MinValue);
				_mantenimentCheckFirstDay = parser.GetDateTime(XmlNodeNameMaintenanceCheckFirstDay, DateTime.MinValue);
				_activaCheckLastDay = parser.GetDateTime(XmlNodeNameActiveCheckLastDay, DateTime.MinValue);
				_mantenimentCheckLastDay = parser.GetDateTime(XmlNodeNameMaintenanceCheckLastDay, DateTime.MinValue);

				// The activation check runs only for an inactive licence; an active one goes
				// straight to the version check.
				if (!_activa)
				{
					// A last failed check dated after today fails at once.
					if (_activaCheckLastDay != DateTime.MinValue && _activaCheckLastDay > DateTime.Today)
					{
						_errActiva = true;
						return LicenceState.Invalid;
					}
					// Example: a first failed check 31 days ago gives ts.Days of 31, which exceeds
					// 30, so today is recorded as the last check, the licence is saved and Invalid
					// is returned.
					if (_activaCheckFirstDay != DateTime.MinValue)
					{
						ts = DateTime.Today - _activaCheckFirstDay;
						if (ts.Days > MaxCheckDays)
						{
							_activaCheckLastDay = DateTime.Today;
							SaveLicence(GenerateValidLicence(_passphrase), false);
							_errActiva = true;
							return LicenceState.Invalid;
						}
					}

					if (_doCheksInternet)
					{
						// The result of the call is ignored; if the call fails, _activa stays
						// false and the run counts as another failed check.
						CheckInternetActive();
						if (!_activa)
						{
							// Records the failure and starts the grace period on the first one;
							// validation then carries on, so the licence stays usable during that
							// period.
							_activaCheckLastDay = DateTime.Today;
							if (_activaCheckFirstDay == DateTime.MinValue)
							{
								_activaCheckFirstDay = DateTime.Today;
							}
							SaveLicence(GenerateValidLicence(_passphrase), false);
						}
						else
						{
							// Active online: clear both check dates and store the licence as
							// active, so later runs skip this block.
							_activaCheckFirstDay = DateTime.MinValue; ;
							_activaCheckLastDay = DateTime.MinValue;
							_activa = true;
							SaveLicence(GenerateValidLicence(_passphrase), false);
						}
					}
				}

				string ver1 = _versioComprada;
				string ver2 = _appVersion;

				int dotpos0 = _versioComprada.IndexOf('.');
				int dotpos1 = _versioComprada.IndexOf('.', dotpos0 + 1);
				int dotpos2 = _versioComprada.IndexOf('.', dotpos1 + 1);
				int dotpos20 = _appVersion.IndexOf('.');
				int dotpos21 = _appVersion.IndexOf('.', dotpos20 + 1);
				int dotpos22 = _appVersion.IndexOf('.', dotpos21 + 1);

				ver1 = ver1.Substring(0, dotpos2);
				ver2 = ver2.Substring(0, dotpos22);

				if (ver1 != ver2)
				{
					// A version mismatch needs maintenance; without it the licence is Invalid for
					// this app version.
					if (!_manteniment)
					{
						_errManteniment = true;
						return LicenceState.Invalid;
					}
					if (_mantenimentCheckLastDay != DateTime.MinValue && _mantenimentCheckLastDay > DateTime.Today)
					{
						_errManteniment = true;
						return LicenceState.Invalid;
					}
					// Same 30-day grace rule as the activation check, applied to the maintenance
					// check dates.
					if (_mantenimentCheckFirstDay != DateTime.MinValue)
					{
						ts = DateTime.Today - _mantenimentCheckFirstDay;
						if (ts.Days > MaxCheckDays)
						{
							_mantenimentCheckLastDay = DateTime.Today;
							SaveLicence(GenerateValidLicence(_passphrase), false);
							_errManteniment = true;
							return LicenceState.Invalid;
						}
					}

					if (_doCheksInternet)
					{
						// A successful call refreshes _manteniment. If maintenance is still
						// active, the purchased version becomes the app version, so the next run
						// matches and skips this block.
						if (CheckInternetMaintenance())
						{
							if (_manteniment)
							{
								_versioComprada = _appVersion;

								_mantenimentCheckFirstDay = DateTime.MinValue;
								_mantenimentCheckLastDay = DateTime.MinValue;
							}
							else
							{
								_mantenimentCheckLastDay = DateTime.Today;
							}
							SaveLicence(GenerateValidLicence(_passphrase), false);

							if (!_manteniment)
							{
								_errManteniment = true;
								return LicenceState.Invalid;
							}
						}
						else
						{
							// The service could not be reached or answered with an error: record
							// the failure, start the grace period if needed, and carry on.
							_mantenimentCheckLastDay = DateTime.Today;
							if (_mantenimentCheckFirstDay == DateTime.MinValue)
							{
								_mantenimentCheckFirstDay = DateTime.Today;
							}
							SaveLicence(GenerateValidLicence(_passphrase), false);
						}
					}
				}

				// Seat check. A non-demo licence whose seat count isn't positive falls through to
				// the final Invalid.
				if (_numLlicencies > 0)
				{
					if (!_checkNumLicences)
					{
						return LicenceState.Valid;
					}
					// GetMachineIdent comes from the base class, with the delegate's machine code
					// as fallback; with neither, the state is NetworkUnavailable.
					string machineIdent = GetMachineIdent();
					if (string.IsNullOrWhiteSpace(machineIdent) && _delegate != null)
					{
						machineIdent = _delegate.GetMachineCode();
					}
					if (string.IsNullOrWhiteSpace(machineIdent))
					{
						return LicenceState.NetworkUnavailable;
					}
					// If this machine already has a row, its actiu flag decides the result without
					// counting seats.
					string sql = string.Format("select id_llicencia_detall,actiu from tbl_llicencies_detalls where tipus={0} and identificador like '{1}'",
						_licenceType, _database.ParseStringToSQL(machineIdent));
					using (IDbCommand cmd = _database.CreateCommand(sql))
					{
						using (IDataReader reader = cmd.ExecuteReader())
						{
							if (reader.Read())
							{
								if (_database.GetReaderValueInt16(reader, "actiu") == 1)
								{
									return LicenceState.Valid;
								}
								else
								{
									return LicenceState.Inactive;
								}
							}
						}
					}

					// Otherwise active seats for this type are counted. With 3 allowed and 2
					// active, this machine is registered and the result is Valid; with 3 active,
					// the result is AllLicencesUsed.
					int total = _database.GetTableCount("tbl_llicencies_detalls", "id_llicencia_detall",
						string.Format("tipus={0} and actiu=1", _licenceType));

					if (total < _numLlicencies)
					{
						string format = "insert into tbl_llicencies_detalls(tipus,maquina,identificador,data_alta) values({0},'{1}','{2}','{3}')";

						sql = string.Format(format, _licenceType, _database.ParseStringToSQL(MachineId), _database.ParseStringToSQL(machineIdent), _database.ParseDateTimeToSQL(DateTime.Now));

						IDbCommand cmd = _database.CreateCommand(sql);
						try
						{
							cmd.ExecuteNonQuery();
						}
						finally
						{
							if (cmd != null)
							{
								cmd.Dispose();
							}
						}

						return LicenceState.Valid;
					}
					else
					{
						return LicenceState.AllLicencesUsed;
					}
				}
			}
			catch (Exception)
			{
			}

			return LicenceState.Invalid;
		}

		/// <summary>
		/// Replaces the row for this type with one that has a new code and a null licence; licences
		/// made for the old code no longer match.
		/// </summary>
		private void ResetCurrentLicence()
		{
			string sql = string.Format("delete from tbl_llicencies where tipus={0}", _licenceType);
			using (IDbCommand cmd = _database.CreateCommand(sql))
			{
				cmd.ExecuteNonQuery();
			}
			_licenceCode = GenerateNewLicenceCode();

			string format = "insert into tbl_llicencies(tipus,maquina,codi,llicencia,data_alta) values({0},'{1}','{2}',null,'{3}')";

			sql = string.Format(format, _licenceType, _database.ParseStringToSQL(MachineId), _database.ParseStringToSQL(_licenceCode), _database.ParseDateTimeToSQL(DateTime.Now));

			IDbCommand insertCmd = _database.CreateCommand(sql);
			try
			{
				insertCmd.ExecuteNonQuery();
			}
			finally
			{
				if (insertCmd != null)
				{
					insertCmd.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns true only when the service answers Ok, and then sets value to whether the status
		/// is Active. Other response types and exceptions return false and leave value unchanged;
		/// the client is closed in every case.
		/// </summary>
		private bool CheckWSStatus(Raldanor.ELicencesWebService.LicenceCheckType checkType, ref bool value)
		{
			try
			{
				var client = ECommon.CreateWebServiceLicencesClient();

				try
				{
					Raldanor.ELicencesWebService.RequestCheckLicenceStatus request = new Raldanor.ELicencesWebService.RequestCheckLicenceStatus();

					request.ActivationCode = _licenceCode;
					request.ProductType = _licenceType;
					request.CheckType = checkType;

					Raldanor.ELicencesWebService.ServiceResponseCheckLicenceStatus response = client.CheckLicenceStatus(request);

					switch (response.Type)
					{
						case Raldanor.ELicencesWebService.ResponseType.Ok:
							{
								value = response.Status == Raldanor.ELicencesWebService.LicenceStatus.Active;

								return true;
							}
					}
				}
				finally
				{
					client.Close();
				}
			}
			catch (Exception)
			{
			}

			return false;
		}

		/// <summary>
		/// Writes the result into _activa through ref.
		/// </summary>
		private void CheckInternetActive()
		{
			CheckWSStatus(Raldanor.ELicencesWebService.LicenceCheckType.Active, ref _activa);
		}

		/// <summary>
		/// Writes the result into _manteniment through ref and reports whether the call succeeded.
		/// </summary>
		private bool CheckInternetMaintenance()
		{
			return CheckWSStatus(Raldanor.ELicencesWebService.LicenceCheckType.Support, ref _manteniment);
		}

		/// <summary>
		/// Uses the ClientKey from EUpdaterSettings; returns an empty string when the key is blank
		/// or reading the settings throws.
		/// </summary>
		public string GetInternetLicence()
		{
			try
			{
				EUpdaterSettings updaterSettings = new Raldanor.Common.Xml.EUpdaterSettings();

				if (!string.IsNullOrWhiteSpace(updaterSettings.ClientKey))
				{
					return GetInternetLicence(updaterSettings.ClientKey);
				}
			}
			catch (Exception) {}

			return string.Empty;
		}

		/// <summary>
		/// Requests a licence for this type and the current activation code, so _licenceCode must
		/// be set first. Non-Ok responses go to the delegate with their error code, and every
		/// failure returns an empty string.
		/// </summary>
		public string GetInternetLicence(string clientKey)
		{
			try
			{
				var client = ECommon.CreateWebServiceLicencesClient();

				try
				{
					Raldanor.ELicencesWebService.RequestGetLicence request = new Raldanor.ELicencesWebService.RequestGetLicence();

					request.ClientKey = clientKey;
					request.ProductType = _licenceType;
					request.ActivationCode = _licenceCode;

					Raldanor.ELicencesWebService.ServiceResponseGetLicence response = client.GetLicence(request);

					switch (response.Type)
					{
						case Raldanor.ELicencesWebService.ResponseType.Ok:
							{
								return response.Licence;
							}
						default:
							{
								if (_delegate != null)
								{
									_delegate.NotifyGetLicenceError(response.ErrorCode, this);
								}
								break;
							}
					}
				}
				finally
				{
					client.Close();
				}
			}
			catch (Exception)
			{
			}

			return string.Empty;
		}
	}
}
