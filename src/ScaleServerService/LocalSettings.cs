using System;
using System.Collections.Generic;

using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;

namespace ScaleServerService
{
    /// <summary>
    /// A process-wide cache of an XML settings file, loaded on first use. Each entry is stored as
    /// &lt;add key="..." value="..."/&gt; under a path of elements below &lt;configuration&gt;. The
    /// public read and write entry points serialize on mutex m.
    /// </summary>
    public class LocalSettings
    {
        /// <summary>
        /// Unnamed, so it orders threads in this process only. A Mutex can be re-acquired by the
        /// thread that owns it, and ReadString relies on this when it calls WriteString while
        /// holding it.
        /// </summary>
        static Mutex m = new Mutex();
        // ReadStrings/WriteStrings delimit with char 3, which XML holds only as an unchecked character reference;
        // the file is read as a stream, since a path read as a URI turns its backslashes into slashes under Mono
        static XmlReaderSettings readerSettings = new XmlReaderSettings() { CheckCharacters = false, CloseInput = true };
        static XmlWriterSettings writerSettings = new XmlWriterSettings() { CheckCharacters = false };
        #region Local Settings Code

        /// <summary>
        /// Default location under the common application data folder. The path is built with a
        /// backslash separator.
        /// </summary>
        static string _FileName = string.Format("{0}\\ZENDALIA Scales, LLC\\Pay To Weigh\\LocalSettings.config",
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        private static XmlDocument xmlDoc;
        private static XmlNode rootNode;

        /// <summary>
        /// Loads only while rootNode is null. A file without a &lt;configuration&gt; element leaves
        /// rootNode null, so every later call reloads from disk.
        /// </summary>
        private static void InitializeXmlDoc()
        {
            if (rootNode == null)
            {
                xmlDoc = new XmlDocument();
                LoadFromConfig();
            }
        }


        /// <summary>
        /// Location of the configuration file
        /// </summary>
        public static string FileName
        {
            get { return _FileName; }
            // Setting this after the first load does not reload anything. Later saves write the
            // already-loaded document to the new path.
            set { _FileName = value; }
        }

        /// <summary>
        /// Load the configuration document from disk
        /// </summary>
        protected static void LoadFromConfig()
        {
            // Make sure the directory exists.
            string dir = Path.GetDirectoryName(FileName);
            // GetDirectoryName returns an empty string for a bare file name, and then no directory
            // is created.
            if (!string.IsNullOrEmpty(dir))
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // If it exists
            if (File.Exists(FileName))
            {
                //load it.
                using (XmlReader rdr = XmlReader.Create(File.OpenRead(FileName), readerSettings))
                {
                    // CloseInput in readerSettings makes disposing the reader close the file
                    // stream.
                    xmlDoc.Load(rdr);
                }
                //save the root node
                rootNode = xmlDoc.SelectSingleNode("configuration");

            }
            else //otherwise, create it
            {
                // XML Document with defaults
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                rootNode = xmlDoc.CreateElement("configuration");
                // DocumentElement is still null here, so the declaration is appended, and the root
                // appended next follows it.
                xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                xmlDoc.AppendChild(rootNode);
                // The new file is written at once, so the next load finds it.
                SaveConfig();
            }
        }

        /// <summary>
        /// Save the configuration document to disk
        /// </summary>
        public static void SaveConfig()
        {
            // Does nothing before the first load.
            if (xmlDoc != null)
            {
                // Overwrites the whole file.
                using (XmlWriter wrt = XmlWriter.Create(FileName, writerSettings))
                {
                    xmlDoc.Save(wrt);
                }
            }
        }

        /// <summary>
        /// Create a new child element under the given node in the XML document.
        /// </summary>
        /// <param name="parentNode">Node the new element is appended to</param>
        /// <param name="nodeName">Name of the new element.</param>
        /// <returns>The XmlNode created as requested.</returns>
        public static XmlNode CreateNode(XmlNode parentNode, string nodeName)
        {
            // xmlDoc must already be loaded, or this throws.
            XmlNode node = xmlDoc.CreateElement(nodeName);
            parentNode.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Select a node in the XML Document -- supporting notational paths. i.e. SECTION/NODE/CHILD/GRANDCHILD
        /// Missing nodes along the path are created.
        /// </summary>
        /// <param name="parentNode">Root node, probably XmlDocument.FirstChild or possibly (usually not) the XmlDefaultDocument</param>
        /// <param name="path">Node path i.e. SECTION/NODE/CHILD/GRANDCHILD</param>
        /// <returns></returns>
        public static XmlNode SelectNode(XmlNode parentNode, string path)
        {
            // Callers get null after the message box. AddKey on a null node then throws a
            // NullReferenceException at AppendChild.
            if (parentNode == null)
            {
                MessageBox.Show("Parent node can not be null");
                return null;
            }
            if (String.IsNullOrEmpty(path))
            {
                MessageBox.Show("Node path can not be empty");
                return null;
            }
            XmlNode node = null;

            int i = path.IndexOf('/');
            // A leading '/' (i == 0) is not split, so the whole path goes to SelectSingleNode.
            // "Scale/Sub" finds or creates <Scale>, then recurses with "Sub".
            if (i > 0)
            {
                string s = path.Substring(0, i);
                string rest = path.Remove(0, i + 1);
                // Each segment is evaluated as XPath, so it must be a plain element name for the
                // lookup to match the element CreateNode adds.
                XmlNode child = parentNode.SelectSingleNode(s);
                if (child == null) child = CreateNode(parentNode, s);
                node = SelectNode(child, rest);
            }
            else
            {
                node = parentNode.SelectSingleNode(path);
                if (node == null)
                {
                    node = CreateNode(parentNode, path);
                }
            }


            return node;
        }

        /// <summary>
        /// Adds a new key/value pair to the current XML node.
        /// If the key already exists, a runtime error is generated.
        /// The XML Configuration file is updated.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        public static void AddKey(XmlNode parentNode, string strKey, string strValue)
        {
            try
            {
                // Duplicates are refused, so WriteString must check KeyExists and call UpdateKey
                // for an existing key.
                if (KeyExists(parentNode, strKey)) throw new ArgumentException("Key name: <" + strKey + "> already exists in the configuration.");

                //Create new nodes.
                XmlNode childNode = xmlDoc.CreateNode(XmlNodeType.Element, "add", string.Empty);
                XmlAttribute attribKey = xmlDoc.CreateAttribute("key");
                XmlAttribute attribValue = xmlDoc.CreateAttribute("value");

                //Add nodes to document.
                childNode.Attributes.Append(attribKey);
                childNode.Attributes.Append(attribValue);
                childNode.Attributes["key"].Value = strKey;
                childNode.Attributes["value"].Value = strValue;

                //append child node and store it in configuration.
                parentNode.AppendChild(childNode);
                SaveConfig();
            }

            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Updates a current key-value.
        /// If it doesn’t exist we get runtime error
        /// The XML Configuration file is updated.
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="newValue"></param>
        public static void UpdateKey(XmlNode parentNode, string strKey, string newValue)
        {
            // A missing key throws here. Every child with a matching key is updated, so duplicate
            // entries all receive the new value.
            if (!KeyExists(parentNode, strKey)) throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");
            foreach (XmlNode childNode in parentNode)
            {
                // The null-conditional skips children without attributes, such as comments, but a
                // matching element without a "value" attribute throws.
                if (childNode.Attributes?["key"]?.Value == strKey)
                    childNode.Attributes["value"].Value = newValue;
            }
            SaveConfig();
        }

        /// <summary>
        /// Delete a key-value pair from the configuration file.
        /// If the key doesn’t exist we get runtime error.
        /// The XML configuration file is updated.
        /// </summary>
        /// <param name="strKey"></param>
        public static void DeleteKey(XmlNode parentNode, string strKey)
        {
            if (!KeyExists(parentNode, strKey)) throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");
            foreach (XmlNode childNode in parentNode)
            {
                if (childNode.Attributes?["key"]?.Value == strKey)
                    parentNode.RemoveChild(childNode);
            }
            SaveConfig();
        }

        /// <summary>
        /// Checks if a key exists in the configuration file.
        /// Returns True if it exists and false if it doesn’t.
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static bool KeyExists(XmlNode parentNode, string strKey)
        {
            // A null node or an empty key always gives false.
            if ((parentNode != null) && !String.IsNullOrEmpty(strKey))
            {
                foreach (XmlNode key in parentNode)
                {
                    if (key.Attributes?["key"]?.Value == strKey)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a key-value to the XML configuration file.
        /// If the key doesn’t exist it is added.
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static void WriteString(string strNode, string strKey, string strValue)
        {
            // strNode is not checked here. A null or empty path reaches SelectNode, which shows a
            // message box and returns null.
            m.WaitOne();
            try
            {
                InitializeXmlDoc();
                XmlNode node = SelectNode(rootNode, strNode);
                // UpdateKey and AddKey each save the file, and SaveConfig below saves it again.
                if (KeyExists(node, strKey)) UpdateKey(node, strKey, strValue);
                else AddKey(node, strKey, strValue);
                SaveConfig();
            }
            finally
            {
                m.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads a key string from the XML configuration file.
        /// </summary>
        /// <param name="strNode">Path from the root of the xml document structure supporting notational paths i.e. SECTION/NODE/CHILD</param>
        /// <param name="strKey">Key name.</param>
        /// <param name="strDefaultValue">Value to use if the Key does not exist yet.</param>
        /// <returns>Value for the key.</returns>
        public static string ReadString(string strNode, string strKey, string strDefaultValue)
        {
            // Validated before taking the mutex, so bad arguments never block other threads.
            if (string.IsNullOrEmpty(strNode))
                throw new Exception("Node cannot be an empty string");
            if (string.IsNullOrEmpty(strKey))
                throw new Exception("Key name cannot be an empty string");

            m.WaitOne();
            try
            {
                InitializeXmlDoc();
                XmlNode node = SelectNode(rootNode, strNode);
                if (KeyExists(node, strKey))
                {
                    foreach (XmlNode key in node)
                    {
                        if (key.Attributes?["key"]?.Value == strKey)
                            return key.Attributes["value"].Value;
                    }

                    return strDefaultValue;
                }
                else
                {
                    // A missing key is written with its default so the file lists every setting
                    // that has been read. This re-enters the mutex, which is released once here
                    // and once in WriteString.
                    WriteString(strNode, strKey, strDefaultValue);
                    return strDefaultValue;
                }
            }
            finally
            {
                m.ReleaseMutex();
            }
        }

        public static DateTime ReadDateTime(string strNode, string strKey, DateTime dateDefaultValue)
        {
            // The default is written with the current culture's date format and parsed with the
            // same culture, so a culture change between runs can make Parse throw. A stored empty
            // value reads as DateTime.MinValue.
            string sDateTime = ReadString(strNode, strKey, dateDefaultValue.ToString());
            if (string.IsNullOrEmpty(sDateTime)) return DateTime.MinValue;
            else return DateTime.Parse(sDateTime);
        }

        public static void WriteDateTime(string strNode, string strKey, DateTime dateValue)
        {
            WriteString(strNode, strKey, dateValue.ToString());
        }

        public static void WriteBool(string strNode, string strKey, bool boolValue)
        {
            WriteString(strNode, strKey, Convert.ToString(boolValue));
        }

        public static bool ReadBool(string strNode, string strKey, bool boolDefaultValue)
        {
            // Convert.ToBoolean accepts "True" or "False" in any case. Any other stored text
            // throws a FormatException.
            return Convert.ToBoolean(ReadString(strNode, strKey, Convert.ToString(boolDefaultValue)));
        }

        public static void WriteInt(string strNode, string strKey, int intValue)
        {
            WriteString(strNode, strKey, Convert.ToString(intValue));
        }

        public static int ReadInt(string strNode, string strKey, int intDefaultValue)
        {
            // Stored text that is not an integer throws a FormatException.
            return Convert.ToInt32(ReadString(strNode, strKey, intDefaultValue.ToString()));
        }

        public static void WriteDouble(string strNode, string strKey, double dblValue)
        {
            WriteString(strNode, strKey, Convert.ToString(dblValue));
        }

        /// <summary>
        /// Written and parsed with the current culture, so the decimal separator in the file
        /// follows that culture.
        /// </summary>
        public static double ReadDouble(string strNode, string strKey, double dblDefaultValue)
        {
            return Convert.ToDouble(ReadString(strNode, strKey, dblDefaultValue.ToString()));
        }





        // Delimiter is Char 3 (End of Text)
        public static void WriteStrings(string strNode, string strKey, List<string> strings)
        {
            // A null or empty list writes nothing and leaves any stored value unchanged.
            if ((strings != null) && (strings.Count > 0))
                WriteStrings(strNode, strKey, strings.ToArray());
        }

        /// <summary>
        /// Writes a string array to a single key -- with a delimiter of \0x03
        /// </summary>
        /// <param name="strNode">Node name supporting notational paths i.e. SECTION/NODE/CHILD</param>
        /// <param name="strKey">Key name</param>
        /// <param name="strings">String array to store</param>
        public static void WriteStrings(string strNode, string strKey, string[] strings)
        {
            if ((strings != null) && (strings.Length > 0))
            {
                // First generate a string using a delimiter
                string strValue = string.Empty;
                // {"a","b","c"} becomes "a\x3b\x3c". An item that itself contains char 3 comes
                // back as extra items.
                for (int strItem = 0; strItem < strings.Length; strItem++)
                {
                    if (strItem == 0)
                        strValue = strings[strItem];
                    else
                        strValue = string.Format("{0}\x3{1}", strValue, strings[strItem]);
                }

                // Now store the string
                WriteString(strNode, strKey, strValue);
            }
        }


        /// <summary>
        /// Read strings from the .config file
        /// </summary>
        /// <param name="strNode"></param>
        /// <param name="strKey"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string[] ReadStrings(string strNode, string strKey, string[] defaultValue)
        {
            // A missing key is first stored as empty. The default then replaces it, unless the
            // default is null or empty, in which case the key stays empty and that default is
            // returned.
            string sa = ReadString(strNode, strKey, string.Empty);
            if (string.IsNullOrEmpty(sa))
            {
                WriteStrings(strNode, strKey, defaultValue);
                return defaultValue;
            }
            else
                return sa.Split(new char[] { '\x3' });
        }
        public static List<string> ReadStrings(string strNode, string strKey, List<string> defaultValue)
        {
            string sa = ReadString(strNode, strKey, string.Empty);
            if (string.IsNullOrEmpty(sa))
            {
                WriteStrings(strNode, strKey, defaultValue);
                return defaultValue;
            }
            else
                return new List<string>(sa.Split(new char[] { '\x3' }));
        }

        public static string ReadSettings()
        {
            m.WaitOne();
            try
            {
                InitializeXmlDoc();
                using (MemoryStream ms = new MemoryStream())
                {
                    using (XmlWriter wr = XmlWriter.Create(ms, writerSettings))
                    {
                        xmlDoc.Save(wr);
                    }
                    ms.Position = 0;
                    // XmlWriter writes UTF-8 with a byte order mark by default, and StreamReader
                    // detects and strips it.
                    using (StreamReader reader = new StreamReader(ms))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            finally
            {
                m.ReleaseMutex();
            }
        }

        public static void ApplySettings(string Settings)
        {
            // Null or empty input leaves the current settings untouched.
            if (string.IsNullOrEmpty(Settings)) return;
            m.WaitOne();
            try
            {
                InitializeXmlDoc();
                using (MemoryStream ms = new MemoryStream())
                {
                    // leaveOpen keeps ms usable after the writer flushes and is disposed. Writing
                    // without a BOM matches the utf-8 declaration the reader sees.
                    using (StreamWriter wr = new StreamWriter(ms, new UTF8Encoding(false), 1024, true))
                    {
                        wr.Write(Settings);
                    }
                    ms.Position = 0;
                    using (XmlReader rdr = XmlReader.Create(ms, readerSettings))
                    {
                        xmlDoc.Load(rdr);
                    }
                    // Re-selected because Load replaced the document's content. If the text has no
                    // <configuration>, rootNode becomes null, and the next call reloads the file
                    // saved below.
                    rootNode = xmlDoc.SelectSingleNode("configuration");
                }
                SaveConfig();
            }
            finally
            {
                m.ReleaseMutex();
            }
        }
        #endregion
    }
}
