/*
 * Creates and fills a SQL Server database by running scripts through SqlScriptExecutor, and reads
 * table metadata back over a direct SqlClient connection. The script lists come from the XML file
 * named at construction. Each Start* method reloads that file, takes the first
 * DataItems/ScriptPath text as the folder and runs every file listed under one DataItems/Items
 * child. CreateNewDataBase calls these steps in a fixed order, starting with creating the database
 * through master. The Tables and Objects steps retry scripts that fail, and the other steps
 * discard each script's result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;

namespace Updater.Database.Data
{
    public class ProcessDatabase
    {
        /// <summary>
        /// Connection settings passed to every script run; the constructor replaces this default
        /// instance with the caller's.
        /// </summary>
        ConfigureParams Params = new ConfigureParams();
        /// <summary>
        /// Path of the XML file that lists the scripts; each Start* call reads it from disk again,
        /// so edits made between steps take effect.
        /// </summary>
        string ItemsFileName = string.Empty;

        public ProcessDatabase(ConfigureParams Params, string ItemsFileName)
        {
            this.Params = Params;
            this.ItemsFileName = ItemsFileName;
        }

        /// <summary>
        /// Runs the text as a single sqlcmd -Q query against the configured database; the
        /// executor's success flag is dropped here.
        /// </summary>
        public void FreeScriptExecute(string query)
        {
            SqlScriptExecutor.ExecuteSqlQuery(Params, query);
        }

        /// <summary>
        /// Returns false when sqlcmd could not start or wrote anything to standard error; isWait is
        /// passed through unchanged.
        /// </summary>
        public Boolean FreeFileScriptExecute(string FileName, bool isWait = false)
        {
            return SqlScriptExecutor.ExecuteSqlFile(Params, FileName, isWait);
        }

        /// <summary>
        /// Works on a copy of the settings pointed at master, because the target database may not
        /// exist yet and so cannot be the initial catalog.
        /// </summary>
        public void StartCreateDatabase(string DataBaseName)
        {
            // Create database
            ConfigureParams ParamsMaster = new ConfigureParams
            {
                ConfigFileName = Params.ConfigFileName,
                ConnectionType = Params.ConnectionType,
                DataBaseName = "master",
                DataServerName = Params.DataServerName,
                DataUserName = Params.DataUserName,
                DataPassword = Params.DataPassword,
            };

            // The name is escaped two ways: closing brackets are doubled for the bracketed
            // identifier and single quotes are doubled for the string literal, so a]b becomes
            // [a]]b] and o'k becomes 'o''k'. A null name becomes empty.
            string SafeName = (DataBaseName ?? string.Empty).Replace("]", "]]");
            string SafeLiteral = (DataBaseName ?? string.Empty).Replace("'", "''");
            // The existence check makes the call a no-op when the database is already present.
            SqlScriptExecutor.ExecuteSqlQuery(ParamsMaster, $"IF (not exists(SELECT 1 FROM dbo.sysDatabases WHERE Name = '{SafeLiteral}')) CREATE DATABASE [{SafeName}];");
        }

        /// <summary>
        /// Also runs against master, because a database cannot be dropped over a connection that is
        /// using it.
        /// </summary>
        public void StartDropDatabase(string DataBaseName)
        {
            ConfigureParams ParamsMaster = new ConfigureParams
            {
                ConfigFileName = Params.ConfigFileName,
                ConnectionType = Params.ConnectionType,
                DataBaseName = "master",
                DataServerName = Params.DataServerName,
                DataUserName = Params.DataUserName,
                DataPassword = Params.DataPassword,
            };
            string SafeName = (DataBaseName ?? string.Empty).Replace("]", "]]");
            StringBuilder Sqls = new StringBuilder();
            // Single-user mode with immediate rollback rolls back and disconnects other sessions
            // so that DROP DATABASE can proceed; both statements go to sqlcmd in one -Q batch.
            Sqls.Append($"ALTER DATABASE [{SafeName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;");
            Sqls.Append($"DROP DATABASE [{SafeName}];");

            SqlScriptExecutor.ExecuteSqlQuery(ParamsMaster, Sqls.ToString());
        }

        /// <summary>
        /// Runs each Tables script with isWait set, collects the ones that fail and retries only
        /// those, in up to three more passes.
        /// </summary>
        public void StartCreateTables()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            List<string> ErrorScripts = new List<string>();
            int Step = 1;

            // Only the first ScriptPath element is used; each listed item's text is joined onto it
            // with Path.Combine.
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;

            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/Tables");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                // Failing paths are kept in list order, so each retry pass repeats the original
                // sequence minus the scripts that succeeded.
                if (!SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, true)) ErrorScripts.Add(_CurrentItem);
            });

            // Step starts at 1 and the loop stops at 4, which gives at most three retry passes.
            // Example: five scripts run and two fail; pass 1 fixes one, pass 2 fixes the other,
            // and the loop ends early because the list is empty. The method returns nothing either
            // way, so scripts still failing after pass 3 show up only in the log.
            while (ErrorScripts.Count > 0 && Step < 4)
            {
                Logger.Instanse.WriteLine($"Повторный проход № {Step}");

                List<string> CurrentErrorsScripts = new List<string>();
                // The pass iterates over a copy, because removing from ErrorScripts inside its own
                // ForEach would throw InvalidOperationException.
                CurrentErrorsScripts.AddRange(ErrorScripts.ToArray());

                CurrentErrorsScripts.ForEach(x =>
                {
                    if (SqlScriptExecutor.ExecuteSqlFile(Params, x, true)) ErrorScripts.Remove(x);
                });

                Step++;
            }

        }

        /// <summary>
        /// Runs every Common script once, in document order, with isWait false, and ignores each
        /// result.
        /// </summary>
        public void StartCommon()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;
            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/Common");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, false);
            });
          }

        /// <summary>
        /// Same pattern as StartCommon, applied to the PreUpdate list.
        /// </summary>
        public void StartPreUpdate()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;
            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/PreUpdate");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, false);
            });
        }
        
        /// <summary>
        /// Same pattern, applied to the Init list; CreateNewDataBase runs it after the Tables and
        /// Objects steps.
        /// </summary>
        public void StartInit()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;
            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/Init");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, false);
            });
        }

        /// <summary>
        /// Same pattern, applied to the PostUpdate list, which is the last step of
        /// CreateNewDataBase.
        /// </summary>
        public void StartPostUpdate()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;
            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/PostUpdate");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, false);
            });
        }

        /// <summary>
        /// Same retry scheme as StartCreateTables, with up to three extra passes over failed
        /// Objects scripts, but every run uses isWait false.
        /// </summary>
        public void StartCreateObjects()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(System.IO.File.ReadAllText(ItemsFileName));
            String _Path = Doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;

            List<string> ErrorScripts = new List<string>();
            int Step = 1;

            XmlNodeList _Items = Doc.SelectNodes("DataItems/Items/Objects");

            _Items?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string _CurrentItem = System.IO.Path.Combine(_Path, x.InnerText);
                if (!SqlScriptExecutor.ExecuteSqlFile(Params, _CurrentItem, false)) ErrorScripts.Add(_CurrentItem);
            });

            while (ErrorScripts.Count > 0 && Step < 4)
            {
                Logger.Instanse.WriteLine($"Повторный проход № {Step}");

                List<string> CurrentErrorsScripts = new List<string>();
                CurrentErrorsScripts.AddRange(ErrorScripts.ToArray());

                CurrentErrorsScripts.ForEach(x =>
                {
                    if (SqlScriptExecutor.ExecuteSqlFile(Params, x, false)) ErrorScripts.Remove(x);
                });

                Step++;
            }


        }

        /// <summary>
        /// Builds the database from scratch in this order: create (skipped if it exists), Common,
        /// PreUpdate, Tables, Objects, Init, PostUpdate. Each step reads the XML file again, and an
        /// exception in one step stops all the steps after it.
        /// </summary>
        public void CreateNewDataBase()
        {
            StartCreateDatabase(Params.DataBaseName);
            StartCommon();
            StartPreUpdate();
            StartCreateTables();
            StartCreateObjects();
            StartInit();
            StartPostUpdate();
        }

        /// <summary>
        /// Queries the catalog in one batch of seven SELECTs and returns the results as DataSet
        /// tables named Table and Table1 to Table6, in statement order.
        /// </summary>
        public DataSet LoadTablesInfo()
        {
            SqlConnectionStringBuilder builderConnectionString = new SqlConnectionStringBuilder();
            builderConnectionString.DataSource = Params.DataServerName;
            builderConnectionString.InitialCatalog = Params.DataBaseName;
            // Integrated security is on only for the Windows connection type; the user name and
            // password are set in both cases.
            builderConnectionString.IntegratedSecurity = Params.ConnectionType == ConfigureParams.DBConnectionType.Windows;
            builderConnectionString.UserID = Params.DataUserName;
            builderConnectionString.Password = Params.DataPassword;
            builderConnectionString.ApplicationName = "UpdaterDB";

            DataSet Res = new DataSet();
            SqlConnection ConnectionDb = new SqlConnection(builderConnectionString.ConnectionString);
            StringBuilder Sqls = new StringBuilder();
            // Result 0: user tables with their object id and schema name, sorted by table name.
            Sqls.Append("SELECT t.object_Id, t.name, s.name as [schema] FROM sys.Tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WhERE t.type = 'U' ORDER BY t.name;");
            // Result 1: the columns of user tables. The second sys.types join maps a user-defined
            // type to its system base type, and object_definition returns the default's text, or
            // null when there is none.
            Sqls.Append("SELECT  c.object_id, c.column_id, c.name, c.is_nullable, c.is_identity, c.max_length, c.precision, c.scale, t.name as typename, st.name as systypename, object_definition(c.default_object_id) AS defaultvalue FROM sys.Columns c LEFT JOIN sys.types t ON t.system_type_id = c.system_type_id AND t.user_type_id = c.user_type_id LEFT JOIN sys.types st ON st.system_type_id = t.system_type_id AND st.user_type_id = t.system_type_id WHERE c.object_id in (SELECT object_Id FROM sys.Tables WhERE type = 'U' );");
            // Result 2: one row per foreign-key column pair, giving the owning column and the
            // referenced column together with that table's name and schema.
            Sqls.Append("SELECT f.object_id as constraint_id,object_name(f.object_id) as name, o.object_id as ownertable_id, o.column_id as ownercolumn_id, o.name as ownercolumn_name,ss.name as slaveshema_name, st.name as slavetable_name, s.object_id as slavetable_id, s.column_id as slavecolumn_id, s.name as slavecolumn_name FROM sys.foreign_keys f JOIN sys.foreign_key_columns k on k.constraint_object_id = f.object_id JOIN sys.columns o ON o.object_id = f.parent_object_id AND o.column_id = k.parent_column_id JOIN sys.columns s ON s.object_id = f.referenced_object_id AND s.column_id = k.referenced_column_id JOIN sys.tables st ON st.object_id = s.object_id JOIN sys.schemas ss ON ss.schema_id = st.schema_id;");
            // The status comes from the legacy sysconstraints view: its low four bits hold the
            // constraint type (1 to 5), 16 and 32 mark column and table level; items is a
            // comma-terminated column list, e.g. "Id,Name,".
            Sqls.Append("SELECT id as object_id, c.constid as constraint_id, OBJECT_NAME(c.constid) as name, c.colid as columnid, cc.name as columnname, case when c.status&15=1 then 1 else 0 end as primarykey, case when c.status&15=2 then 1 else 0 end as uniquekey, case when c.status&15=3 then 1 else 0 end as referencekey, case when c.status&15=4 then 1 else 0 end as checkkey, case when c.status&15=5 then 1 else 0 end as defaultkey, case when c.status&16=16 then 1 else 0 end as iscolumnkey, case when c.status&32=32 then 1 else 0 end as istablekey, (SELECT	COLUMN_NAME +',' FROM information_schema.constraint_column_usage u WHERE u.Constraint_Name = OBJECT_NAME(c.constId) FOR XML PATH('')) as items FROM dbo.sysConstraints c LEFT JOIN sys.Columns cc ON cc.object_id = c.id AND cc.column_id = c.colid;");
            // Result 4: plain indexes only, with unique indexes, primary keys and unique
            // constraints left out; Items is a comma-terminated column list built with FOR XML
            // PATH.
            Sqls.Append("select i.object_id, i.name, (select cc.name +',' from sys.index_columns c join sys.columns cc on cc.object_id = c.object_id and cc.column_id = c.column_id where c.object_id = i.object_id and c.index_id = i.index_id for xml path('')) as Items, i.type_desc as indextype from sys.indexes i where i.is_unique=0 and i.is_primary_key=0 and i.is_unique_constraint=0;");
            // Results 5 and 6: identity seed and increment per column, then the enabled check
            // constraints with their definitions.
            Sqls.Append("select object_id, column_id, name, seed_value, increment_value from sys.identity_columns;");
            Sqls.Append("select parent_object_id as object_id, name, parent_column_id as column_id, definition  from sys.check_constraints where is_disabled = 0;");


            SqlCommand Command = new SqlCommand(Sqls.ToString(), ConnectionDb);
            SqlDataAdapter Adapter = new SqlDataAdapter(Command);

            // Fill opens the closed connection itself and closes it again afterwards; a failing
            // query throws out of this method.
            Adapter.Fill(Res);

            return Res ?? new DataSet();
        }
    }
}
