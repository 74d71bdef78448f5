/*
 * Plain holder for connection settings and for whether the task updates or creates a database;
 * unset ConnectionType and Task default to windows and Update.
 */
namespace Updater.Database.Data
{
    public class DBUpdateParams
    {
        #region enum SqlConnectionType
        //Параметры настройки соединения с базой данных
        public enum SqlConnectionType { windows, sql } ;
        public string ServerName { get; set; }
        public string DataBaseName { get; set; }
        public SqlConnectionType ConnectionType { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        #endregion

        public enum TaskType { Update, Create } 
        public TaskType Task { get; set; }
        
    }
}
