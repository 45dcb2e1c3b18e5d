/*
 * Gathers shared constants and helpers for the products: licence type codes, service names, pipe
 * addresses, and folder and file names, plus functions that turn them into full paths. Every path
 * starts from GetBasePath, which comes from the entry assembly's location, so results depend on
 * where the running executable sits. GetLog keeps one log per product folder in a static
 * dictionary and opens a new file when the day changes. SendEmail sends a single SMTP message, and
 * CreateWebServiceLicencesClient builds the licence service client from configuration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Net.Mail;
using System.Net;
using Raldanor.ELicencesWebService;

namespace Raldanor.Common
{
    public static class ECommon
    {
        public const short LicenceTypeUndefined = 0;
        public const short LicenceTypeAgil = 1;
        public const short LicenceTypeFuraServer = 2;
        public const short LicenceTypePreventivaGN = 3;

        public const short LicenceTypeRaldanorService = 4;
        public const short LicenceTypeEUpdater = 5;


        public const string ServiceNameEUpdater = "EUpdaterService";
        public const string ServiceNameFuraServer = "FuraServer";
        public const string ServiceNameFuraServerWeb = "FuraServerWeb";
        public const string ServiceNameRaldanorService = "RaldanorService";

        public const string PipeBaseAddressEUpdaterService = "net.pipe://localhost/EUpdaterService";
        public const string PipeBaseAddressRaldanorService = "net.pipe://localhost/RaldanorService";

        public const string DefaultBasePath = "\\Raldanor\\";

        public const string FolderBinaries = "bin";
        public const string FolderConfigurations = "cfg";
        public const string FolderLogs = "logs";
        public const string FolderTemporal = "tmp";
        public const string FolderBinaryBackup = "bin_bk";
        /// <summary>
        /// A format string whose {0} has to be filled with string.Format before use as a folder
        /// name.
        /// </summary>
        public const string FolderBinaryErr = "bin_err_{0}";
        public const string FolderEUpdater = "EUpdater";
        public const string FolderFuraServer = "FuraServer";
        public const string FolderRaldanorService = "RaldanorService";
        public const string FolderRaldanorServicePlugins = "plugins";
        public const string FolderEUpdaterNew = "EUpdaterNew";

        public const string SettingsFilenameEUpdater = "EUpdater.xml";
        public const string SettingsFilenameFuraServer = "FuraServer.xml";
        public const string SettingsFilenameRaldanorService = "RaldanorService.xml";

        public const string LogFilenameDateTimeFormat = "yyyy-MM-dd";
        public const string LogFileExtension = ".log";

        public enum FolderType
        {
            Binaries,
            Configurations,
            Logs,
            Temporal,
            BinaryBackup,
            EUpdaterNewVersion
        };

        public enum ProductType
        {
            Agil,
            FuraServer,
            PreventivaGN,
            RaldanorService,
            RaldanorServicePlugin,
            EUpdater
        };

        /// <summary>
        /// Replaces the last "\from\" segment of the path with "\to\". For "C:\R\bin\app.exe",
        /// "bin" and "bin_bk" the result is "C:\R\bin_bk\app.exe". The match is case-sensitive and
        /// needs a separator on both sides, so a final folder name with no trailing separator is
        /// not found and the path comes back unchanged.
        /// </summary>
        public static string RebasePath(string path, string fromFolderName, string toFolderName)
        {
            int pos_last_sep = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar + fromFolderName + System.IO.Path.DirectorySeparatorChar);
            if (pos_last_sep >= 0)
                return path.Substring(0, pos_last_sep) + System.IO.Path.DirectorySeparatorChar + toFolderName + System.IO.Path.DirectorySeparatorChar + path.Substring(pos_last_sep + fromFolderName.Length + 2);
            return path;
        }

        /// <summary>
        /// The base is the folder above the last "\bin\" in the entry assembly's path, e.g.
        /// "C:\Raldanor\bin\FuraServer\app.exe" gives "C:\Raldanor".
        /// </summary>
        public static string GetBasePath()
        {
            string entry_path = Common.GetAssemblyPath(Assembly.GetEntryAssembly());

            int pos_last_sep = entry_path.LastIndexOf(System.IO.Path.DirectorySeparatorChar + FolderBinaries + System.IO.Path.DirectorySeparatorChar);
            if (pos_last_sep >= 0)
                return entry_path.Substring(0, pos_last_sep);

            // Used when the entry assembly is not under a "bin" folder. Unlike the normal result,
            // this root-relative value ends with a separator.
            return DefaultBasePath;
        }

        /// <summary>
        /// Agil and PreventivaGN have no folder and fall to the empty default, which makes
        /// GetFullPath use the shared folder without a product subfolder. The plugin folder is
        /// nested, giving "RaldanorService\plugins".
        /// </summary>
        public static string GetProductFolder(ProductType productType)
        {
            switch (productType)
            {
                case ProductType.FuraServer:
                    return ECommon.FolderFuraServer;

                case ProductType.EUpdater:
                    return ECommon.FolderEUpdater;

                case ProductType.RaldanorService:
                    return ECommon.FolderRaldanorService;

                case ProductType.RaldanorServicePlugin:
                    return System.IO.Path.Combine(ECommon.FolderRaldanorService, ECommon.FolderRaldanorServicePlugins);

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Trims every trailing separator and adds exactly one, so "C:\a\\" and "C:\a" both become
        /// "C:\a\". Null and empty input are returned unchanged.
        /// </summary>
        public static string EnsureFinalDirSeparator(string path)
        {
            string return_path = path;
            if (!string.IsNullOrEmpty(return_path))
                return_path = return_path.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar }) + System.IO.Path.DirectorySeparatorChar;
            return return_path;
        }

        /// <summary>
        /// Only Binaries, Logs and Temporal use productFolderName; Configurations, BinaryBackup and
        /// EUpdaterNewVersion ignore it. With base "C:\Raldanor", Logs with "FuraServer" gives
        /// "C:\Raldanor\logs\FuraServer", and BinaryBackup gives "C:\Raldanor\tmp\bin_bk".
        /// </summary>
        public static string GetFullPath(FolderType folderType, string productFolderName)
        {
            switch (folderType)
            {
                case FolderType.Binaries:
                    if (string.IsNullOrEmpty(productFolderName))
                        return System.IO.Path.Combine(GetBasePath(), ECommon.FolderBinaries);
                    return System.IO.Path.Combine(System.IO.Path.Combine(GetBasePath(), ECommon.FolderBinaries), productFolderName);

                case FolderType.Configurations:
                    return System.IO.Path.Combine(GetBasePath(), ECommon.FolderConfigurations);

                case FolderType.Logs:
                    if (string.IsNullOrEmpty(productFolderName))
                        return System.IO.Path.Combine(GetBasePath(), ECommon.FolderLogs);
                    return System.IO.Path.Combine(System.IO.Path.Combine(GetBasePath(), FolderLogs), productFolderName);

                case FolderType.Temporal:
                    if (string.IsNullOrEmpty(productFolderName))
                        return System.IO.Path.Combine(GetBasePath(), ECommon.FolderTemporal);
                    return System.IO.Path.Combine(System.IO.Path.Combine(GetBasePath(), ECommon.FolderTemporal), productFolderName);

                case FolderType.BinaryBackup:
                    return System.IO.Path.Combine(System.IO.Path.Combine(GetBasePath(), ECommon.FolderTemporal), ECommon.FolderBinaryBackup);

                case FolderType.EUpdaterNewVersion:
                    return System.IO.Path.Combine(System.IO.Path.Combine(GetBasePath(), ECommon.FolderTemporal), ECommon.FolderEUpdaterNew);
            }
            // Reached only for a FolderType value outside the cases above.
            return string.Empty;
        }

        public static string GetFullPath(FolderType folderType, ProductType productType)
        {
            return GetFullPath(folderType, GetProductFolder(productType));
        }

        public static string GetConfigurationFullPath(string filename)
        {
            return System.IO.Path.Combine(ECommon.GetBasePath(), ECommon.FolderConfigurations, filename);
        }

        /// <summary>
        /// Products with their own settings file get that file's full path. Agil and PreventivaGN
        /// fall through to the configuration folder itself, which is a directory rather than a
        /// file.
        /// </summary>
        public static string GetConfigurationFullPath(ProductType productType)
        {
            switch (productType)
            {
                case ProductType.FuraServer:
                    return GetConfigurationFullPath(ECommon.SettingsFilenameFuraServer);

                case ProductType.EUpdater:
                    return GetConfigurationFullPath(ECommon.SettingsFilenameEUpdater);

                case ProductType.RaldanorService:
                case ProductType.RaldanorServicePlugin:
                    return GetConfigurationFullPath(ECommon.SettingsFilenameRaldanorService);
            }
            return GetFullPath(FolderType.Configurations, productType);
        }

        public static string GetLogFullPath(string productFolderName)
        {
            // The file name is the local date, for example "C:\Raldanor\logs\FuraServer\" followed
            // by the yyyy-MM-dd date and ".log", so each day writes to a new file.
            return System.IO.Path.Combine(GetFullPath(FolderType.Logs, productFolderName), System.DateTime.Now.ToString(ECommon.LogFilenameDateTimeFormat)) + ECommon.LogFileExtension;
        }

        public static string GetLogFullPath(ProductType productType)
        {
            return GetLogFullPath(GetProductFolder(productType));
        }

        /// <summary>
        /// Pairs a log with the day of the month on which it was opened. A default LogData has Day
        /// 0, which never occurs as a real day, so GetLog reads it as "no log yet".
        /// </summary>
        private struct LogData
        {
            public int Day;
            public LogBase Log;

            public LogData(LogBase log)
            {
                this.Day = System.DateTime.Now.Day;
                this.Log = log;
            }
        };
        /// <summary>
        /// Shared across threads; GetLog, its only user, runs on one thread at a time.
        /// </summary>
        private static Dictionary<string, LogData> _logs = new Dictionary<string, LogData>();

        /// <summary>
        /// Synchronized on a static method locks on the ECommon type itself, so any other code
        /// locking on typeof(ECommon) also contends with every GetLog call.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static LogBase GetLog(string productFolderName)
        {
            LogData log_data;

            // A missing key leaves log_data at its default with Day 0, so the creation branch
            // below handles both a new product folder and a stale day.
            if (_logs.TryGetValue(productFolderName, out log_data))
            {
                // si trae un dia distinto, marcamos el log para ser reconstruido
                if (log_data.Day != System.DateTime.Now.Day)
                {
                    // Resetting to the default sets Day to 0, which sends control into the
                    // creation branch. The old entry is removed first so that Add below does not
                    // throw on a duplicate key.
                    log_data = new LogData();
                    _logs.Remove(productFolderName);
                }
            }

            // si no existe, la creamos
            if (log_data.Day == 0)
            {
                // creamos el nombre del archivo de log
                string log_filename = ECommon.GetLogFullPath(productFolderName);

                // creamos la carpeta si no existe
                string folder = System.IO.Path.GetDirectoryName(log_filename);
                // Creates the product's log folder, and any missing parent folders, the first time
                // it is needed.
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);

                // abrimos el archivo de log
                LogFile log = new LogFile(log_filename, (Assembly)null);
                
                // preparamos el diccionario de logs
                log_data = new LogData(log);

                // añadimos al diccionario de logs
                _logs.Add(productFolderName, log_data);
            }

            // retornamos el apuntador al Log
            return log_data.Log;
        }

        /// <summary>
        /// Agil and PreventivaGN map to an empty folder name, so they share one log directly inside
        /// the logs folder.
        /// </summary>
        public static LogBase GetLog(ProductType productType)
        {
            return GetLog(GetProductFolder(productType));
        }

        /// <summary>
        /// Each call resolves the log through GetLog, so a line written after midnight goes to the
        /// new day's file.
        /// </summary>
        public static void LogLine(ProductType productType, String text)
        {
            GetLog(productType).LogLine(text);
        }

        public static void LogLine(ProductType productType, Exception ex)
        {
            GetLog(productType).LogLine(ex);
        }

        public static bool SendEmail(string host, int port, string username, string password, string subject, string body, string to, string from,
                                     string attachments, bool enableSsl, bool throwException)
        {
            // A from address that MailAddress cannot parse throws here, outside the other
            // overload's try. In that case, setting throwException to false does not turn the
            // error into a false result.
            return SendEmail(host, port, username, password, subject, body, to, new MailAddress(from), attachments, enableSsl, throwException);
        }

        // use this one if the end user needs to have a nice email name before the <>
        public static bool SendEmail(string host, int port, string username, string password, string subject, string body, string to, MailAddress from,
                                     string attachments, bool enableSsl, bool throwException)
        {
            // Disposed in the finally, with the attachments' files, whether the send works or not.
            MailMessage email = null;
            SmtpClient smtp = null;
            try
            {
                email = new MailMessage();
                email.Subject = subject;
                email.Body = body;
                // HTML is detected by finding "<html", "<body" or "<br" in the body, so
                // "Hello<br>Bye" is sent as HTML. The search is case-sensitive, so a body using
                // only "<BR>" is sent as plain text.
                email.IsBodyHtml = (body.IndexOf("<html") >= 0) || (body.IndexOf("<body") >= 0) || (body.IndexOf("<br") >= 0);

                if (email.IsBodyHtml)
                {
                    // UTF-8 is set only for HTML bodies; plain-text mail keeps the default
                    // encodings.
                    email.BodyEncoding = System.Text.Encoding.UTF8;
                    email.SubjectEncoding = System.Text.Encoding.UTF8;
                }

                email.From = from;

                // Commas and semicolons both separate recipients; an empty entry, e.g. from a
                // trailing ";", is skipped.
                to = to.Replace(',', ';'); // sustituímos las comas por puntos y comas
                // With no ';' left after the replace, the else branch parses the whole string as
                // one address.
                if (to.IndexOf(';') >= 0)
                {
                    string[] tos = to.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string to_aux in tos)
                    {
                        email.To.Add(new MailAddress(to_aux));
                    }
                }
                else
                    email.To.Add(new MailAddress(to));

                // gestionamos los archivos adjuntos
                if (!string.IsNullOrEmpty(attachments))
                {
                    // Attachments are file paths separated by ';'. Each file is opened as it is
                    // added, so a missing file fails the send before any SMTP connection is made.
                    string[] attachmentFiles = attachments.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in attachmentFiles)
                    {
                        email.Attachments.Add(new Attachment(item));
                    }
                }

                smtp = new SmtpClient();
                smtp.Host = host;
                smtp.Port = port;
                smtp.EnableSsl = enableSsl;
                // Credentials are set only for a non-blank user name; otherwise none are given to
                // the server.
                if (!string.IsNullOrWhiteSpace(username))
                {
                    smtp.Credentials = new NetworkCredential(username, password);
                }
                smtp.Send(email);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure ends here, whether from address parsing, attachment files or the
                // SMTP send. Depending on throwException, it is rethrown or returned as false.
                if (throwException)
                    throw ex;
                else
                    return false;
            }
            finally
            {
                email?.Dispose();
                smtp?.Dispose();
            }
        }

        public static ELicencesWebServiceClient CreateWebServiceLicencesClient()
        {
            // The endpoint name selects a client endpoint from the application's configuration, so
            // that section must exist at run time.
            return new ELicencesWebServiceClient(ECommon.WebServiceLicencesEndpointName);
        }

        public const string WebServiceLicencesEndpointName = "BasicHttpBinding_IELicencesWebService";
    }
}
