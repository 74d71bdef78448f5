/*
 * Brings a SQL Server database in line with a model read from Data\model.xml beside the
 * executable, and runs the SQL script files listed in Data\scripts.xml before and after that work.
 * Execute runs a fixed sequence of private steps. Each step rereads the model from disk and
 * compares it with the catalog snapshot in dbInfo. Each then sends generated DDL through the one
 * ProcessDatabase instance built in the constructor. The snapshot is refreshed only by the drop
 * pass, at its start and end, so each later step sees the database as that pass left it. Columns
 * are added, dropped or retyped one by one, while constraints, checks, foreign keys and
 * model-named indexes are dropped and then created again from the model, and object scripts are
 * run in up to five passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace Updater.Database.Data
{
    /// <summary>
    /// Holds the parameters, the ProcessDatabase used for every statement, and the catalog snapshot
    /// that the steps of Execute share; callers build it with the parameters and then call Execute
    /// once.
    /// </summary>
    public class DBUpdateProcess
    {
        /// <summary>
        /// Kept from the constructor; its server, database, schema-free credentials and connection
        /// type feed both SqlConnectionString and the ProcessDatabase settings.
        /// </summary>
        private DBUpdateParams _Params = null;

        /// <summary>
        /// Builds a connection string from _Params, or returns an empty string when no parameters
        /// are set.
        /// </summary>
        private string SqlConnectionString
        {
            get
            {
                if (_Params == null) return "";
                SqlConnectionStringBuilder sp = new SqlConnectionStringBuilder();
                sp.DataSource = _Params.ServerName;
                sp.InitialCatalog = _Params.DataBaseName;
                // Integrated security is switched on only for the windows connection type; for any
                // other type SQL authentication with UserID and Password is used.
                sp.IntegratedSecurity = (_Params.ConnectionType == DBUpdateParams.SqlConnectionType.windows);
                // UserID and Password are set whatever the connection type, so under integrated
                // security they are carried in the string as well.
                sp.UserID = _Params.UserId;
                sp.Password = _Params.Password;
                sp.ApplicationName = "Updater.Database";

                return sp.ToString();
            }
        }
        public bool ErrorPresent = false;
        public string ErrorMessage = "";

        /// <summary>
        /// The single ProcessDatabase every step goes through, both to load catalog information and
        /// to run generated statements and script files.
        /// </summary>
        private ProcessDatabase p;

		/// <summary>
		/// Copies the task from the parameters and creates the ProcessDatabase from the same
		/// server, database and credentials; the windows type maps to Windows and every other type
		/// maps to sql.
		/// </summary>
		public DBUpdateProcess( DBUpdateParams processparams )
        {
            _Params = processparams;
            Task = processparams.Task;

            p = new ProcessDatabase( new ConfigureParams() { DataServerName = _Params.ServerName, DataBaseName = _Params.DataBaseName, ConnectionType = (_Params.ConnectionType == DBUpdateParams.SqlConnectionType.windows ? ConfigureParams.DBConnectionType.Windows : ConfigureParams.DBConnectionType.sql), DataUserName = _Params.UserId, DataPassword = _Params.Password }, null );
        }

        /// <summary>
        /// Defaults to Update; the constructor replaces it with the task from the parameters, and
        /// only Create changes what Execute does.
        /// </summary>
        private DBUpdateParams.TaskType Task = DBUpdateParams.TaskType.Update;
        /// <summary>
        /// Catalog snapshot from LoadTablesInfo. As the code reads it, table 0 lists tables (name,
        /// schema, object_Id), table 1 columns, table 3 constraints with their kind flags, and
        /// table 4 indexes.
        /// </summary>
        private DataSet dbInfo = new DataSet();

        /// <summary>
        /// Runs the whole update in a fixed order and returns a fixed completion message. Each step
        /// depends on what the steps before it left behind, so reordering the calls changes which
        /// DDL can succeed.
        /// </summary>
        public string Execute()
        {
            // Only the Create task makes a new database first; the Update task works on the
            // existing one.
            if (Task == DBUpdateParams.TaskType.Create)
            {
                Logger.Instanse.WriteLine(String.Format("Попытка создать новую Базу данных : [{0}].[{1}]", _Params.ServerName, _Params.DataBaseName));
                p.StartCreateDatabase(_Params.DataBaseName);
            }
            // Common and PreUpdate scripts run before any structure is touched, so they see the
            // database as it was.
            StartProcessInitScripts("Common");
            StartProcessInitScripts("PreUpdate");

            // Runs before the tables step so that added columns and later type changes are not
            // blocked by constraints or model-named indexes that depend on existing columns.
            StartProcessTablesDropAllSlaveItems();  // Удаляем все контсрейнты и индексы.

            StartProcessTables();          // Создаем таблицы и изменяем структуру
            // A second pass is needed because new tables and new columns get PRIMARY KEY, UNIQUE,
            // DEFAULT and CHECK clauses inline from PrepareColumn. This pass drops them again and
            // refreshes dbInfo, so the type step sees the new tables.
            StartProcessTablesDropAllSlaveItems();  // Снова удаляем все констрейнты и индексы. 
            StartProcessColumnChangeType();         // Проверяем типы колонок в тикущих таблицах и меняем их на модельные

            // Primary and unique keys have to exist before StartProcessReferences, since a foreign
            // key needs a key on the referenced column.
            StartProcessConstraints();              // Создаем констрейты для колонок
            StartProcessChecks();                   // Поднимаем Проверки на уровне таблиц и колонок.

            StartProcessReferences();               // Создаем ссылки.
            StartProcessIndexes();                  // Создаем индексы для данной таблицы

            // Runs after all table work, so objects that read the tables are created against the
            // final structure.
            StartProcessObjects();                  // Поскольку изменилась структура таблиц, то объекты, которые обращаются к данным таблицам надо ПЕРЕСОЗДАТЬ  - так же надо ПЕРЕСОЗДАТЬ справочники

            // Init and PostUpdate scripts run last, once the tables, keys and objects exist.
            StartProcessInitScripts("Init");        // Инициализация данных.
            StartProcessInitScripts("PostUpdate");
            // The text returned does not depend on how any step went; steps only log, and the
            // results of executed statements are not checked here.
            return "Готово";
        }

        /// <summary>
        /// Clears what depends on the model tables and removes columns that are no longer modelled.
        /// It reloads dbInfo, then makes two passes over the constraints. The first pass drops
        /// every constraint except plain primary keys and the indexes named in the model. The
        /// second pass drops those primary keys. It then drops the extra columns and reloads dbInfo
        /// again, so later steps see the result.
        /// </summary>
        private void StartProcessTablesDropAllSlaveItems()
        {
            Logger.Instanse.WriteLine("Удаление Констрейнтов в таблицах и индексов");
            dbInfo = p.LoadTablesInfo();
            // With no snapshot, or an empty one, nothing is dropped and dbInfo is not reloaded at
            // the end either.
            if (dbInfo == null || dbInfo.Tables.Count == 0) return;

            // Получаем модельной файл из exe-folder
            XmlDocument doc = new XmlDocument();
            // The model path is relative to the executable's folder, and each step reads the file
            // again rather than sharing one document.
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            // Tables are handled in descending name order, and within a table constraints go in
            // descending constraint_id order.
            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList()
                .OrderByDescending(x => x.Attributes["name"].Value)
                .ToList().ForEach(_table =>
                                      {
                                          // The model table is matched to the catalog by exact
                                          // name and schema through a DataTable filter expression;
                                          // tables only in the database are never visited.
                                          var tableDB = dbInfo.Tables[0].Select(string.Format(@"name='{0}' AND schema='{1}'",
                                                                                         _table.Attributes["name"].Value,
                                                                                         _table.Attributes["schema"].
                                                                                             Value));
                                          if (tableDB != null && tableDB.Length > 0)
                                          {
                                              tableDB.OfType<DataRow>().ToList().ForEach(_tableDB =>
                                                                                         {
                                                                                             // All constraints of the table are collected by
                                                                                             // object id, including foreign keys, defaults,
                                                                                             // checks and unique keys.
                                                                                             var constraints = dbInfo.Tables[3].Select(
                                                                                                 string.Format("object_Id = {0}",
                                                                                                               _tableDB["object_Id"])
                                                                                                 , "constraint_id DESC");
                                                                                             if (constraints == null)
                                                                                                 return;
                                                                                             constraints.OfType<DataRow>().
                                                                                                 ToList().ForEach(_constraint =>
                                                                                                 {
                                                                                                     // Skips a constraint that is a primary key and is
                                                                                                     // either a table key or a column key with no unique,
                                                                                                     // reference, check or default flag. The return
                                                                                                     // leaves only this lambda, so the remaining
                                                                                                     // constraints are still dropped.
                                                                                                     if (_constraint["primarykey"].ToString() == "1" && (_constraint["istablekey"].ToString() == "1" || (_constraint["iscolumnkey"].ToString() == "1" && _constraint["uniquekey"].ToString() == "0" && _constraint["referencekey"].ToString() == "0" && _constraint["checkkey"].ToString() == "0" && _constraint["defaultkey"].ToString() == "0"))) return;
                                                                                                     p.FreeScriptExecute(
                                                                                                         string.Format(
                                                                                                             "ALTER TABLE [{0}].[{1}] DROP CONSTRAINT [{2}];",
                                                                                                             _tableDB["schema"],
                                                                                                             _tableDB["name"],
                                                                                                             _constraint["name"]));
                                                                                                 });
                                                                                             // Only indexes whose names appear in the model for
                                                                                             // this table are dropped; an index that exists only
                                                                                             // in the database is left in place.
                                                                                             _table.SelectNodes(
                                                                                                 "Indexes/Index").OfType
                                                                                                 <XmlNode>().ToList()
                                                                                                 .ForEach(_modelIndex =>
                                                                                                 {
                                                                                                     // An index is matched on the table's object id and
                                                                                                     // the model index name, so a same-named index on
                                                                                                     // another table is not touched.
                                                                                                     var dbIndexes =
                                                                                                         dbInfo.Tables[4].
                                                                                                             Select(
                                                                                                                 string.
                                                                                                                     Format(
                                                                                                                     "object_id={0} AND name='{1}'",
                                                                                                                     _tableDB[
                                                                                                                         "object_id"
                                                                                                                         ],
                                                                                                                     _modelIndex
                                                                                                                         .
                                                                                                                         Attributes
                                                                                                                         [
                                                                                                                             "name"
                                                                                                                             ]
                                                                                                                         .
                                                                                                                         Value));
                                                                                                     if (dbIndexes == null)
                                                                                                         return;
                                                                                                     // Each matching catalog row leads to one DROP INDEX,
                                                                                                     // always written with the model's index name.
                                                                                                     dbIndexes.ToList()
                                                                                                         .ForEach(
                                                                                                             _indexDB =>
                                                                                                             p.
                                                                                                                 FreeScriptExecute
                                                                                                                 (
                                                                                                                     string.
                                                                                                                         Format(
                                                                                                                         "DROP INDEX [{0}] ON [{1}].[{2}];",
                                                                                                                         _modelIndex
                                                                                                                             .
                                                                                                                             Attributes
                                                                                                                             [
                                                                                                                                 "name"
                                                                                                                                 ]
                                                                                                                             .
                                                                                                                             Value,
                                                                                                                         _tableDB
                                                                                                                             [
                                                                                                                                 "schema"
                                                                                                                                 ],
                                                                                                                         _tableDB
                                                                                                                             [
                                                                                                                                 "name"
                                                                                                                                 ]
                                                                                                                         )));
                                                                                                 });
                                                                                         });
                                          }
                                      });


            // The primary keys skipped above are dropped here, once the first loop has finished
            // for every table. By then the foreign keys on all model tables that could point at
            // them are gone.
            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList()
                .OrderByDescending(x => x.Attributes["name"].Value)
                .ToList().ForEach(_table =>
                {
                    var tableDB = dbInfo.Tables[0].Select(string.Format(@"name='{0}' AND schema='{1}'",
                                                                    _table.Attributes["name"].Value,
                                                                    _table.Attributes["schema"].
                                                                        Value));
                    if (tableDB != null && tableDB.Length > 0)
                    {
                        tableDB.OfType<DataRow>().ToList().ForEach(_tableDB =>
                        {
                            var constraints = dbInfo.Tables[3].Select(
                                string.Format("object_Id = {0}",
                                                _tableDB["object_Id"])
                                , "constraint_id DESC");
                            if (constraints == null)
                                return;
                            constraints.OfType<DataRow>().
                                ToList().ForEach(_constraint =>
                                {
                                    // The same condition as the skip in the first loop, not
                                    // negated, so this pass drops exactly the constraints that
                                    // pass kept.
                                    if (_constraint["primarykey"].ToString() == "1" && (_constraint["istablekey"].ToString() == "1" || (_constraint["iscolumnkey"].ToString() == "1" && _constraint["uniquekey"].ToString() == "0" && _constraint["referencekey"].ToString() == "0" && _constraint["checkkey"].ToString() == "0" && _constraint["defaultkey"].ToString() == "0")))
                                        p.FreeScriptExecute(
                                            string.Format(
                                                "ALTER TABLE [{0}].[{1}] DROP CONSTRAINT [{2}];",
                                                _tableDB["schema"],
                                                _tableDB["name"],
                                                _constraint["name"]));
                                });
                        });
                    }
                });


            // Any database column missing from the model is dropped. The match by name ignores
            // case, as the add step's does.
            Logger.Instanse.WriteLine("Удаление устаревших колонок таблиц");
            // удаляем устаревшие поля
            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_table =>
            {
                // Column removal again covers only tables that are both in the model and in the
                // database.
                var tableDB = dbInfo.Tables[0].Select(string.Format(@"name='{0}' AND schema='{1}'",
                                                                    _table.Attributes["name"].Value,
                                                                    _table.Attributes["schema"].
                                                                        Value));
                if (tableDB != null && tableDB.Length > 0)
                {
                    tableDB.OfType<DataRow>().ToList().ForEach(_tableDB =>
                    {
                        // Из нашего дкумента  выводим структуру текущих колонок данной таблицы
                        var _ColumnsDB = (dbInfo.Tables[1].Select(string.Format("object_id={0}", _tableDB["object_Id"])))?.OfType<DataRow>().ToList() ?? new List<DataRow>();
                        // The model's column list for the table; a model table with no Columns
                        // element gives an empty list, so every database column of that table is
                        // dropped.
                        List<XmlNode> _ColumnsModel = _table.SelectNodes(@"Columns/Column").OfType<XmlNode>().ToList();

                        _ColumnsDB.ForEach(_x =>
                        {
                            // A null result means no model column has this name, ignoring case,
                            // for example a database column Code against a model column CODE
                            // counts as a match.
                            XmlNode _y = _ColumnsModel.Find(x => x.Attributes["name"].Value.ToUpper() == _x["name"].ToString().ToUpper());
                            if (_y == null)
                            {
                                // Runs after the constraint drops, as SQL Server will not drop a
                                // column that a constraint still refers to.
                                p.FreeScriptExecute((string.Format("ALTER TABLE [{0}].[{1}] DROP COLUMN [{2}];", _tableDB["schema"], _tableDB["name"], _x["name"])));
                            }
                        });
                    });
                }
            });

            // обновляем информацию .
            dbInfo = p.LoadTablesInfo();
        }

        /// <summary>
        /// The length a model column's type is declared with. max_length is in bytes as the
        /// catalog gives it (MAX for -1); nvarchar stores 2 bytes per character, so its length is
        /// half of it.
        /// </summary>
        private static string ColumnLength(XmlNode _modelColumn)
        {
            // For example, NVARCHAR with max_length 100 gives 50, NVARCHAR with MAX stays MAX, and
            // VARCHAR with 100 stays 100. A non-numeric length on an NVARCHAR column makes
            // int.Parse throw.
            return _modelColumn.Attributes["systypename"].Value.ToUpper() != "NVARCHAR" || _modelColumn.Attributes["max_length"].Value == "MAX" ? _modelColumn.Attributes["max_length"].Value : (int.Parse(_modelColumn.Attributes["max_length"].Value) / 2).ToString();
        }

        /// <summary>
        /// Builds one column definition for CREATE TABLE or ALTER TABLE ADD from the model. The
        /// result is the name, type, nullability, identity, inline constraints and column checks,
        /// joined by spaces in that order.
        /// </summary>
        private string PrepareColumn(XmlNode _modelTable, XmlNode _modelColumn)
        {
            // Starts from the model's typename; the suffix below is added only for built-in types.
            var _type = _modelColumn.Attributes["typename"].Value;
            var _constraint = "";
            var _nullable = "";
            var _identity = "";
            var _check = "";
            // A length or precision suffix is added only when typename equals systypename.
            // User-defined types already carry their size. For example, NVARCHAR with max_length
            // 100 gives "NVARCHAR(50)", and NUMERIC with precision 18 and scale 2 gives
            // "NUMERIC(18,2)".
            if (_modelColumn.Attributes["systypename"].Value.ToUpper() == _modelColumn.Attributes["typename"].Value.ToUpper())
            {
                // Only the variable-length and NUMERIC types get a suffix; INT, MONEY, DATETIME,
                // BIGINT and any other built-in type are written bare.
                switch (_modelColumn.Attributes["systypename"].Value.ToUpper())
                {
                    case "VARCHAR":
                    case "NVARCHAR":
                    case "VARBINARY":
                    case "NVARBINARY":
                        _type += string.Format("({0})", ColumnLength(_modelColumn));
                        break;
                    case "NUMERIC":
                        _type += string.Format("({0},{1})",
                                   _modelColumn.Attributes["precision"].Value,
                                   _modelColumn.Attributes["scale"].Value);
                        break;
                    case "INT":
                    case "MONEY":
                    case "DATETIME":
                    case "BIGINT":
                        break;
                    default:
                        break;
                }
            }

            // Only the value false, in any case, gives NOT NULL; every other value, including an
            // empty one, gives NULL.
            if (_modelColumn.Attributes["is_nullable"].Value.ToUpper() == @"False".ToUpper()) _nullable += " NOT NULL ";
            else _nullable += " NULL ";

            // Identity settings come from the table's Identitys entries, matched on both name and
            // column_id. The first match supplies seed and increment, and with no match the column
            // gets IDENTITY (1, 1).
            if (_modelColumn.Attributes["is_identity"].Value.ToUpper() == "TRUE")
            {
                List<XmlNode> _IdentityEntries = _modelTable.SelectNodes("Identitys/Identity").OfType<XmlNode>().ToList().Where(x => x.Attributes["name"].Value == _modelColumn.Attributes["name"].Value && x.Attributes["column_id"].Value == _modelColumn.Attributes["column_id"].Value).ToList();
                if (_IdentityEntries == null || _IdentityEntries.Count == 0) _identity = "IDENTITY (1, 1) ";
                else _identity = string.Format("IDENTITY ({0}, {1}) ", _IdentityEntries[0].Attributes["seed_value"].Value, _IdentityEntries[0].Attributes["increment_value"].Value);
            }

            // Only column-level constraints for this name and column_id that are not references
            // are inlined; foreign keys are left to StartProcessReferences.
            _modelTable.SelectNodes(@"Constraints/Constraint").OfType<XmlNode>().ToList().Where(x => x.Attributes["columnname"].Value == _modelColumn.Attributes["name"].Value && x.Attributes["column_id"].Value == _modelColumn.Attributes["column_id"].Value && x.Attributes["iscolumnkey"].Value == "1" && x.Attributes["referencekey"].Value == "0").ToList().ForEach(_modelColumnConstraint =>
            {
                // A primary key is written only when the same entry is not also marked as a
                // default, so a default entry never yields a PRIMARY KEY clause.
                if (_modelColumnConstraint.Attributes["primarykey"].Value == "1" && _modelColumnConstraint.Attributes["defaultkey"].Value != "1") _constraint += string.Format("CONSTRAINT {0} PRIMARY KEY ", _modelColumnConstraint.Attributes["name"].Value);
                if (_modelColumnConstraint.Attributes["uniquekey"].Value == "1") _constraint += string.Format("CONSTRAINT {0} UNIQUE ", _modelColumnConstraint.Attributes["name"].Value);
                // The column's defaultvalue follows the DEFAULT keyword directly with no space, so
                // the stored value has to bring its own parentheses or spacing to form valid SQL.
                if (_modelColumnConstraint.Attributes["defaultkey"].Value == "1") _constraint += string.Format("CONSTRAINT {0} DEFAULT{1} ", _modelColumnConstraint.Attributes["name"].Value, _modelColumn.Attributes["defaultvalue"].Value);
            });
            // Checks are chosen by column_id alone, so every check entry whose column_id equals
            // this column's is added.
            _modelTable.SelectNodes(@"Checks/Check").OfType<XmlNode>().ToList().Where(x => x.Attributes["column_id"].Value == _modelColumn.Attributes["column_id"].Value).ToList().ForEach(_modelColumnCheck =>
            {
                _check += string.Format(" CONSTRAINT {0} CHECK {1} ", _modelColumnCheck.Attributes["name"].Value, _modelColumnCheck.Attributes["definition"].Value);
            });
            // Empty parts leave extra spaces. For example a nullable INT named Qty with no
            // identity, constraint or check gives "Qty INT  NULL" followed by three trailing
            // blanks.
            return string.Format("{0} {1} {2} {3} {4} {5}", _modelColumn.Attributes["name"].Value, _type, _nullable, _identity, _constraint, _check);
        }

        /// <summary>
        /// Creates the model tables that the snapshot lacks and adds missing columns to the ones it
        /// has; existing columns are left for StartProcessColumnChangeType.
        /// </summary>
        private void StartProcessTables()
        {
            Logger.Instanse.WriteLine("Выведение структуры колонок таблиц");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                var _query = "";
                // The snapshot used here is the one left by the first drop pass, so it reflects
                // any column drops.
                List<DataRow> tableDB = dbInfo.Tables[0].Select(string.Format(@"name='{0}' AND schema='{1}'",
                    _modelTable.Attributes["name"].Value, _modelTable.Attributes["schema"].Value)).OfType<DataRow>().ToList();
                // A model table with no catalog match gets a full CREATE TABLE built from all of
                // its model columns.
                if (tableDB == null || tableDB.Count == 0)
                {
                    // Создаем таблицу
                    _query += string.Format("CREATE TABLE [{0}].[{1}] (\n", _modelTable.Attributes["schema"].Value, _modelTable.Attributes["name"].Value);

                    _modelTable.SelectNodes(@"Columns/Column").OfType<XmlNode>().ToList().ForEach(_modelColumn =>
                    {
                        // Each column definition is followed by a comma and a line break, the last
                        // one included, before the closing parenthesis.
                        _query += string.Format("{0},\n", PrepareColumn(_modelTable, _modelColumn));
                    });
                    _query += @");";

                    // The whole CREATE TABLE goes out as one statement per table.
                    p.FreeScriptExecute(_query);
                }
                else
                {
                    // В текущей БД уже есть таблица. Значит будем делать ALTER columns
                    tableDB.ForEach(_tableDB =>
                    {
                        // Uses the model's schema and name rather than the catalog's, which are
                        // the same by the exact match above.
                        var _HeaderTable = String.Format(@"ALTER TABLE [{0}].[{1}] ", _modelTable.Attributes["schema"].Value, _modelTable.Attributes["name"].Value);
                        // Из нашего дкумента  выводим структуру текущих колонок данной таблицы
                        var _columnsDB = (dbInfo.Tables[1].Select(string.Format("object_id = {0}", _tableDB["object_Id"])))?.OfType<DataRow>().ToList();

                        // Из модели получаем сип колонок
                        List<string> _newColumns = new List<string>();
                        _modelTable.SelectNodes(@"Columns/Column").OfType<XmlNode>().ToList().ForEach(_modelColumn =>
                        {
                            // Column names are compared without regard to case here, as in the
                            // drop step.
                            if (_columnsDB == null || (_columnsDB != null && _columnsDB.FindAll(x => x["name"].ToString().ToUpper() == _modelColumn.Attributes["name"].Value.ToUpper()).Count == 0))
                            {
                                // Each missing column becomes its own ALTER TABLE ... ADD
                                // statement with its full definition, inline constraints included.
                                _newColumns.Add(string.Format("{0} ADD {1}", _HeaderTable, PrepareColumn(_modelTable, _modelColumn)));
                            }
                        });
                        // The ADD statements are joined with semicolons and line breaks, and a
                        // final semicolon ends the last one.
                        _query += string.Join(";\n", _newColumns.ToArray());
                        _query += ";";
                        // Nothing is sent when every model column already exists.
                        if (_newColumns.Count > 0) p.FreeScriptExecute(_query);

                    });
                }
            });
        }


        /// <summary>
        /// Retypes columns that exist in both the model and the database but differ in type, size,
        /// precision or scale. The nullability is reset from the model in the same statement.
        /// </summary>
        private void StartProcessColumnChangeType()
        {
            Logger.Instanse.WriteLine("Выведение типов колонок таблиц, которые отличаются от модельной.");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                // Starts with a lone semicolon as a marker; the statements for one table are
                // appended to it and the batch is sent only if something was added.
                var _query = ";";
                _modelTable.SelectNodes(@"Columns/Column").OfType<XmlNode>().ToList().ForEach(_columnTable =>
                {
                    // выбираем ID таблицы
                    var _tableDataRow = dbInfo.Tables[0].Rows.OfType
                            <DataRow>().ToList().
                            Find(
                                x =>
                                x["name"].ToString().ToUpper() ==
                                _modelTable.Attributes["name"].Value.ToUpper()
                                && x["schema"].ToString().ToUpper() ==
                                _modelTable.Attributes["schema"].Value.ToUpper());
                    // Tables here are matched to the catalog by name and schema ignoring case,
                    // unlike the exact filter in the other steps; a model table not in the
                    // database is skipped.
                    if (_tableDataRow == null) return;

                    // The snapshot comes from the end of the second drop pass, so columns added by
                    // StartProcessTables are found here too.
                    var _columnTableRow = dbInfo.Tables[1].Rows.OfType
                            <DataRow>().ToList().
                            Find(
                                x => x["object_id"].ToString().ToUpper() ==
                                        _tableDataRow["object_Id"].ToString().ToUpper()
                                        && x["name"].ToString().ToUpper() ==
                                            _columnTable.Attributes["name"].Value.ToUpper());
                    // A model column missing from the database is skipped; it was either just
                    // added with the model type or could not be added.
                    if (_columnTableRow == null) return;

                    // У колонок из БД и модели сравниваются + совпадают типы
                    if (
                        _columnTable.Attributes["typename"].Value.ToUpper() != _columnTableRow["typename"].ToString().ToUpper() ||
                        _columnTable.Attributes["systypename"].Value.ToUpper() != _columnTableRow["systypename"].ToString().ToUpper() ||
                        _columnTable.Attributes["max_length"].Value.ToUpper() != _columnTableRow["max_length"].ToString().ToUpper() ||
                        _columnTable.Attributes["precision"].Value.ToUpper() != _columnTableRow["precision"].ToString().ToUpper() ||
                        _columnTable.Attributes["scale"].Value.ToUpper() != _columnTableRow["scale"].ToString().ToUpper()
                    )
                    {
                        // Меняем тип в колонке на модельный
                        String Type = _columnTable.Attributes["typename"].Value;

                        // Builds the same type text as PrepareColumn. For example a model NVARCHAR
                        // with max_length 200 against a database length of 100 gives ALTER COLUMN
                        // [c] NVARCHAR(100) NOT NULL for a non-nullable column.
                        if (_columnTable.Attributes["systypename"].Value.ToUpper() == _columnTable.Attributes["typename"].Value.ToUpper())
                        {
                            switch (_columnTable.Attributes["systypename"].Value.ToUpper())
                            {
                                case "VARCHAR":
                                case "NVARCHAR":
                                case "VARBINARY":
                                case "NVARBINARY":
                                    // Lengths are compared in the catalog's byte units above and
                                    // halved for NVARCHAR only when written.
                                    Type += string.Format("({0})", ColumnLength(_columnTable));
                                    break;
                                case "NUMERIC":
                                    Type += string.Format("({0},{1})",
                                               _columnTable.Attributes["precision"].Value,
                                               _columnTable.Attributes["scale"].Value);
                                    break;
                                case "INT":
                                case "MONEY":
                                case "DATETIME":
                                case "BIGINT":
                                    break;
                                default:
                                    break;
                            }
                        }

                        // ALTER COLUMN gives the model's NULL or NOT NULL, as PrepareColumn does.
                        _query += string.Format("ALTER TABLE [{0}].[{1}] ALTER COLUMN [{2}] {3}{4};\n",
                            _modelTable.Attributes["schema"].Value, _modelTable.Attributes["name"].Value, _columnTable.Attributes["name"].Value, Type,
                            _columnTable.Attributes["is_nullable"].Value.ToUpper() == @"False".ToUpper() ? " NOT NULL" : " NULL");
                    }
                });

                // All changed columns of a table go out in one batch.
                if (_query.Trim() != ";")
                    p.FreeScriptExecute(_query);
            });
        }

        /// <summary>
        /// Creates the default, primary key and unique constraints from the model for every table,
        /// after the drop passes have removed them. The statements are gathered into one batch per
        /// table.
        /// </summary>
        private void StartProcessConstraints()
        {
            Logger.Instanse.WriteLine("Выведение констрейнтов.");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                // Same lone-semicolon marker as in the type step; an unchanged marker means
                // nothing is sent for the table.
                string _query = ";";
                // Пробегаем по Defaultам и если у них есть определение - то формируем ALTER
                _modelTable.SelectNodes(@"Constraints/Constraint").OfType<XmlNode>().ToList().Where(x => x.Attributes["defaultkey"].Value == "1").ToList().ForEach(_modeldefaultConstraint =>
                {
                    // A default is created only when a model column has the same column_id and
                    // name and a non-empty defaultvalue; otherwise the entry is skipped.
                    var _modelColumn = (_modelTable.SelectNodes(@"Columns/Column").OfType<XmlNode>().ToList().Find(x => x.Attributes["column_id"].Value == _modeldefaultConstraint.Attributes["column_id"].Value
                        && x.Attributes["name"].Value == _modeldefaultConstraint.Attributes["columnname"].Value
                        && x.Attributes["defaultvalue"].Value != ""));
                    if (_modelColumn == null) return;

                    // The default value follows DEFAULT with no space, as in PrepareColumn, and
                    // the column is named in the FOR clause.
                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT [{2}] DEFAULT{3} for [{4}];\n",
                        _modelTable.Attributes["schema"].Value,
                        _modelTable.Attributes["name"].Value,
                         _modeldefaultConstraint.Attributes["name"].Value,
                         _modelColumn.Attributes["defaultvalue"].Value,
                         _modelColumn.Attributes["name"].Value);
                });

                // UNIQUE, PRIMARY
                _modelTable.SelectNodes(@"Constraints/Constraint").OfType<XmlNode>().ToList().Where(
                    x => (x.Attributes["primarykey"].Value == "1"
                    || x.Attributes["uniquekey"].Value == "1")
                    && (x.Attributes["defaultkey"].Value == "0" && (x.Attributes["istablekey"].Value == "1" || x.Attributes["iscolumnkey"].Value == "1")
                    && x.Attributes["referencekey"].Value == "0")).ToList().ForEach(_modelColumnConstraint =>
                        {
                            // One entry can produce both a UNIQUE and a PRIMARY KEY statement when
                            // both flags are set.
                            if (_modelColumnConstraint.Attributes["uniquekey"].Value == "1")
                            {
                                // The items list is split on commas, empty parts are dropped and
                                // the rest joined again; for example "Id,Code," becomes "Id,Code"
                                // and goes into the parentheses as written.
                                var _itms =
                                    String.Join(@",", _modelColumnConstraint.Attributes["items"].Value.Split(',').Where(x => x.Trim() != "").ToArray());
                                if (_itms != null)
                                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT [{2}] UNIQUE ({3}) ;\n",
                                        _modelTable.Attributes["schema"].Value,
                                        _modelTable.Attributes["name"].Value,
                                        _modelColumnConstraint.Attributes["name"].Value,
                                        _itms);
                            }
                            // Primary keys are created as table-level constraints here, over the
                            // model's item list, whether the entry was a table key or a column
                            // key.
                            if (_modelColumnConstraint.Attributes["primarykey"].Value == "1")
                            {
                                var _itms =
                                    String.Join(@",", _modelColumnConstraint.Attributes["items"].Value.Split(',').Where(x => x.Trim() != "").ToArray());
                                if (_itms != null)
                                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT [{2}] PRIMARY KEY ({3}) ;\n",
                                                             _modelTable.Attributes["schema"].Value,
                                                             _modelTable.Attributes["name"].Value,
                                                             _modelColumnConstraint.Attributes["name"].Value,
                                                             _itms);
                            }
                        });
                // One batch per table holds its defaults, unique keys and primary keys.
                if (_query.Trim() != ";")
                    p.FreeScriptExecute(_query);
            });
        }

        /// <summary>
        /// Creates the model's check constraints in two passes over all tables: table-level checks
        /// first, then column-level checks. Each pass sends one batch per table.
        /// </summary>
        private void StartProcessChecks()
        {
            Logger.Instanse.WriteLine("Выведение структуры проверок целостности для таблиц");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                string _query = ";";
                // A column_id of 0 marks a table-level check.
                _modelTable.SelectNodes(@"Checks/Check").OfType<XmlNode>().ToList().Where(x => x.Attributes["column_id"].Value == "0").ToList().ForEach(_modelColumnCheck =>
                {
                    // The definition is placed after CHECK as stored in the model, with no
                    // brackets added.
                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT [{2}] CHECK {3} ;\n",
                        _modelTable.Attributes["schema"].Value,
                        _modelTable.Attributes["name"].Value,
                        _modelColumnCheck.Attributes["name"].Value,
                        _modelColumnCheck.Attributes["definition"].Value);
                });
                if (_query.Trim() != ";")
                    p.FreeScriptExecute(_query);
            });

            Logger.Instanse.WriteLine("Выведение структуры проверок целостности для колонок таблиц");
            // The model is read from disk again for the second pass.
            doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                string _query = ";";
                // Every check with a non-zero column_id is created as a table constraint as well;
                // it was only inlined by PrepareColumn for new columns, and the drop pass removed
                // that copy.
                _modelTable.SelectNodes(@"Checks/Check").OfType<XmlNode>().ToList().Where(x => x.Attributes["column_id"].Value != "0").ToList().ForEach(_modelColumnCheck =>
                {
                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT [{2}] CHECK {3} ;\n",
                        _modelTable.Attributes["schema"].Value,
                        _modelTable.Attributes["name"].Value,
                        _modelColumnCheck.Attributes["name"].Value,
                        _modelColumnCheck.Attributes["definition"].Value);
                });
                if (_query.Trim() != ";")
                    p.FreeScriptExecute(_query);
            });
        }

        /// <summary>
        /// Creates one single-column foreign key per model reference, each pointing at the
        /// referenced schema, table and column named in the entry. All references of a table go out
        /// in one batch.
        /// </summary>
        private void StartProcessReferences()
        {
            Logger.Instanse.WriteLine("Выведение структуры ссылок между таблицами");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                string _query = ";";
                _modelTable.SelectNodes(@"References/Reference").OfType<XmlNode>().ToList().ForEach(_modelColumnReferences =>
                {
                    // Unlike the other steps, the constraint name is written without square
                    // brackets; the columns and tables are bracketed.
                    _query += string.Format("ALTER TABLE [{0}].[{1}] ADD CONSTRAINT {2} FOREIGN KEY([{3}]) REFERENCES [{4}].[{5}]([{6}]) ;\n",
                        _modelTable.Attributes["schema"].Value,
                        _modelTable.Attributes["name"].Value,
                        _modelColumnReferences.Attributes["name"].Value,
                        _modelColumnReferences.Attributes["ownercolumn_name"].Value,
                        _modelColumnReferences.Attributes["slaveshema_name"].Value,
                        _modelColumnReferences.Attributes["slavetable_name"].Value,
                        _modelColumnReferences.Attributes["slavecolumn_name"].Value);
                });
                if (_query.Trim() != ";")
                    p.FreeScriptExecute(_query);
            });
        }

        /// <summary>
        /// Creates every index the model lists for each table; the drop pass has already removed
        /// same-named indexes from the database, so none of them is expected to exist.
        /// </summary>
        private void StartProcessIndexes()
        {
            Logger.Instanse.WriteLine("Создание новых индексов для таблиц");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));

            doc.SelectNodes(@"UpdateList/Tables/Table").OfType<XmlNode>().ToList().ForEach(_modelTable =>
            {
                // Selects the index entries of this table; a table without an Indexes element
                // gives an empty list.
                XmlNodeList _nl = _modelTable.SelectNodes("Indexes/Index");
                if (_nl == null) return;
                _nl.OfType<XmlNode>().ToList()?.ForEach(_modelIndex =>
                {
                    String _query = ";";
                    // The items list is cleaned of empty parts as in StartProcessConstraints and
                    // placed inside the parentheses as written.
                    var _itms =
                        String.Join(@",", _modelIndex.Attributes["items"].Value.Split(',').Where(x => x.Trim() != "").ToArray());
                    // indextype is placed in front of the Index keyword as stored, for example a
                    // value of UNIQUE NONCLUSTERED gives CREATE UNIQUE NONCLUSTERED Index.
                    _query += string.Format("CREATE {0} Index [{1}] ON [{2}].[{3}]({4}) ;\n",
                        _modelIndex.Attributes["indextype"].Value,
                        _modelIndex.Attributes["name"].Value,
                        _modelTable.Attributes["schema"].Value,
                        _modelTable.Attributes["name"].Value,
                        _itms);

                    // Unlike the other steps, each index is sent on its own rather than in a batch
                    // per table.
                    if (_query.Trim() != ";") p.FreeScriptExecute(_query);
                });
            });
        }

        /// <summary>
        /// Runs the script files listed under one section of Data\scripts.xml, in document order.
        /// Each File element holds a path relative to the Scripts folder beside the executable, and
        /// a section that is absent runs nothing.
        /// </summary>
        private void StartProcessInitScripts(string SectionName)
        {
            XmlDocument doc = new XmlDocument();
            string _ScriptPath = Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Scripts");
            doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\scripts.xml")));
            Logger.Instanse.WriteLine(string.Format("Поднятие инитов секции [{0}]", SectionName));
            doc.SelectNodes(string.Format(@"Scripts/{0}/File", SectionName)).OfType<XmlNode>().ToList().ForEach(_fileName =>
            {
                // Выводим полное имя файла.
                if (!File.Exists(Path.Combine(_ScriptPath, _fileName.InnerText)))
                {
                    Logger.Instanse.WriteLine("Файл не найден : " + Path.Combine(_ScriptPath, _fileName.InnerText));
                    return;
                }
                Logger.Instanse.WriteLine("Файл : " + _fileName.InnerText);
                // The result of the script run is not checked here, so a failing init script does
                // not stop the rest of the update.
                p.FreeFileScriptExecute(Path.Combine(_ScriptPath, _fileName.InnerText), false);
            });
        }

        /// <summary>
        /// Creates the database objects stored as text in the model's Objects section. A first pass
        /// runs all of them. Any that fail are retried, up to five passes in all, so that an object
        /// that depends on another one created later can succeed in a later pass.
        /// </summary>
        private void StartProcessObjects()
        {
            XmlDocument _doc = new XmlDocument();
            _doc.LoadXml(File.ReadAllText(Path.Combine(ConfigureParams.ExecuteUtilPath(), @"Data\model.xml")));
            List<String> _ErrorObjects = new List<string>();
            bool isErrors = false;
            // Counts passes; the first pass is number 1, and the retry loop stops once it reaches
            // 5.
            int _walk = 1;
            Logger.Instanse.WriteLine(new String('-', 50));
            Logger.Instanse.WriteLine(string.Format("Поднятие объектов. Проход #{0}", _walk));
            _doc.SelectNodes(@"UpdateList/Objects/Object").OfType<XmlNode>().ToList().ForEach(_source =>
             {
                 Logger.Instanse.WriteLine("Поднятие скрипта : " + _source.Attributes["path"].Value);
                 // Each object's text is written to a fresh temporary file with the system default
                 // encoding, because the script runner takes a file path.
                 string _tempFile = Path.GetTempFileName();
                 File.WriteAllText(_tempFile, _source.InnerText, Encoding.Default);
                 // A failed object is recorded by its path attribute, which the retry passes use
                 // to find it again in the model.
                 if (!p.FreeFileScriptExecute(_tempFile, true))
                 {
                     _ErrorObjects.Add(_source.Attributes["path"].Value);
                     isErrors = true;
                 }
                 // The temporary file is deleted after each run, whether or not it succeeded.
                 File.Delete(_tempFile);
             });

            // The loop repeats while the last pass had a failure, fewer than five passes have run
            // and failed paths remain. For example, a view that fails on pass 1 because another
            // view is missing succeeds on pass 2 once that view exists.
            while (isErrors && _walk < 5 && _ErrorObjects.Count > 0)
            {
                isErrors = false;
                _walk++;

                // Copies the failed paths so that removing entries from _ErrorObjects during the
                // pass does not change the list being walked.
                List<String> _bad = new List<string>();
                _bad.AddRange(_ErrorObjects.ToArray());
                Logger.Instanse.WriteLine(new String('-', 50));
                Logger.Instanse.WriteLine(string.Format("Поднятие объектов. Проход #{0}", _walk));

                _bad.ForEach(_workFileName =>
                 {
                     // Finds the object again by its path attribute; if several objects share that
                     // path, all of them are rerun.
                     var _tmp = _doc.SelectNodes(string.Format(@"UpdateList/Objects/Object[@path='{0}']", _workFileName));
                     if (_tmp == null) return;
                     _tmp.OfType<XmlNode>().ToList().ForEach(_source =>
                     {
                         Logger.Instanse.WriteLine("Поднятие скрипта : " + _source.Attributes["path"].Value);
                         string _tempFile = Path.GetTempFileName();
                         File.WriteAllText(_tempFile, _source.InnerText, Encoding.Default);
                         // A success removes the first recorded entry for that path, and any
                         // failure marks the pass as having errors so another pass can follow.
                         if (p.FreeFileScriptExecute(_tempFile, true))
                             _ErrorObjects.Remove(_source.Attributes["path"].Value);
                         else
                             isErrors = true;
                         File.Delete(_tempFile);
                     });
                 });
            }
        } // StartProcessObjects 
    }
}
