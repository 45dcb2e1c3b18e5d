/*
 * Holds the licence state a product works with: the code, whether demo mode is allowed and active,
 * the demo days left and first day, and the application version. Subclasses fill these protected
 * fields and implement identifying the machine, checking, generating, requesting and saving a
 * licence. Two static helpers classify a LicenceState.
 */
using System;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace Raldanor.Common.Licence
{
    // los modelos de licencia que se utilizarán en los productos comerciales
    public abstract class LicenceBase
    {
        protected string _licenceCode = string.Empty;
        public string LicenceCode { get { return _licenceCode; } }

        protected bool _canBeDemo;
        public bool CanBeDemo { get { return _canBeDemo; } }

        protected bool _isDemo;
        public bool IsDemo { get { return _isDemo; } }

        protected long _demoDaysLeft;
        public long DemoDaysLeft { get { return _demoDaysLeft; } }

        /// <summary>
        /// MinValue means no demo first day has been recorded yet.
        /// </summary>
        protected DateTime _demoFirstDay = DateTime.MinValue;
        public DateTime DemoFirstDay { get { return _demoFirstDay; } }

        protected string _appVersion = string.Empty;
        public string AppVersion { get { return _appVersion; } set { _appVersion = value; } }

        public LicenceBase(bool canBeDemo, string appVersion)
        {
            _canBeDemo = canBeDemo;
            _appVersion = appVersion;
        }

        /// <summary>
        /// True for Undefined as well as Valid; every other state gives false.
        /// </summary>
        public static bool LicenceStateValid(LicenceState licenceState)
        {
            return ((licenceState == LicenceState.Undefined) || (licenceState == LicenceState.Valid));
        }

        /// <summary>
        /// True only for Undefined and DemoExpired.
        /// </summary>
        public static bool LicenceStateDemo(LicenceState licenceState)
        {
            return ((licenceState == LicenceState.Undefined) || (licenceState == LicenceState.DemoExpired));
        }

        public abstract string GetMachineIdent();
        public abstract LicenceState CheckLicence();
        public abstract string GenerateNewLicenceCode();
        public abstract LicenceState AskForNewLicence();
        public abstract LicenceState SaveLicence(string licence);
    }
}
