using System.IO;
using Updater.Database.Data;

namespace Updater.Database.CreateImage
{
    public static class Program
    {
        /// <summary>
        /// Builds the reference database from the scripts, writes its image (Data/model.xml,
        /// Data/scripts.xml, Scripts/) to OutputFileName and drops the database again.
        /// </summary>
        public static int Main(string[] args)
        {
            ConfigureParams.PrintConfigureKeys();
            ConfigureParams Params = args.Length > 0 ? ConfigureParams.LoadDefaultParams(args[0]) : ConfigureParams.LoadDefaultParams();
            string TaskFileName = TaskList.GenerateTaskList(Params);
            if (TaskFileName == null) return 1;

            ProcessDatabase Process = new ProcessDatabase(Params, TaskFileName);
            Process.CreateNewDataBase();

            UpdaterList Model = new UpdaterList();
            Model.AddTablesInfo(Process.LoadTablesInfo());
            Model.AddObjectsInfo(TaskFileName);
            // MakeOutTaskListWithData creates the output folder with Data and Scripts.
            TaskList.MakeOutTaskListWithData(Params.OutputFileName, TaskFileName);
            File.WriteAllText(Path.Combine(Params.OutputFileName, "Data", "model.xml"), Model.ToString());
            Process.StartDropDatabase(Params.DataBaseName);
            return 0;
        }
    }
}
