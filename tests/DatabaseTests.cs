using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Updater.Database.Data;
using Xunit;

namespace Updater.Database.Tests
{
    /// <summary>
    /// The image program, the update example and ProcessDatabase's own calls, through the SQL
    /// Server stand-in.
    /// </summary>
    public class DatabaseTests : IClassFixture<Image>
    {
        readonly Image Image;

        public DatabaseTests(Image image) { Image = image; }

        static XmlDocument Load(string name)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(Image.Bin, name));
            return doc;
        }

        /// <summary>
        /// Today's log under Logs/yyyy_MM_dd beside the programs, recomputed from the current date
        /// on each read.
        /// </summary>
        static string LogFile => Path.Combine(Image.Bin, "Logs", DateTime.Now.ToString("yyyy_MM_dd"), "Logger.log");

        [Fact]
        public void ImageProgramWritesModelScriptsAndDropsItsDatabase()
        {
            // This is the exit code of the image program that the fixture's constructor ran.
            Assert.Equal(0, Image.ExitCode);
            XmlDocument model = Load("Data/model.xml");
            // One line per table, joined by " | " with sorted entries. NVARCHAR(50) shows as
            // nvarchar 100 because lengths count bytes, NUMERIC(12, 2) as precision 12 and scale
            // 2, IDENTITY(10, 5) as Id 10 5 against plain IDENTITY's Id 1 1, and DEFAULT 0 as (0).
            Assert.Equal("dbo.Customers | Card xml -1 0 0 True False , Email varchar 100 0 0 True False , Id int 4 10 0 False True , Name nvarchar 100 0 0 False False  | Id 1 1 | "
                + "PK_Customers 1 0 0 0 0, UQ_Customers_Email 0 1 0 0 0 |  |  | IX_Customers_Name NONCLUSTERED Name,\n"
                + "dbo.Orders | CustomerId int 4 10 0 False False , Id int 4 10 0 False True , Note nvarchar MAX 0 0 True False , Total numeric 9 12 2 False False (0) | Id 10 5 | "
                + "CK_Orders_Total 0 0 0 1 0, DF_Orders_Total 0 0 0 0 1, FK_Orders_Customers 0 0 1 0 0, PK_Orders 1 0 0 0 0 | FK_Orders_Customers CustomerId Customers Id | "
                + "CK_Orders_Total (Total >= 0) | IX_Orders_Customer NONCLUSTERED CustomerId,", Image.Shape(model));
            Assert.Contains("CREATE VIEW dbo.CustomerOrders", model.SelectSingleNode("UpdateList/Objects/Object").InnerText);

            XmlDocument scripts = Load("Data/scripts.xml");
            // Each kind holds one file, listed under an element named after its folder and copied
            // under Scripts in the output folder.
            foreach (string file in new[] { "Common/Settings.sql", "PreUpdate/Prepare.sql", "Init/Fill.sql", "PostUpdate/Done.sql" })
            {
                Assert.Equal(file, scripts.SelectSingleNode($"Scripts/{file.Split('/')[0]}/File").InnerText);
                Assert.True(File.Exists(Path.Combine(Image.Bin, "Scripts", file)));
            }
            // ImageReference, the database the image was built from, is gone after the run, so
            // reading its model fails at login.
            Assert.Throws<SqlException>(() => Image.Model("ImageReference"));
        }

        [Fact]
        public void ExampleCreatesDatabaseFromImage()
        {
            // Deleted first so that the checks below see only this run's lines.
            File.Delete(LogFile);
            // The arguments are server, database, user, password and mode.
            var (exitCode, output) = Image.Run("Updater.Database.Example.exe", $"{Image.Server} ShopCreate sa secret Create");

            Assert.Equal(0, exitCode);
            Assert.Contains("Готово", output);
            Assert.Equal(Image.Shape(Load("Data/model.xml")), Image.Shape(Image.Model("ShopCreate")));
            string log = File.ReadAllText(LogFile);
            foreach (string file in new[] { "Common/Settings.sql", "PreUpdate/Prepare.sql", "Init/Fill.sql", "PostUpdate/Done.sql" })
                Assert.Contains("Файл : " + file, log);
            // The view script is logged with its path in the fixture's scripts folder, not the
            // output folder.
            Assert.Contains("Поднятие скрипта : " + Image.Scripts + "Objects/CustomerOrders.sql", log);
            Assert.DoesNotContain("Err:", log);
        }

        [Fact]
        public void ExampleUpdatesDatabaseToImage()
        {
            var database = new ProcessDatabase(Image.Params("ShopUpdate"), null);
            // The schema below differs from the image: NAME is 10 long, Obsolete is extra, and
            // Email, Card and all of Orders are missing.
            database.StartCreateDatabase("ShopUpdate");
            database.FreeScriptExecute("CREATE TABLE dbo.Customers (Id INT IDENTITY NOT NULL, NAME NVARCHAR(10) NOT NULL, Obsolete INT NULL, "
                + "CONSTRAINT PK_Customers PRIMARY KEY (Id)); CREATE INDEX IX_Customers_Name ON dbo.Customers (Name);");

            Assert.Equal(0, Image.Run("Updater.Database.Example.exe", $"{Image.Server} ShopUpdate sa secret Update").ExitCode);
            XmlDocument updated = Image.Model("ShopUpdate");
            // NAME differs from the model's Name only in case: it is altered in place, not dropped with its data.
            Assert.Equal(Image.Shape(Load("Data/model.xml")).Replace("Name nvarchar", "NAME nvarchar"), Image.Shape(updated));

            // A second update of a matching database changes nothing: the whole model XML stays
            // identical, not just its shape.
            Assert.Equal(0, Image.Run("Updater.Database.Example.exe", $"{Image.Server} ShopUpdate sa secret Update").ExitCode);
            Assert.Equal(updated.OuterXml, Image.Model("ShopUpdate").OuterXml);
        }

        [Fact]
        public void ExampleUpdateOfMissingDatabaseFailsAndCreatesNothing()
        {
            var (exitCode, output) = Image.Run("Updater.Database.Example.exe", $"{Image.Server} ShopMissing sa secret Update");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Cannot open database \"ShopMissing\"", output);
            Assert.Throws<SqlException>(() => Image.Model("ShopMissing"));
        }

        [Fact]
        public void ScriptsRunOnDatabaseUntilItIsDropped()
        {
            var database = new ProcessDatabase(Image.Params("Scratch"), null);
            database.StartCreateDatabase("Scratch");
            string script = Path.GetTempFileName();
            File.WriteAllText(script, "CREATE TABLE dbo.A (Id INT NOT NULL);\nGO\nCREATE TABLE dbo.B (Id INT NOT NULL);");

            Assert.True(database.FreeFileScriptExecute(script, true));
            database.FreeScriptExecute("ALTER TABLE dbo.A ADD Name NVARCHAR(20) NULL;");
            // NVARCHAR(20) shows as length 40; a table with no identity, constraint, reference,
            // check or index leaves those sections empty.
            Assert.Equal("dbo.A | Id int 4 10 0 False False , Name nvarchar 40 0 0 True False  |  |  |  |  | \ndbo.B | Id int 4 10 0 False False  |  |  |  |  | ",
                Image.Shape(Image.Model("Scratch")));
            // A failing script reports false: sqlcmd's errors come on its standard error.
            Assert.False(database.FreeFileScriptExecute(script, true));
            // More errors than a pipe holds, while sqlcmd's standard output is still open.
            File.WriteAllText(script, string.Concat(Enumerable.Repeat("DROP INDEX IX ON dbo.Missing;\n", 1000)));
            // On a task, so that a hang fails the 60-second wait instead of blocking the test run.
            var manyErrors = Task.Run(() => database.FreeFileScriptExecute(script, false));
            Assert.True(manyErrors.Wait(60000));
            Assert.False(manyErrors.Result);

            database.StartDropDatabase("Scratch");
            Assert.Throws<SqlException>(() => Image.Model("Scratch"));
            File.Delete(script);
        }
    }
}
