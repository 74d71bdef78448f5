/*
 * Turns a script configuration file into a flat task list, and then into an output folder of
 * copied scripts. GenerateTaskList reads the schema/Item entries from the configuration in
 * ScriptsPath. GetDataItem expands each entry's Folder and File children into absolute .sql paths
 * tagged with that entry's kind. ItemsDataToXML writes them, relative to ScriptsPath, into a
 * DataItems document that is saved in the temp folder. MakeOutTaskListWithData later reads that
 * saved document back, copies the Common, Init, PreUpdate and PostUpdate scripts under a Scripts
 * folder and records them in Data\scripts.xml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Xml;
using System.IO;

namespace Updater.Database.Data
{
    /// <summary>
    /// Формирование списка файлов с указанием вида обработки
    /// </summary>
    public class TaskList
    {
        /// <summary>
        /// Классификация путей к SQl-скриптам
        /// </summary>
        public enum ItemKind
        {
            /// <summary>
            /// приводимые к виду без версионных номеров (применяются первыми)
            /// </summary>
            Common,
            /// <summary>
            /// обработка действий до обновления, связанных с обновлением результатов работы основных скриптов или подготовка таблиц
            /// </summary>
            PreUpdate,
            /// <summary>
            /// файлы обработки объектов таблиц
            /// </summary>
            Tables,
            /// <summary>
            /// компилируемые SQL-объекты
            /// </summary>
            Objects,
            /// <summary>
            /// обработка действий после наполнения таблиц или структуры БД данными
            /// </summary>
            Init,
            /// <summary>
            /// обработка действий, зависимых от обновлений
            /// </summary>
            PostUpdate,
            /// <summary>
            /// обработка действий, зависимых от обновлений данных без конкретного кода
            /// </summary>
            PreInit
        }
        /// <summary>
        /// Формирование XML-файла последовательности операций
        /// </summary>
        public static string GenerateTaskList(ConfigureParams DataParams)
        {
            List<ItemData> ListData;
            // The task file takes the configuration's own file name but lives in the temp folder,
            // so each run replaces the previous task file of the same name.
            string TaskFileName = Path.Combine(Path.GetTempPath(), DataParams.ConfigFileName);
            // An empty ScriptsPath means there is nothing to scan, so the caller gets null instead
            // of a file path.
            if(DataParams.ScriptsPath == "") return null;

            XmlDocument Doc = new XmlDocument();
            ListData = new List<ItemData>();

            // The configuration is read from ScriptsPath itself. Its schema/Item children are
            // processed in document order, so the task list keeps that order.
            Doc.LoadXml(File.ReadAllText(Path.Combine(DataParams.ScriptsPath, DataParams.ConfigFileName)));
            Doc.SelectNodes("schema/Item").OfType<XmlNode>().ToList().ForEach(x =>
            {
                ListData.AddRange(GetDataItem(DataParams, x));
            });
            //сохранить файл для обработки
            if (File.Exists(TaskFileName)) File.Delete(TaskFileName);
            // Any file left at TaskFileName was deleted just above, so the saved document holds
            // only this run's items.
            ItemsDataToXML(ListData, DataParams).Save(TaskFileName);

            return TaskFileName;
        }
        /// <summary>
        /// Обработка списков файлов
        /// </summary>
        public static List<ItemData> GetDataItem(ConfigureParams DataParams, XmlNode Item)
        {
            // Objects is the kind used when the item has no kind attribute or a value the switch
            // does not list. PreInit has no case, so "PreInit" also falls back to Objects.
            // Matching is exact after trimming, so "tables" stays Objects.
            ItemKind _Kind = ItemKind.Objects;
            //список файлов результата
            List<ItemData> Result = new List<ItemData>();
            //список игнорируемых файлов
            List<string> IgnoreFiles = new List<string>();
            List<string> FindFiles = new List<string>();
            List<string> Files = new List<string>();

            //Классификатор
            if (Item.Attributes["kind"] != null)
                switch (Item.Attributes["kind"].Value.Trim())
                {
                    case "Common":
                        _Kind=  ItemKind.Common;
                        break;
                    case "Init":
                        _Kind = ItemKind.Init;
                        break;
                    case "Objects":
                        _Kind = ItemKind.Objects;
                        break;
                    case "Tables":
                        _Kind = ItemKind.Tables;
                        break;
                    case "PreUpdate":
                        _Kind = ItemKind.PreUpdate;
                        break;
                    case "PostUpdate":
                        _Kind = ItemKind.PostUpdate;
                        break;
                    default:
                        break;
                }
            // Each Folder or File child adds paths either to FindFiles or, when its kind attribute
            // contains "I", to IgnoreFiles. Children with other names are skipped.
            if (Item.ChildNodes.Count > 0)
                Item.ChildNodes?.OfType<XmlNode>().ToList().ForEach(x =>
                {
                    if (x.Name == "Folder")
                    {
                        // A Folder without a path attribute throws here, and Directory.GetFiles
                        // throws when the folder does not exist.
                        string Folder = Path.Combine(DataParams.ScriptsPath, x.Attributes["path"].Value.Trim());
                        // The kind attribute is read as a set of letters: "R" makes the search
                        // recursive and "I" marks the files as ignored. Without the attribute it
                        // is "R". For example, kind="I" ignores only the folder's top-level .sql
                        // files, while "RI" ignores the whole tree.
                        string kind = x.Attributes["kind"]?.Value ?? "R";
                        SearchOption _SearchOption = kind.Contains("R")?
                            SearchOption.AllDirectories: 
                            SearchOption.TopDirectoryOnly;
                        
                        if(kind.Contains("I"))
                            IgnoreFiles.AddRange(Directory.GetFiles(Folder, "*.sql", _SearchOption));
                        else
                            FindFiles.AddRange(Directory.GetFiles(Folder, "*.sql", _SearchOption));
                    }
                    if (x.Name == "File")
                    {
                        string FileName = Path.Combine(DataParams.ScriptsPath, x.Attributes["path"].Value.Trim());
                        string kind = x.Attributes["kind"]?.Value ?? "R";
                        // A listed file that does not exist is left out without an error, unlike a
                        // missing folder.
                        if (File.Exists(FileName))
                        {
                            if (kind.Contains("I"))
                                IgnoreFiles.Add(FileName);
                            else
                                FindFiles.Add(FileName);
                        }
                    }
                });

            FindFiles.ForEach(x =>
            {
                // Ignoring uses an exact, case-sensitive comparison of combined paths, so an
                // ignore entry removes only files spelled the same way. A path found twice in
                // FindFiles stays twice in the result, in the order it was found.
                if (IgnoreFiles.FindAll(_file => _file == x).Count == 0)
                    Files.Add(x);
            });

            // Every file of one Item gets the same kind, the one resolved from that Item's kind
            // attribute.
            Files.ForEach(x =>
            {
                Result.Add(new ItemData()
                {
                    Kind = _Kind,
                    FileName = x
                });
            });
            return Result;
        }

        /// <summary>
        /// Builds the DataItems document: a ScriptPath element holding the source root, then an
        /// Items element with one child per item. Each child is named after its kind, and its text
        /// is the file path relative to that root.
        /// </summary>
        public static XmlDocument ItemsDataToXML(List<ItemData> items, ConfigureParams DataParams)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement RootElement = doc.CreateElement("DataItems");
            doc.AppendChild(RootElement);

            XmlElement _path = doc.CreateElement("ScriptPath");
            _path.InnerText = DataParams.ScriptsPath;
            RootElement.AppendChild(_path);

            XmlElement _items = doc.CreateElement("Items");
            RootElement.AppendChild(_items);

            items.ForEach(x =>
            {
                // Element names come from the enum names, so the DataItems/Items/Common and
                // similar paths read by MakeOutTaskListWithData and UpdaterList.AddObjectsInfo
                // depend on those names.
                XmlElement _item = doc.CreateElement(x.Kind.ToString());
                // Every occurrence of ScriptsPath plus a backslash is removed, so with ScriptsPath
                // "C:\s" the path "C:\s\Tables\t.sql" becomes "Tables\t.sql". When ScriptsPath
                // already ends in a backslash, the text does not match and the full path is
                // written.
                _item.InnerText = x.FileName.Replace(DataParams.ScriptsPath +"\\", "");
                _items.AppendChild(_item);
            });

            return doc;
        }
        /// <summary>
        /// Формирование выходного каталога и рассортировка файлов в словарь дефиниций последовательного запуска файлов и папок
        /// </summary>
        /// <param name="_Path"></param>
        /// <param name="TaskFileName"></param>
        public static void MakeOutTaskListWithData(string _Path, string TaskFileName)
        {
            // Both directories are created up front because every copy below targets a subfolder
            // of Scripts.
            if (!Directory.Exists(_Path)) Directory.CreateDirectory(_Path);
            string ScriptOutPath = Path.Combine(_Path, "Scripts");
            if (!Directory.Exists(ScriptOutPath)) Directory.CreateDirectory(ScriptOutPath);

            XmlDocument startupdoc = new XmlDocument();

            XmlElement RootData = startupdoc.CreateElement("Scripts");
            startupdoc.AppendChild(RootData);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(TaskFileName));

            // The source root is the ScriptPath element written by ItemsDataToXML, and a task file
            // without it throws here.
            string _SourcePath = doc.SelectNodes("DataItems/ScriptPath")[0].InnerText;

            // Only Common, Init, PreUpdate and PostUpdate entries are copied and listed, in that
            // order in scripts.xml. Tables and Objects entries in the task file are not handled by
            // this method.
            XmlElement _CommonXML = startupdoc.CreateElement("Common");
            RootData.AppendChild(_CommonXML);
            Logger.Instanse.WriteLine(string.Format("Копирование данных для каталога Common : {0} объектов",
                doc.SelectNodes("DataItems/Items/Common")?.OfType<XmlNode>()?.ToList().Count));
            doc.SelectNodes("DataItems/Items/Common")?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string FileName = Path.Combine(_SourcePath, x.InnerText);
                // ScriptPath is cut off a full path; a path that ItemsDataToXML already made
                // relative, such as "Tables\t.sql" for ScriptPath "C:\s", is kept as it is.
                string FilePath = x.InnerText.Substring(x.InnerText.StartsWith(_SourcePath, StringComparison.Ordinal) ? _SourcePath.Length : 0);
                string _path = Path.Combine(ScriptOutPath, FilePath);
                string _OutPathfile = Path.GetDirectoryName(_path);
                if (!Directory.Exists(_OutPathfile))
                    Directory.CreateDirectory(_OutPathfile);
                // A file already present at the destination is kept as it is, so scripts copied by
                // an earlier run are not replaced even though the overwrite flag is set.
                if (!File.Exists(_path))
                    File.Copy(FileName, _path, true);

                // scripts.xml stores the same relative path used under Scripts, so each File entry
                // names its copy relative to the Scripts folder.
                XmlElement _item = startupdoc.CreateElement("File");
                _item.InnerText = FilePath;

                _CommonXML.AppendChild(_item);
            });

            XmlElement _InitXML = startupdoc.CreateElement("Init");
            RootData.AppendChild(_InitXML);
            Logger.Instanse.WriteLine(string.Format("Копирование данных для каталога Init : {0} объектов",
                doc.SelectNodes("DataItems/Items/Init")?.OfType<XmlNode>()?.ToList().Count));
            doc.SelectNodes("DataItems/Items/Init")?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string FileName = Path.Combine(_SourcePath, x.InnerText);
                string FilePath = x.InnerText.Substring(x.InnerText.StartsWith(_SourcePath, StringComparison.Ordinal) ? _SourcePath.Length : 0);
                string _path = Path.Combine(ScriptOutPath, FilePath);
                string _OutPathfile = Path.GetDirectoryName(_path);
                if (!Directory.Exists(_OutPathfile))
                    Directory.CreateDirectory(_OutPathfile);
                if (!File.Exists(_path))
                    File.Copy(FileName, _path, true);

                XmlElement _item = startupdoc.CreateElement("File");
                _item.InnerText = FilePath;

                _InitXML.AppendChild(_item);
            });

            XmlElement _PreUpdateXML = startupdoc.CreateElement("PreUpdate");
            RootData.AppendChild(_PreUpdateXML);
            Logger.Instanse.WriteLine(string.Format("Копирование данных для каталога PreUpdate : {0} объектов",
                doc.SelectNodes("DataItems/Items/PreUpdate")?.OfType<XmlNode>()?.ToList().Count));
            doc.SelectNodes("DataItems/Items/PreUpdate")?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string FileName = Path.Combine(_SourcePath, x.InnerText);
                string FilePath = x.InnerText.Substring(x.InnerText.StartsWith(_SourcePath, StringComparison.Ordinal) ? _SourcePath.Length : 0);
                string _path = Path.Combine(ScriptOutPath, FilePath);

                // The PreUpdate and PostUpdate groups log each source and destination, while the
                // Common and Init groups log only their counts.
                Logger.Instanse.WriteLine(string.Format("Источник : {0} \n Результат : {1}", FileName, _path));

                string _OutPathfile = Path.GetDirectoryName(_path);
                if (!Directory.Exists(_OutPathfile))
                    Directory.CreateDirectory(_OutPathfile);
                if (!File.Exists(_path))
                    File.Copy(FileName, _path, true);

                XmlElement _item = startupdoc.CreateElement("File");
                _item.InnerText = FilePath;

                _PreUpdateXML.AppendChild(_item);
            });
            
            XmlElement _PostUpdateXML = startupdoc.CreateElement("PostUpdate");
            RootData.AppendChild(_PostUpdateXML);
            Logger.Instanse.WriteLine(string.Format("Копирование данных для каталога PostUpdate : {0} объектов",
                doc.SelectNodes("DataItems/Items/PostUpdate")?.OfType<XmlNode>()?.ToList().Count));
            doc.SelectNodes("DataItems/Items/PostUpdate")?.OfType<XmlNode>()?.ToList()?.ForEach(x =>
            {
                string FileName = Path.Combine(_SourcePath, x.InnerText);
                string FilePath = x.InnerText.Substring(x.InnerText.StartsWith(_SourcePath, StringComparison.Ordinal) ? _SourcePath.Length : 0);
                string _path = Path.Combine(ScriptOutPath, FilePath);

                Logger.Instanse.WriteLine(string.Format("Источник : {0} \n Результат : {1}", FileName, _path));

                string _OutPathfile = Path.GetDirectoryName(_path);
                if (!Directory.Exists(_OutPathfile))
                    Directory.CreateDirectory(_OutPathfile);
                if (!File.Exists(_path))
                    File.Copy(FileName, _path, true);

                XmlElement _item = startupdoc.CreateElement("File");
                _item.InnerText = FilePath;

                _PostUpdateXML.AppendChild(_item);
            });
            //сохранить файл для обработки
            Directory.CreateDirectory(Path.Combine(_Path, "Data"));
            // Directory.CreateDirectory does nothing when Data already exists, and Save replaces
            // an earlier scripts.xml.
            startupdoc.Save(Path.Combine(_Path, "Data", "scripts.xml"));
        }

        /// <summary>
        /// Элемент даных обработки компонентов БД
        /// </summary>
        public class ItemData
        {
            /// <summary>
            /// FileName holds the absolute path found on disk. It is made relative only when
            /// ItemsDataToXML writes it out.
            /// </summary>
            public ItemKind Kind { get; set; }
            public string FileName { get; set; }
        }
    }
}
