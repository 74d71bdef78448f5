/*
 * Runs SQL through the sqlcmd executable under PathUtils\Externals\SqlCmd, either a script file or
 * a single query, and turns the run into a success flag. Both SQL methods build the command line
 * from ConfigureParams, log it with the password masked and start the process with redirected
 * output. They then copy non-empty standard output lines to the log and read all of standard
 * error. Any standard error text makes the result false, and because -r1 sends error messages
 * there, a failing statement reports failure. ExecuteFreeCmd launches any program and reports only
 * whether it started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Updater.Database.Data
{
    public class SqlScriptExecutor
    {
        /// <summary>
        /// Returns true only if sqlcmd started and wrote nothing at all to standard error; even a
        /// blank error line counts as failure. When isWait is set, the method first waits up to 30
        /// seconds for the process to exit, and only then reads its output.
        /// </summary>
        public static Boolean ExecuteSqlFile(ConfigureParams Params, string FileName, bool isWait = false)
        {
            StringBuilder Params_ = new StringBuilder();
            Params_.Append($"-S {Params.DataServerName} ");
            Params_.Append($"-d {Params.DataBaseName} ");

            if (Params.ConnectionType == ConfigureParams.DBConnectionType.Windows)
            {

            }
            else Params_.Append($"-U {Params.DataUserName} -P {Params.DataPassword} ");


            // The file name is quoted so that a path containing spaces stays one argument.
            Params_.Append($"-i \"{FileName}\" ");
            // -b makes sqlcmd exit on a SQL error, -r1 routes error messages to standard error and
            // -t 30 sets a 30-second query timeout; the remaining switches set code pages.
            Params_.Append("-b -r1 -t 30 -f 1251 -fo:866 -fi:1251 ");

            ProcessStartInfo Info = new ProcessStartInfo(Path.Combine(Params.PathUtils, @"Externals\SqlCmd\SQLCMD.EXE"), Params_.ToString());
            Info.UseShellExecute = false;
            Info.CreateNoWindow = true;
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.RedirectStandardError = Info.RedirectStandardOutput = true;

            Process Exec = new Process();
            Exec.StartInfo = Info;

            Exec.OutputDataReceived += (sender, e) =>
            {
                Logger.Instanse.WriteLine($"Out: {e.Data}");
            };

            Exec.ErrorDataReceived += (sender, e) =>
            {
                Logger.Instanse.WriteLine($"Err: {e.Data}");
            };

            // Masks the password in the logged command: with password p1, "-P p1 " becomes "-P
            // ***** ". The trailing space in the pattern matches the way the argument was
            // appended.
            string LogArguments = Info.Arguments.Replace($"-P {Params.DataPassword} ", "-P ***** ");
            Logger.Instanse.WriteLine($"Execute : {Info.FileName} {LogArguments}");
            Boolean Res = Exec.Start();
            // Standard error is read in the background while standard output is read below, so
            // sqlcmd never stalls on a full pipe.
            var ErrorText = Exec.StandardError.ReadToEndAsync();
            if (isWait) Exec.WaitForExit(30000);

            while (!Exec.StandardOutput.EndOfStream)
            {
                // Lines are trimmed and empty ones are skipped, so the log keeps only lines that
                // have content.
                String Tmp = Exec.StandardOutput.ReadLine().Trim();
                if (Tmp.Length > 0) Logger.Instanse.WriteLine($"Out: {Tmp}");
            }

            // Result blocks until standard error reaches end of stream, which happens once sqlcmd
            // closes it.
            StringReader Errors = new StringReader(ErrorText.Result);
            while (Errors.Peek() != -1)
            {
                Res = false;
                String Tmp = Errors.ReadLine().Trim();
                if (Tmp.Length > 0) Logger.Instanse.WriteLine($"Err: {Tmp}");
            }
            // Close frees the Process object's resources; it does not stop the program.
            Exec.Close();
            return Res;
        }

        /// <summary>
        /// Same flow as ExecuteSqlFile, but the SQL is passed as a -Q argument, Windows
        /// authentication adds -E, and there is no wait option.
        /// </summary>
        public static Boolean ExecuteSqlQuery(ConfigureParams Params, string Query)
        {
            StringBuilder Params_ = new StringBuilder();
            Params_.Append($"-S {Params.DataServerName} ");
            Params_.Append($"-d {Params.DataBaseName} ");
            if (Params.ConnectionType == ConfigureParams.DBConnectionType.Windows) Params_.Append("-E ");
            else Params_.Append($"-U {Params.DataUserName} -P {Params.DataPassword} ");
            // The query goes inside double quotes on the command line, with its own double quotes
            // escaped.
            Params_.Append($"-Q \"{Query.Replace("\"", "\\\"")}\" ");
            Params_.Append("-b -r1 -t 30 -f 1251 -fo:866 -fi:1251 ");

            ProcessStartInfo Info = new ProcessStartInfo(Path.Combine(Params.PathUtils, @"Externals\SqlCmd\sqlcmd.exe"), Params_.ToString());
            Info.UseShellExecute = false;
            Info.CreateNoWindow = true;
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.RedirectStandardError = Info.RedirectStandardOutput = true;

            Process Exec = new Process();
            Exec.StartInfo = Info;

            Exec.OutputDataReceived += (sender, e) =>
            {
                Logger.Instanse.WriteLine($"Out: {e.Data}");
            };

            Exec.ErrorDataReceived += (sender, e) =>
            {
                Logger.Instanse.WriteLine($"Err: {e.Data}");
            };

            string LogArguments = Info.Arguments.Replace($"-P {Params.DataPassword} ", "-P ***** ");
            Logger.Instanse.WriteLine($"Execute : {Info.FileName} {LogArguments}");
            Boolean Res = Exec.Start();
            var ErrorText = Exec.StandardError.ReadToEndAsync();
            while (!Exec.StandardOutput.EndOfStream)
            {
                String Tmp = Exec.StandardOutput.ReadLine().Trim();
                if (Tmp.Length > 0) Logger.Instanse.WriteLine($"Out: {Tmp}");
            }

            StringReader Errors = new StringReader(ErrorText.Result);
            while (Errors.Peek() != -1)
            {
                Res = false;
                String Tmp = Errors.ReadLine().Trim();
                if (Tmp.Length > 0) Logger.Instanse.WriteLine($"Err: {Tmp}");
            }
            Exec.Close();
            return Res;
        }

        public static Boolean ExecuteFreeCmd(String filename, String paramsfilename)
        {
            ProcessStartInfo Info = new ProcessStartInfo(filename, paramsfilename);
            Info.UseShellExecute = false;
            Info.CreateNoWindow = true;
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.RedirectStandardError = Info.RedirectStandardOutput = false;

            Process Exec = new Process();
            Exec.StartInfo = Info;

            Logger.Instanse.WriteLine($"Execute : {Info.FileName} {Info.Arguments}");
            // Start only reports whether the process launched; it is closed right away without
            // waiting, and its output goes where this program's goes.
            Boolean Res = Exec.Start();
            Exec.Close();
            return Res;
        }
    }
}
