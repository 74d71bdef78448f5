using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Updater.Database.Data;
using Xunit;

namespace Updater.Database.Tests
{
    /// <summary>
    /// The rules that the image program rests on, and the small public calls.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Returns the root element, so paths given to SelectSingleNode start below it.
        /// </summary>
        static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void TaskListItemsTakeFoldersAndFilesByKind()
        {
            // Ends in a separator so that Substring(root.Length) leaves names such as sql/a.sql.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            foreach (string file in new[] { "sql/a.sql", "sql/skip.sql", "sql/sub/b.sql" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(root + file));
                File.WriteAllText(root + file, "");
            }
            var data = new ConfigureParams { ScriptsPath = root };
            // Asserts that every item got the expected kind and returns the file names relative to
            // root, sorted and joined by spaces.
            string Files(XmlNode item, TaskList.ItemKind kind) => string.Join(" ", TaskList.GetDataItem(data, item)
                .Select(x => { Assert.Equal(kind, x.Kind); return x.FileName.Substring(root.Length); }).OrderBy(x => x));

            // No kind attribute: Objects; a Folder with no kind is recursive, and a File of kind I is left out.
            Assert.Equal("sql/a.sql sql/sub/b.sql", Files(Node(@"<Item><Folder path=""sql"" /><File path=""sql/skip.sql"" kind=""I"" /></Item>"), TaskList.ItemKind.Objects));
            // A Folder without R takes its own files only; a File that does not exist is passed over.
            Assert.Equal("sql/a.sql sql/skip.sql", Files(Node(@"<Item kind=""Init""><Folder path=""sql"" kind="""" /><File path=""none.sql"" /></Item>"), TaskList.ItemKind.Init));
            // A Folder of kind RI leaves out its whole tree.
            Assert.Equal("sql/a.sql sql/skip.sql", Files(Node(@"<Item kind=""Tables""><Folder path=""sql"" kind=""R"" /><Folder path=""sql/sub"" kind=""RI"" /></Item>"), TaskList.ItemKind.Tables));
            Directory.Delete(root, true);
        }

        [Fact]
        public void TaskListWithRelativeEntriesIsCopiedIntoFreshFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The output folder does not exist yet; the copy must create it with its Scripts and
            // Data subfolders.
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "Common"));
            File.WriteAllText(Path.Combine(root, "Common", "a.sql"), "SET NOCOUNT ON;");
            // ItemsDataToXML keeps entries relative when ScriptsPath has no trailing separator.
            string task = Path.GetTempFileName();
            File.WriteAllText(task, $"<DataItems><ScriptPath>{root}</ScriptPath><Items><Common>Common/a.sql</Common></Items></DataItems>");

            // Copies each listed script under output/Scripts by its relative entry and writes
            // output/Data/scripts.xml.
            TaskList.MakeOutTaskListWithData(output, task);

            Assert.Equal("SET NOCOUNT ON;", File.ReadAllText(Path.Combine(output, "Scripts", "Common", "a.sql")));
            // The written list keeps the entry relative, under an element named after its kind.
            Assert.Equal("Common/a.sql", Node(File.ReadAllText(Path.Combine(output, "Data", "scripts.xml"))).SelectSingleNode("Common/File").InnerText);
            Directory.Delete(root, true);
            Directory.Delete(output, true);
            File.Delete(task);
        }

        [Fact]
        public void ConfigurationAttributesIgnoreCaseAndMissingFileKeepsDefaults()
        {
            var data = new ConfigureParams();
            // Attribute names match in any case and Sql parses to the sql connection type; Unknown
            // is ignored rather than rejected.
            data.ParseConfigParams(Node(@"<DbSchema dataservername=""S"" DATABASENAME=""D"" connectiontype=""Sql"" ScriptsPath=""/s/"" Unknown=""x"" />"));
            Assert.Equal(("S", "D", ConfigureParams.DBConnectionType.sql, "/s/"), (data.DataServerName, data.DataBaseName, data.ConnectionType, data.ScriptsPath));

            // A configuration file that does not exist gives the defaults: empty names and paths
            // and a Windows connection.
            ConfigureParams missing = ConfigureParams.LoadDefaultParams(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Assert.Equal(("", "", ConfigureParams.DBConnectionType.Windows, ""), (missing.DataServerName, missing.DataBaseName, missing.ConnectionType, missing.ScriptsPath));
        }

        [Fact]
        public void ImageProgramWithoutScriptsPathPrintsUsageAndCreatesNothing()
        {
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string configuration = Path.GetTempFileName();
            // Neither ScriptsPath nor a server is given.
            File.WriteAllText(configuration, $@"<Schema><DbSchema ConfigFileName=""scripts.xml"" DataBaseName=""Nothing"" OutputFileName=""{output}"" /></Schema>");

            var (exitCode, text) = Image.Run("Updater.Database.CreateImage.exe", configuration);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Execute : Updater.Database.CreateImage.exe [arg1]", text);
            // The output folder is not created when the program stops at its usage text.
            Assert.False(Directory.Exists(output));
            File.Delete(configuration);
        }

        [Fact]
        public void ExecuteFreeCmdStartsProgram()
        {
            string marker = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // The test does not count on the call waiting for the program: it polls for the marker
            // up to 100 times 100 ms, ten seconds.
            Assert.True(SqlScriptExecutor.ExecuteFreeCmd("/bin/sh", $"-c \"echo started > {marker}\""));
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker));
            File.Delete(marker);
        }

        [Fact]
        public void ConvertCodePageKeepsCyrillicAndReplacesWhatTargetLacks()
        {
            // Text goes from code page 1251 to 866: Cyrillic letters exist in both, while the euro
            // sign has no place in 866 and becomes a question mark.
            Assert.Equal("Привет, мир ?", Logger.ConvertCodePage(Encoding.GetEncoding(1251), Encoding.GetEncoding(866), "Привет, мир €"));
        }

        [Fact]
        public void LoggerWritesLineAndClearsLog()
        {
            // Instanse is one shared logger whose file lies under Logs and today's date.
            Logger log = Logger.Instanse;
            log.WriteLine("a line of the log");
            Assert.EndsWith(Path.Combine("Logs", System.DateTime.Now.ToString("yyyy_MM_dd"), "Logger.log"), log.LogFileName);
            Assert.Contains("a line of the log", File.ReadAllText(log.LogFileName));

            // Clearing removes the file itself, not just its content.
            log.ClearLogFile();
            Assert.False(File.Exists(log.LogFileName));
        }
    }
}
