using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Updater.Database.Data;

namespace Updater.Database.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port, writes a scripts folder and runs the image
    /// program on it in the output folder, as its users do.
    /// </summary>
    public sealed class Image : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly: the programs and SqlServer.exe start there, and the image
        /// program writes its output there.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(Image).Assembly.Location);
        /// <summary>
        /// A random temporary folder ending in a separator, so that a relative name can be appended
        /// with +.
        /// </summary>
        public readonly string Scripts = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        public readonly string Server;
        public readonly int ExitCode;
        readonly Process StandIn;

        public Image()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            StandIn = Process.Start(new ProcessStartInfo("mono", $"SqlServer.exe {port}") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true });
            StandIn.StandardOutput.ReadLine();
            // host,port is how SqlClient takes a server on a given port.
            Server = "127.0.0.1," + port;

            // The Item with no kind counts as Objects, so the view lands there while the tables go
            // under Tables.
            Write("scripts.xml", @"<schema>
  <Item kind=""Common""><File path=""Common/Settings.sql"" /></Item>
  <Item kind=""PreUpdate""><File path=""PreUpdate/Prepare.sql"" /></Item>
  <Item kind=""Tables""><File path=""Tables/Orders.sql"" /><File path=""Tables/Customers.sql"" /></Item>
  <Item><File path=""Objects/CustomerOrders.sql"" /></Item>
  <Item kind=""Init""><File path=""Init/Fill.sql"" /></Item>
  <Item kind=""PostUpdate""><File path=""PostUpdate/Done.sql"" /></Item>
</schema>");
            Write("Common/Settings.sql", "SET NOCOUNT ON;");
            Write("PreUpdate/Prepare.sql", "PRINT 'prepare';");
            // Orders comes first and references Customers: it is created on the retry.
            Write("Tables/Orders.sql", @"CREATE TABLE dbo.Orders (
    Id INT IDENTITY(10, 5) NOT NULL,
    CustomerId INT NOT NULL CONSTRAINT FK_Orders_Customers REFERENCES dbo.Customers (Id),
    Total NUMERIC(12, 2) NOT NULL CONSTRAINT DF_Orders_Total DEFAULT 0 CONSTRAINT CK_Orders_Total CHECK (Total >= 0),
    Note NVARCHAR(MAX) NULL,
    CONSTRAINT PK_Orders PRIMARY KEY (Id)
);
GO
CREATE INDEX IX_Orders_Customer ON dbo.Orders (CustomerId);");
            Write("Tables/Customers.sql", @"CREATE TABLE dbo.Customers (
    Id INT IDENTITY NOT NULL,
    Name NVARCHAR(50) NOT NULL,
    Email VARCHAR(100) NULL,
    Card XML NULL,
    CONSTRAINT PK_Customers PRIMARY KEY (Id),
    CONSTRAINT UQ_Customers_Email UNIQUE (Email)
);
GO
CREATE INDEX IX_Customers_Name ON dbo.Customers (Name);");
            Write("Objects/CustomerOrders.sql", "CREATE VIEW dbo.CustomerOrders AS SELECT c.Name, o.Total FROM dbo.Customers c JOIN dbo.Orders o ON o.CustomerId = c.Id;");
            Write("Init/Fill.sql", "INSERT INTO dbo.Customers (Name) VALUES (N'First');");
            Write("PostUpdate/Done.sql", "PRINT 'done';");
            // OutputFileName is the output folder, where the update example reads the image.
            string configuration = Path.GetTempFileName();
            // The image is built in a database named ImageReference, which must no longer exist
            // afterwards.
            File.WriteAllText(configuration, $@"<Schema><DbSchema ConfigFileName=""scripts.xml"" DataServerName=""{Server}"" DataBaseName=""ImageReference""
                ConnectionType=""sql"" DataUserName=""sa"" DataPassword=""secret"" OutputFileName=""{Bin}"" ScriptsPath=""{Scripts}"" /></Schema>");
            // Run waits for the program to exit, so the image is complete when the constructor
            // returns; a failure shows only in ExitCode.
            ExitCode = Run("Updater.Database.CreateImage.exe", configuration).ExitCode;
        }

        void Write(string name, string text)
        {
            // Creates subfolders such as Tables before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Scripts + name));
            File.WriteAllText(Scripts + name, text);
        }

        /// <summary>
        /// Runs a program of the output folder there, with MONO_IOMAP=all as the README does.
        /// </summary>
        public static (int ExitCode, string Output) Run(string program, string arguments)
        {
            var info = new ProcessStartInfo("mono", $"{program} {arguments}")
            {
                WorkingDirectory = Bin,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read to its
                // end, so neither pipe can fill and stall the child; the result is all of standard
                // output followed by all of standard error, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                // Both streams are closed by now; waiting makes ExitCode available.
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public ConfigureParams Params(string database) => new ConfigureParams
        {
            DataServerName = Server,
            DataBaseName = database,
            ConnectionType = ConfigureParams.DBConnectionType.sql,
            DataUserName = "sa",
            DataPassword = "secret",
            PathUtils = Bin
        };

        public XmlDocument Model(string database)
        {
            // Reads a live database's schema and turns the model's text form into XML; the tests
            // expect SqlException here when the database cannot be opened.
            var model = new UpdaterList();
            model.AddTablesInfo(new ProcessDatabase(Params(database), null).LoadTablesInfo());
            var doc = new XmlDocument();
            doc.LoadXml(model.ToString());
            return doc;
        }

        /// <summary>
        /// What an update must carry over from an image to a database: tables, their columns with
        /// types, lengths and nullability, identities, defaults, constraint names and kinds, references, checks and indexes.
        /// </summary>
        public static string Shape(XmlDocument model) => string.Join("\n", model.SelectNodes("UpdateList/Tables/Table").OfType<XmlElement>()
            .OrderBy(x => x.GetAttribute("name")).Select(table => string.Join(" | ", new[]
            {
                table.GetAttribute("schema") + "." + table.GetAttribute("name"),
                List(table, "Columns/Column", "name", "typename", "max_length", "precision", "scale", "is_nullable", "is_identity", "defaultvalue"),
                List(table, "Identitys/Identity", "name", "seed_value", "increment_value"),
                List(table, "Constraints/Constraint", "name", "primarykey", "uniquekey", "referencekey", "checkkey", "defaultkey"),
                List(table, "References/Reference", "name", "ownercolumn_name", "slavetable_name", "slavecolumn_name"),
                List(table, "Checks/Check", "name", "definition"),
                List(table, "Indexes/Index", "name", "indextype", "items")
            })));

        /// <summary>
        /// Renders each matching element as its listed attributes joined by spaces and sorts the
        /// results as strings, so XML order does not matter; an absent attribute leaves an empty
        /// field, which is why a column without default ends in a space, as in Id int 4 10 0 False
        /// True .
        /// </summary>
        static string List(XmlElement table, string path, params string[] attributes) => string.Join(", ", table.SelectNodes(path).OfType<XmlElement>()
            .Select(x => string.Join(" ", attributes.Select(x.GetAttribute))).OrderBy(x => x));

        public void Dispose()
        {
            StandIn.Kill();
            Directory.Delete(Scripts, true);
        }
    }
}
