using System;
using Updater.Database.Data;

namespace Updater.Database.Example
{
    /// <summary>
    /// Creates or updates a database to the image beside this program.
    /// Usage: Updater.Database.Example.exe server database user password Create|Update
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            DBUpdateParams Params = new DBUpdateParams
            {
                ServerName = args[0],
                DataBaseName = args[1],
                ConnectionType = DBUpdateParams.SqlConnectionType.sql,
                UserId = args[2],
                Password = args[3],
                Task = (DBUpdateParams.TaskType)Enum.Parse(typeof(DBUpdateParams.TaskType), args[4], true)
            };
            Console.WriteLine(new DBUpdateProcess(Params).Execute());
        }
    }
}
