/*
 * Builds an XML snapshot of a database: an UpdateList root with a Version, a Tables section filled
 * from a seven-table DataSet of catalog rows, and an Objects section holding the text of script
 * files listed in a task file. The document is kept in the Document field and grows with each
 * call. Sections therefore appear in the order the Add methods are called, and calling one twice
 * adds a second section. ToString serializes the result through a temporary file.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Data;

namespace Updater.Database.Data
{
    /// <summary>
    /// Формирования описания текущей структуры БД в формате XML
    /// </summary>
    public class UpdaterList
    {
        /// <summary>
        /// RootElement is created in the constructor, and every Add method attaches its section
        /// under it.
        /// </summary>
        private XmlElement RootElement;
        private XmlDocument Document = new XmlDocument();

        /// <summary>
        /// Базовый конструктор
        /// </summary>
        public UpdaterList(string Version =null)
        {
            RootElement = Document.CreateElement("UpdateList");
            Document.AppendChild(RootElement);

            XmlElement _version = Document.CreateElement("Version");
            _version.InnerText = Version??"1.0.0.1";

            RootElement.AppendChild(_version);
        }
        public void AddTablesInfo(DataSet Info)
        {
            // A null or empty DataSet adds no Tables element at all. Any other DataSet must hold
            // at least seven tables, read by position: tables, columns, foreign keys, constraints,
            // indexes, identities and checks.
            if (Info == null || Info.Tables.Count == 0) return;
            
            XmlElement _TablesXML = Document.CreateElement("Tables");
            RootElement.AppendChild(_TablesXML);

            // Each row of the first result table becomes one Table element, and its object_id is
            // the key used to pick its rows from the other six tables.
            Info.Tables[0].Rows.OfType<DataRow>().ToList().ForEach(_table =>
            {
                XmlElement _tableXML = Document.CreateElement("Table");
                // DBNull fields turn into empty strings through ToString, so missing values appear
                // as empty attributes rather than being left out.
                _tableXML.SetAttribute("name", _table["name"]?.ToString()??"");
                _tableXML.SetAttribute("schema", _table["schema"]?.ToString() ?? "");
                _tableXML.SetAttribute("object_id", _table["object_id"]?.ToString() ?? "");

                _TablesXML.AppendChild(_tableXML);

                // Each group element is appended even when its filter finds no rows, so every
                // Table has all six child sections.
                XmlElement _columnsXML = Document.CreateElement("Columns");
                _tableXML.AppendChild(_columnsXML);
                // The filter is built by formatting the raw object_id into a DataTable expression,
                // such as "object_id = 42". Columns are sorted by column_id, while constraints,
                // indexes, identities and checks below keep the DataTable's own row order.
                Info.Tables[1].Select(string.Format("object_id = {0}", _table["object_id"]), "column_id")
                    .OfType<DataRow>().ToList().ForEach(_column =>
                    {
                        XmlElement _columnXML = Document.CreateElement("Column");
                        _columnXML.SetAttribute("column_id", _column["column_id"]?.ToString() ?? "");
                        _columnXML.SetAttribute("name", _column["name"]?.ToString() ?? "");
                        _columnXML.SetAttribute("is_nullable", _column["is_nullable"]?.ToString() ?? "");
                        _columnXML.SetAttribute("is_identity", _column["is_identity"]?.ToString() ?? "");
                        // Type names are compared in upper case, so NVARCHAR and VARBINARY match
                        // too, and for those types a max_length of -1 is written as "MAX". For
                        // example, varbinary with -1 gives "MAX", varchar with 50 gives "50", and
                        // any other type keeps its number.
                        _columnXML.SetAttribute("max_length",
                            (
                                (_column["typename"]?.ToString() ?? "").ToUpper().Contains("VARCHAR") ||
                                (_column["typename"]?.ToString() ?? "").ToUpper().Contains("VARBIN")
                            ) && (_column["max_length"]?.ToString() ?? "") == "-1"
                                    ? "MAX"
                                    : (_column["max_length"]?.ToString() ?? ""));
                        _columnXML.SetAttribute("precision", _column["precision"]?.ToString() ?? "");
                        _columnXML.SetAttribute("scale", _column["scale"]?.ToString() ?? "");
                        _columnXML.SetAttribute("typename", _column["typename"]?.ToString() ?? "");
                        _columnXML.SetAttribute("systypename", _column["systypename"]?.ToString() ?? "");
                        _columnXML.SetAttribute("defaultvalue", _column["defaultvalue"]?.ToString() ?? "");

                        _columnsXML.AppendChild(_columnXML);
                    }
                    );

                XmlElement _referencesXML = Document.CreateElement("References");
                _tableXML.AppendChild(_referencesXML);
                // Foreign keys are matched on ownertable_id rather than object_id and sorted by
                // ownercolumn_id, so a table's references come out in column order.
                Info.Tables[2].Select(string.Format("ownertable_id = {0}", _table["object_id"]), "ownercolumn_id")
                    .OfType<DataRow>().ToList().ForEach(_fk =>
                    {
                        XmlElement _referenceXML = Document.CreateElement("Reference");
                        _referenceXML.SetAttribute("name", _fk["name"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("ownercolumn_id", _fk["ownercolumn_id"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("ownercolumn_name", _fk["ownercolumn_name"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("slaveshema_name", _fk["slaveshema_name"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("slavetable_name", _fk["slavetable_name"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("slavetable_id", _fk["slavetable_id"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("slavecolumn_id", _fk["slavecolumn_id"]?.ToString() ?? "");
                        _referenceXML.SetAttribute("slavecolumn_name", _fk["slavecolumn_name"]?.ToString() ?? "");

                        _referencesXML.AppendChild(_referenceXML);
                    }
                    );

                XmlElement _constraintsXML = Document.CreateElement("Constraints");
                _tableXML.AppendChild(_constraintsXML);
                Info.Tables[3].Select(string.Format("object_id = {0}", _table["object_id"]))
                    .OfType<DataRow>().ToList().ForEach(c =>
                    {
                        XmlElement _constraintXML = Document.CreateElement("Constraint");
                        _constraintXML.SetAttribute("name", c["name"]?.ToString() ?? "");
                        // The column_id attribute is filled from the source column named columnid,
                        // while the identity and check tables below use column_id.
                        _constraintXML.SetAttribute("column_id", c["columnid"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("columnname", c["columnname"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("primarykey", c["primarykey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("uniquekey", c["uniquekey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("referencekey", c["referencekey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("checkkey", c["checkkey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("defaultkey", c["defaultkey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("iscolumnkey", c["iscolumnkey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("istablekey", c["istablekey"]?.ToString() ?? "");
                        _constraintXML.SetAttribute("items", c["items"]?.ToString() ?? "");

                        _constraintsXML.AppendChild(_constraintXML);
                    }
                    );

                XmlElement _indexesXML = Document.CreateElement("Indexes");
                _tableXML.AppendChild(_indexesXML);
                Info.Tables[4].Select(string.Format("object_id = {0}", _table["object_id"]))
                    .OfType<DataRow>().ToList().ForEach(c =>
                    {
                        XmlElement _indexXML = Document.CreateElement("Index");
                        _indexXML.SetAttribute("name", c["name"]?.ToString() ?? "");
                        _indexXML.SetAttribute("indextype", c["indextype"]?.ToString() ?? "");
                        _indexXML.SetAttribute("items", c["items"]?.ToString() ?? "");
                        _indexesXML.AppendChild(_indexXML);
                    }
                    );

                XmlElement _identityXML = Document.CreateElement("Identitys");
                _tableXML.AppendChild(_identityXML);
                Info.Tables[5].Select(string.Format("object_id = {0}", _table["object_id"]))
                    .OfType<DataRow>().ToList().ForEach(c =>
                    {
                        XmlElement _identityXML_ = Document.CreateElement("Identity");
                        _identityXML_.SetAttribute("column_id", c["column_id"]?.ToString() ?? "");
                        _identityXML_.SetAttribute("name", c["name"]?.ToString() ?? "");
                        _identityXML_.SetAttribute("seed_value", c["seed_value"]?.ToString() ?? "");
                        _identityXML_.SetAttribute("increment_value", c["increment_value"]?.ToString() ?? "");

                        _identityXML.AppendChild(_identityXML_);
                    }
                    );

                XmlElement _checkXML = Document.CreateElement("Checks");
                _tableXML.AppendChild(_checkXML);
                Info.Tables[6].Select(string.Format("object_id = {0}", _table["object_id"]))
                    .OfType<DataRow>().ToList().ForEach(c =>
                    {
                        XmlElement _checkXML_ = Document.CreateElement("Check");
                        _checkXML_.SetAttribute("column_id", c["column_id"]?.ToString() ?? "");
                        _checkXML_.SetAttribute("name", c["name"]?.ToString() ?? "");
                        _checkXML_.SetAttribute("definition", c["definition"]?.ToString() ?? "");

                        _checkXML.AppendChild(_checkXML_);
                    }
                    );
            }
            );
        }
        /// <summary>
        /// Reads the task file written by TaskList.GenerateTaskList and embeds only its Objects
        /// entries. Entries of other kinds are not used here.
        /// </summary>
        public void AddObjectsInfo(string TaskFileName)
        {
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(File.ReadAllText(TaskFileName));

            // Entries in the task file are relative to this ScriptPath, so it is combined back in
            // to find each script on disk.
            string _Path = doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;

            XmlElement _objects = Document.CreateElement("Objects");
            // The Objects element is added even when the task file lists no Objects entries.
            RootElement.AppendChild(_objects);

            doc.SelectNodes("DataItems/Items/Objects")?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string FileName = Path.Combine(_Path, x.InnerText);

                XmlElement _objectXML = Document.CreateElement("Object");
                _objectXML.SetAttribute("path", x.InnerText);
                // The script is read with the system's default code page rather than UTF-8. Its
                // text becomes the element's content and is escaped by the XML writer on save,
                // while the relative path goes into the path attribute.
                _objectXML.InnerText = File.ReadAllText(FileName, Encoding.Default);

                _objects.AppendChild(_objectXML);
            }
            );
        }
        public override string ToString()
        {
            // Returns the whole document as text by saving it to a randomly named file in the temp
            // folder, reading that file back as UTF-8 and then deleting it.
            string TempFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string res = string.Empty;
            Document.Save(TempFileName);
            res = File.ReadAllText(TempFileName, Encoding.UTF8);
            File.Delete(TempFileName);
            return res;
        }
    }
}
