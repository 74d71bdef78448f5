// Replacement for Microsoft's sqlcmd utility, which can't be had here: takes the switches that
// SqlScriptExecutor passes (-S -d -U -P -E -i -Q -b -r1 -t -f -fo -fi), sends the -Q text, or the
// -i file split into batches at lines that hold only GO, through System.Data.SqlClient, prints
// server messages to standard output and errors to standard error, and with -b stops at the
// first error with exit code 1.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Updater.Database.Stubs.SqlCmd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var connection = new SqlConnectionStringBuilder { IntegratedSecurity = true };
            string file = null, query = null;
            bool stopOnError = false;
            int timeout = 0;
            Encoding codePage = Encoding.Default;
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "-S": connection.DataSource = args[++i]; break;
                    case "-d": connection.InitialCatalog = args[++i]; break;
                    case "-U": connection.IntegratedSecurity = false; connection.UserID = args[++i]; break;
                    case "-P": connection.Password = args[++i]; break;
                    case "-i": file = args[++i]; break;
                    case "-Q": query = args[++i]; break;
                    case "-t": timeout = int.Parse(args[++i]); break;
                    case "-f": codePage = Encoding.GetEncoding(int.Parse(args[++i])); break;
                    case "-b": stopOnError = true; break;
                    default:
                        if (args[i].StartsWith("-fi:")) codePage = Encoding.GetEncoding(int.Parse(args[i].Substring(4)));
                        break;
                }
            string[] batches = query != null ? new[] { query }
                : Regex.Split(File.ReadAllText(file, codePage), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            using (var server = new SqlConnection(connection.ConnectionString))
                try
                {
                    server.InfoMessage += (sender, e) => Console.WriteLine(e.Message);
                    server.Open();
                    foreach (string batch in batches)
                        try
                        {
                            if (batch.Trim().Length > 0) new SqlCommand(batch, server) { CommandTimeout = timeout }.ExecuteNonQuery();
                        }
                        catch (SqlException e) when (!stopOnError)
                        {
                            Report(e);
                        }
                }
                catch (SqlException e)
                {
                    Report(e);
                    return 1;
                }
            return 0;
        }

        static void Report(SqlException exception)
        {
            foreach (SqlError error in exception.Errors)
                Console.Error.WriteLine($"Msg {error.Number}, Level {error.Class}, State {error.State}, Server {error.Server}, Line {error.LineNumber}{Environment.NewLine}{error.Message}");
        }
    }
}
