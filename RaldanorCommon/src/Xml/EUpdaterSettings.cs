using System;
using System.IO;

namespace Raldanor.Common.Xml
{
    public class EUpdaterSettings
    {
        // Constantes used to identify nodes on the XML File
        private const string _parentNodeName = "configuration";
        private const string _clientKeyNodeName = "ClientKey";
        private const string _cronNodeName = "Cron";
        
        private const string _bufferSizeNodeName = "BufferSize";
        private const string _keepLogDaysNodeName = "KeepLogsDays";

        /// <summary>
        /// BufferSize also returns this value when the setting is missing or is not a valid
        /// integer.
        /// </summary>
        private const int DefaultBufferSize = Int32.MaxValue;
        private const string DefaultCron = "0 0 2 ? * MON-FRI";
        /// <summary>
        /// KeepLogDays also returns this value when the setting is missing or is not a valid
        /// integer.
        /// </summary>
        private const int DefaultKeepLogDays = 60;

        private SettingsParser _settings;

        /// <summary>
        /// Creates an XML setting object and loads the setting file.
        /// </summary>
        public EUpdaterSettings()
        {
            // A null assembly makes SettingsParser use this path exactly as given, with no folder
            // prefix.
            _settings = new SettingsParser(ECommon.GetConfigurationFullPath(ECommon.ProductType.EUpdater), null);
            // Read settings from config file
            _settings.ReadFile(_parentNodeName);

            // When the file is missing, ReadFile leaves nothing loaded, so both keys read as empty
            // and a new file with defaults is written. An existing file with both keys blank is
            // rewritten in the same way.
            if (IsEmpty())
                CreateEmptyFile();
        }

        /// <summary>
        /// ReLoads XML settings object.
        /// </summary>
        public void ReLoad()
        {
            // If the file exists, in-memory changes that were not saved are replaced by its
            // contents. If it is missing, the current values are kept.
            _settings.ReadFile(_parentNodeName);
        }

        /// <summary>
        /// Save modifications to XML file.
        /// </summary>
        public void Save()
        {
            _settings.WriteFile(_parentNodeName);
        }

        #region GENERAL
        /// <summary>
        /// Creates a void empty settings file and loads default values
        /// </summary>
        public void CreateEmptyFile()
        {
            LogBase log = ECommon.GetLog(ECommon.ProductType.EUpdater);

            if (log != null)
                log.LogLine(string.Format("Creating Configuration file \"{0}\"...", _settings.GetFilename()));
            
            // ClientKey is stored empty, so only the non-empty Cron value keeps IsEmpty false on
            // the next load.
            ClientKey = string.Empty;
            Cron = DefaultCron;
            BufferSize = DefaultBufferSize;
            KeepLogDays = DefaultKeepLogDays;
            Save();

            if (log != null)
                log.LogLine("Configuration file created.");
        }

        private bool IsEmptySetting(string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Check if the empty configuration file was loaded
        /// </summary>
        /// <returns>True if the file is not properly set</returns>
        public bool IsEmpty()
        {
            // Both keys must be empty. A file with either one set counts as configured and is left
            // untouched.
            return IsEmptySetting(ClientKey) && IsEmptySetting(Cron);
        }
        #endregion GENERAL

        #region PROPERTIES
        /// <summary>
        /// Gets or sets the client key
        /// </summary>
        public string ClientKey
        {
            get { return _settings.GetString(_clientKeyNodeName); }
            set { _settings.PutString(_clientKeyNodeName, value); }
        }

        /// <summary>
        /// Gets or sets the cron configuration to start the service
        /// </summary>
        public string Cron
        {
            get { return _settings.GetString(_cronNodeName); }
            set { _settings.PutString(_cronNodeName, value); }
        }

        /// <summary>
        /// Gets or sets the FTP bufferSize
        /// </summary>
        public int BufferSize
        {
            // Getters fall back to the defaults, and setters change memory only. Nothing reaches
            // disk until Save is called.
            get { return _settings.GetInt(_bufferSizeNodeName, DefaultBufferSize); }
            set { _settings.PutInt(_bufferSizeNodeName, value); }
        }

        /// <summary>
        /// Gets or sets days of log will be kept to delete older
        /// </summary>
        public int KeepLogDays
        {
            get { return _settings.GetInt(_keepLogDaysNodeName, DefaultKeepLogDays); }
            set { _settings.PutInt(_keepLogDaysNodeName, value); }
        }
        #endregion PROPERTIES
    }
}
