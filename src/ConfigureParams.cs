/*
 * Holds settings for a database tool as public fields with defaults, filled from the attributes of
 * the first Schema/DbSchema element in an XML file. LoadDefaultParams resolves the file name
 * against the current working directory, reads it through LoadXMLFile and hands the first matching
 * element to ParseConfigParams. A missing file or element leaves every default in place. The
 * remaining static helpers print usage text and report the entry assembly's folder.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;

namespace Updater.Database.Data
{
    public class ConfigureParams
    {
        public enum DBConnectionType
        {
            Windows,
            sql
        }
        #region Params
        #region Attributes
        public string ConfigFileName = string.Empty;
        public string OutputFileName = string.Empty;
        public string DataServerName = string.Empty;
        public string DataBaseName = string.Empty;
        public string DataUserName = string.Empty;
        public string DataPassword = string.Empty;
        public DBConnectionType ConnectionType = DBConnectionType.Windows;
        public string ScriptsPath = string.Empty;
        /// <summary>
        /// Captured once when the object is built, so a later change of working directory does not
        /// affect it.
        /// </summary>
        public string PathUtils = Directory.GetCurrentDirectory();
        #endregion
        #endregion

        #region methods
        #region Utils
        /// <summary>
        /// A missing file gives an empty document rather than an error, but a file that exists and
        /// is not well-formed XML makes LoadXml throw.
        /// </summary>
        static public XmlDocument LoadXMLFile(string FileName)
        {
            var result = new XmlDocument();
            if (File.Exists(FileName))
                result.LoadXml(File.ReadAllText(FileName, System.Text.Encoding.UTF8));
            return result;
        }
        #endregion
        #region Load params
        public static ConfigureParams LoadDefaultParams(string DefaultConfigFileName = "Updater.Database.CreateImage.xml")
        {
            var result = new ConfigureParams();
            string CurrentDir = Directory.GetCurrentDirectory();
            string ConfPath = Path.Combine(CurrentDir, DefaultConfigFileName);
            var dataNode = LoadXMLFile(ConfPath).SelectNodes("Schema/DbSchema");
            if (dataNode == null || dataNode.Count == 0)
                return result;
            result.ParseConfigParams(dataNode[0]);

            return result;
        }
        public void ParseConfigParams(XmlNode node)
        {
            // Attribute names match without regard to case, unrecognised attributes are ignored,
            // and fields with no matching attribute keep their current values.
            node.Attributes.OfType<XmlAttribute>().ToList().ForEach(x =>
            {
                if (x.Name.ToUpper() == "ConfigFileName".ToUpper())
                    ConfigFileName = x.Value;
                if (x.Name.ToUpper() == "DataServerName".ToUpper())
                    DataServerName = x.Value;
                if (x.Name.ToUpper() == "DataBaseName".ToUpper())
                    DataBaseName = x.Value;
                // Only the value sql, in any case, selects sql; anything else, including a
                // misspelling, falls back to Windows.
                if (x.Name.ToUpper() == "ConnectionType".ToUpper())
                    ConnectionType = x.Value.ToUpper() == "SQL".ToUpper() ? DBConnectionType.sql : DBConnectionType.Windows;
                if (x.Name.ToUpper() == "DataUserName".ToUpper())
                    DataUserName = x.Value;
                if (x.Name.ToUpper() == "DataPassword".ToUpper())
                    DataPassword = x.Value;
                if (x.Name.ToUpper() == "OutputFileName".ToUpper())
                    OutputFileName = x.Value;
                if (x.Name.ToUpper() == "ScriptsPath".ToUpper())
                    ScriptsPath = x.Value;
            });
        }

        #endregion

        public static void PrintConfigureKeys()
        {
            Console.WriteLine("Welvovel Soft & Copyright 2023");
            Console.WriteLine(string.Format("Execute : {0}.exe [arg1]", Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~");
            Console.WriteLine("arg1 = Файл конфигурации");


        }

        /// <summary>
        /// Unlike LoadDefaultParams, this uses the folder holding the entry assembly, which can
        /// differ from the working directory.
        /// </summary>
        public static string ExecuteUtilPath()
        {
            return new System.IO.FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
        }
        #endregion
    }
}
