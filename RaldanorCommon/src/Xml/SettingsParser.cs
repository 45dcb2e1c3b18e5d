namespace Raldanor.Common.Xml
{
    using System;
    using System.Xml;
    using System.Text;
    using System.IO;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Reflection;

    /// <summary>
    /// General class module to read and write settings in an XML.
    /// </summary>
    public class SettingsParser
    {
        #region FIELDS
        /// <summary>
        /// Name of the configuration file
        /// </summary>
        public string FileName
        {
            get { return _filename; }
        }
        /// <summary>
        /// An empty name means "not chosen yet". ReadFile and WriteFile then derive one from the
        /// executing assembly.
        /// </summary>
        string _filename = string.Empty;

        /// <summary>
        /// -1 means not indented, >= 0 is the indentation size
        /// </summary>
        public int Indentation = 4;
        /// <summary>
        /// Character to Indent
        /// </summary>
        public char IndentChar = ' ';

        /// <summary>
        /// Collection to save settings
        /// </summary>
        protected NameValueCollection _settings;
        #endregion FIELDS

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsParser()
        {
            // GetExecutingAssembly is the assembly containing this class, not the calling program,
            // so the default file is named after this library.
            CreateFileName();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsParser(string filename)
        {
            // The name is appended directly to the result of Common.GetAssemblyPath, so it is
            // relative to this library's folder.
            PrivateConstructor(filename, Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsParser(string filename, Assembly assembly)
        {
            PrivateConstructor(filename, assembly);
        }

        private void PrivateConstructor(string filename, Assembly assembly)
        {
            // Passing a null assembly keeps the filename unchanged. That is how a full path is
            // supplied.
            if (assembly != null)
            {
                _filename = Common.GetAssemblyPath(assembly) + filename;
            }
            else
                _filename = filename;
        }

        /// <summary>
        /// Get the file name with the configuration
        /// </summary>
        /// <returns></returns>
        public string GetFilename()
        {
            return _filename;
        }

        /// <summary>
        /// Generates a custom file name to save configuration settings.
        /// Default file is CodeBase exec + '.config.xml'
        /// </summary>
        public void CreateFileName()
        {
            // Also called from ReadFile and WriteFile when no name has been set yet.
            CreateFileName(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Generates a custom file name to save configuration settings.
        /// </summary>
        /// <param name="assembly">Assembly to use when generating the name</param>
        public void CreateFileName(Assembly assembly)
        {
            // Usuality returns "file:///C:/..."
            string codeBase = assembly.GetName().CodeBase;
            // Turn the URI into a local path, e.g. "C:\..."
            codeBase = new Uri(codeBase).LocalPath;
            // The suffix follows the whole CodeBase, including its extension. For example, a
            // CodeBase ending in App.dll gives App.dll.config.xml.
            _filename = codeBase + ".config.xml";
        }

        /// <summary>
        /// Create the Collection if it's not done yet
        /// </summary>
        protected void CheckCollection()
        {
            // The collection stays null until the first read or Put. While it is null, every
            // getter returns its default.
            if (_settings == null)
                _settings = new NameValueCollection();
        }

        /// <summary>
        /// Gets the number of settings read
        /// </summary>
        /// <returns></returns>
        public int GetSettingsCount()
        {
            // Requires a prior ReadFile, ReadString or Put. Until then _settings is null.
            return _settings.Count;
        }

        /// <summary>
        /// Get Key of setting
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetKey(int index)
        {
            // Index order is the order in which keys were first added. A name added twice occupies
            // a single index.
            return _settings.Keys[index];
        }

        /// <summary>
        /// Get Value of setting
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetValue(int index)
        {
            return _settings[index];
        }

        #region GETS
        /// <summary>
        /// Get a setting as a string
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <returns>The value</returns>
        public string GetString(string name)
        {
            return GetString(name, string.Empty);
        }

        /// <summary>
        /// Get a setting as a string
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public string GetString(string name, string defaultValue)
        {
            if (_settings == null)
                return defaultValue;

            try
            {
                // The default NameValueCollection compares keys case-insensitively, so "ClientKey"
                // and "clientkey" are the same setting.
                string result = _settings.Get(name);

                // A stored empty string is treated the same as a missing setting. Both give the
                // default.
                if (result == null || result == string.Empty)
                    return defaultValue;

                return result;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Get a setting as an integer
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <returns>The value</returns>
        public int GetInt(string name)
        {
            return GetInt(name, 0);
        }

        /// <summary>
        /// Get a setting as an integer
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public int GetInt(string name, int defaultValue)
        {
            if (_settings == null)
                return defaultValue;

            string result = _settings.Get(name);

            if (result == null || result == string.Empty)
                return defaultValue;

            try
            {
                // Parses with the current culture, matching PutInt. Text that is out of range or
                // not an integer, such as "2147483648" or "5,7", gives the default.
                return Int32.Parse(result);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Get a setting as an Long
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <returns>The value</returns>
        public long GetLong(string name)
        {
            return GetLong(name, 0);
        }

        /// <summary>
        /// Get a setting as an Long
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public long GetLong(string name, long defaultValue)
        {
            if (_settings == null)
                return defaultValue;

            string result = _settings.Get(name);

            if (result == null || result == string.Empty)
                return defaultValue;

            try
            {
                return Int64.Parse(result);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets a setting as a DateTime
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public DateTime GetDateTime(string name, DateTime defaultValue)
        {
            if (_settings == null)
                return defaultValue;

            string result = _settings.Get(name);

            if (result == null || result == string.Empty)
                return defaultValue;

            try
            {
                // Uses the same provider that PutDateTime formats with.
                return DateTime.Parse(result, new CultureInfo("es-ES").NumberFormat);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets a setting as a Decimal
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public Decimal GetDecimal(string name, Decimal defaultValue)
        {
            if (_settings == null)
                return defaultValue;

            string result = _settings.Get(name);

            if (result == null || result == string.Empty)
                return defaultValue;

            try
            {
                // The es-ES format uses a comma as the decimal separator. PutDecimal writes 1.5 as
                // "1,5", and this parse reads "1,5" back as 1.5.
                return Decimal.Parse(result, new CultureInfo("es-ES").NumberFormat);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Get a setting as a string decrypting it
        /// </summary>
        /// <param name="passPhrase">The pass phrase to decrypt</param>
        /// <param name="name">The setting name</param>
        /// <returns>The value</returns>
        public string GetStringDecrypted(string passPhrase, string name)
        {
            return GetStringDecrypted(passPhrase, name, string.Empty);
        }

        /// <summary>
        /// Gets a setting as a decrypted string
        /// </summary>
        /// <param name="passPhrase">The pass phrase to decrypt</param>
        /// <param name="name">The setting name</param>
        /// <param name="defaultValue">If the setting is not found will return this value</param>
        /// <returns>The value</returns>
        public virtual string GetStringDecrypted(string passPhrase, string name, string defaultValue)
        {
            string readStr = GetString(name, defaultValue);

            // A missing value, or one equal to the default, is returned without decrypting, so the
            // default must be given in plain text. If decryption fails, the default is returned
            // too.
            if (readStr == defaultValue)
                return readStr;

            try
            {
                string decrypted = Common.DecryptString(readStr, passPhrase);
                return decrypted;
            }
            catch
            {
                return defaultValue;
            }
        }
        #endregion GETS

        #region PUTS
        /// <summary>
        /// Sets a string value to a setting.
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="value">The string value to save</param>
        public void PutString(string name, string value)
        {
            CheckCollection();
            // Set replaces every value under the name. ReadSettings uses Add instead, which
            // accumulates values.
            _settings.Set(name, value);
        }

        /// <summary>
        /// Sets an int value to a setting.
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="value">The int value to save</param>
        public void PutInt(string name, int value)
        {
            CheckCollection();
            _settings.Set(name, value.ToString());
        }

        /// <summary>
        /// Sets an Long value to a setting.
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="value">The Long value to save</param>
        public void PutLong(string name, long value)
        {
            CheckCollection();
            _settings.Set(name, value.ToString());
        }

        /// <summary>
        /// Sets an DateTime value to a setting.
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="value">The DateTime value to save</param>
        public void PutDateTime(string name, DateTime value)
        {
            CheckCollection();
            _settings.Set(name, value.ToString(new CultureInfo("es-ES").NumberFormat));
        }

        /// <summary>
        /// Sets a Decimal value to a setting.
        /// </summary>
        /// <param name="name">The setting name</param>
        /// <param name="value">The Decimal value to save</param>
        public void PutDecimal(string name, Decimal value)
        {
            CheckCollection();
            _settings.Set(name, value.ToString(new CultureInfo("es-ES").NumberFormat));
        }

        /// <summary>
        /// Sets a encrypted string value to a setting.
        /// </summary>
        /// <param name="passPhrase">The pass phrase to encrypt</param>
        /// <param name="name">The setting name</param>
        /// <param name="value">The string value to encrypt and to save</param>
        public virtual void PutStringEncrypted(string passPhrase, string name, string value)
        {
            CheckCollection();

            // Null or empty values are stored empty rather than encrypted, so GetStringDecrypted
            // answers its default for them.
            if (!string.IsNullOrEmpty(value))
                _settings.Set(name, Common.EncryptString(value, passPhrase));
            else
                _settings.Set(name, string.Empty);
        }
        #endregion PUTS

        #region READ_WRITE_FILE
        /// <summary>
        /// Read the configuration file filling a collection.
        /// </summary>
        /// <param name="fromNodeName">The root node to start parsing</param>
        /// <returns>True if the file was read sucessfully</returns>
        public bool ReadFile(string fromNodeName)
        {
            // The CodeBase doesn't work well when placed in the constructor
            if (_filename == string.Empty)
                CreateFileName();

            // If not exists, we can create it
            if (!File.Exists(_filename))
                return false;

            CheckCollection();

            // The collection is cleared only once the file is known to exist. A missing file keeps
            // the previous settings and returns false.
            _settings.Clear();

            StreamReader reader = null;
            XmlTextReader xmlTxtReader = null;

            // Open the reader
            reader = new StreamReader(_filename);
            xmlTxtReader = new XmlTextReader(reader);
            // Skipping whitespace stops the indentation written by WriteFile from becoming child
            // nodes that would be read back as settings.
            xmlTxtReader.WhitespaceHandling = WhitespaceHandling.None;
            // With a null resolver, no external DTD or entity is fetched while loading.
            xmlTxtReader.XmlResolver = null;
            
            // Load the file and find the root node
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            try
            {
                xmldoc.Load(xmlTxtReader);
            }
            catch
            {
                // A malformed file is not left open and locked.
                xmlTxtReader.Close();
                reader.Close();
                throw;
            }

            // Handle all nodes
            HandleNodes(xmldoc.DocumentElement, fromNodeName);

            //close the readers
            if (xmlTxtReader != null)
                xmlTxtReader.Close();

            if (reader == null)
                return false;

            reader.Close();
            return true;
        }

        /// <summary>
        /// Read the configuration string filling a collection
        /// </summary>
        /// <param name="xmlString">String with the XML file to parse</param>
        /// <param name="fromNodeName">The root node to start parsing</param>
        /// <returns>True if the file was read sucessfully</returns>
        public bool ReadString(string xmlString, string fromNodeName)
        {
            CheckCollection();

            _settings.Clear();

            //Load the file and find the root node
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(xmlString);

            // Handle all nodes
            HandleNodes(xmldoc.DocumentElement, fromNodeName);

            return true;
        }

        private void HandleNodes(XmlNode Node, string fromNodeName)
        {
            // Names are matched case-insensitively. The whole tree is searched, so every matching
            // element adds its children, and repeated or nested sections merge into one
            // collection.
            if (Node != null && Node.Name.ToLower() == fromNodeName.ToLower())
            {
                ReadSettings(Node);
            }

            if (Node.HasChildNodes)
            {
                Node = Node.FirstChild;

                while (Node != null)
                {
                    HandleNodes(Node, fromNodeName);
                    Node = Node.NextSibling;
                }
            }
        }

        private void ReadSettings(XmlNode parent)
        {
            // Every direct child becomes a setting, including comment nodes, which are named
            // "#comment". Nested elements are flattened to their InnerText.
            XmlNode child = parent.FirstChild;

            while (child != null)
            {
                string name = child.Name;
                string value = child.InnerText;
                // Add keeps earlier values. A repeated element name gives one key whose values are
                // joined by commas, so "5" and "7" read back as "5,7", and GetInt then answers its
                // default.
                _settings.Add(name, value);
                child = child.NextSibling;
            }
        }

        /// <summary>
        /// Write the configuration collection to a file.
        /// </summary>
        /// <param name="parentNodeName">Father node identifier to save the settings</param>
        /// <returns>True if the write was totaly sucessfully</returns>
        public bool WriteFile(string parentNodeName)
        {
            if (_filename == string.Empty)
                CreateFileName();

            if (_settings == null)
                return false;

            // The file is overwritten as UTF-16.
            XmlTextWriter writer = new XmlTextWriter(_filename, Encoding.Unicode);

            // Use indenting for readability
            if (Indentation > 0)
            {
                // Only values above zero indent, so 0 and -1 both write everything on one line.
                writer.Formatting = Formatting.Indented;
                writer.Indentation = Indentation;
                writer.IndentChar = IndentChar;
            }
            else
                writer.Formatting = Formatting.None;

            // Use ' for xml formating instead of "
            writer.QuoteChar = '\'';

            writer.WriteStartDocument();
            writer.WriteStartElement(parentNodeName);

            // Keys and values pair by index. A key holding several values writes them joined by
            // commas.
            for (int count = 0; count < _settings.Count; count++)
            {
                // A comment read from the file is kept under "#comment", which is no element name.
                if (_settings.Keys[count].StartsWith("#"))
                    continue;
                writer.WriteStartElement(_settings.Keys[count]);
                // Values are written escaped as text. Reading uses InnerText, so a stored "a&b"
                // comes back as "a&b".
                writer.WriteString(_settings[count]);
                writer.WriteEndElement();
            }

            // Save to a file and close the stream
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();

            return true;
        }

        /// <summary>
        /// Write the configuration collection to a file.
        /// </summary>
        /// <param name="parentNodeName">Father node identifier to save the settings</param>
        /// <returns>The string with the settings</returns>
        public string WriteString(string parentNodeName)
        {
            if (_settings == null)
                return string.Empty;

            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);

            // Use indenting for readability
            if (Indentation > 0)
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = Indentation;
                writer.IndentChar = IndentChar;
            }
            else
                writer.Formatting = Formatting.None;

            // Use ' for xml formating instead of "
            writer.QuoteChar = '\'';

            writer.WriteStartDocument();
            writer.WriteStartElement(parentNodeName);

            for (int count = 0; count < _settings.Count; count++)
            {
                writer.WriteStartElement(_settings.Keys[count]);
                writer.WriteRaw(_settings[count]);
                writer.WriteEndElement();
            }

            // Save to a file and close the stream
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();

            stringWriter.Flush();
            // A StringWriter is UTF-16, so the XML declaration in the returned text names utf-16.
            return stringWriter.ToString();
        }
        #endregion READ_WRITE_FILE
    }
}
