// Part of the SQL Server stand-in (see Program.cs): keeps, for each database, its tables with
// their columns, named constraints and indexes, runs the DDL that the project and its scripts
// send, and answers the catalog queries of ProcessDatabase.LoadTablesInfo from that state.
// CREATE VIEW, PROCEDURE, FUNCTION and TRIGGER and every other statement are accepted and change
// nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Updater.Database.Stubs.SqlServer
{
    public class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class Engine
    {
        public class Database
        {
            public string Name;
            public int NextId = 1000;
            public List<Table> Tables = new List<Table>();
        }

        public class Table
        {
            public int Id, NextColumnId = 1;
            public string Schema, Name;
            public List<Column> Columns = new List<Column>();
            public List<Constraint> Constraints = new List<Constraint>();
            public List<Index> Indexes = new List<Index>();
        }

        public class Column
        {
            public int Id, MaxLength, Precision, Scale, Seed = 1, Increment = 1;
            public string Name, Type;
            public bool? Nullable;
            public bool Identity;
        }

        /// <summary>
        /// Kind is the sysconstraints type: 1 PRIMARY KEY, 2 UNIQUE, 3 FOREIGN KEY, 4 CHECK, 5 DEFAULT.
        /// </summary>
        public class Constraint
        {
            public int Id, Kind;
            public string Name, Text;
            public bool OnColumn;
            public List<string> Columns = new List<string>(), RefColumns = new List<string>();
            public Table RefTable;
        }

        public class Index
        {
            public string Name;
            public bool Unique, Clustered;
            public List<string> Columns;
        }

        static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        static readonly string[] StatementWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF", "ELSE",
            "SET", "PRINT", "EXEC", "EXECUTE", "DECLARE", "BEGIN", "END", "USE", "GRANT", "WHILE", "RETURN", "TRUNCATE", "COMMIT", "ROLLBACK" };
        // name: max_length, precision and scale as sys.columns gives them; a type with precision 0
        // takes a length, counted in max_length units.
        static readonly Dictionary<string, int[]> Types = ("bigint 8 19 0,int 4 10 0,smallint 2 5 0,tinyint 1 3 0,bit 1 1 0,decimal 9 18 0,"
            + "numeric 9 18 0,money 8 19 4,smallmoney 4 10 4,float 8 53 0,real 4 24 0,date 3 10 0,time 5 16 7,datetime 8 23 3,"
            + "datetime2 8 27 7,smalldatetime 4 16 0,datetimeoffset 10 34 7,char 1 0 0,varchar 1 0 0,nchar 2 0 0,nvarchar 2 0 0,"
            + "binary 1 0 0,varbinary 1 0 0,text 16 0 0,ntext 16 0 0,image 16 0 0,uniqueidentifier 16 0 0,xml -1 0 0")
            .Split(',').Select(x => x.Split(' ')).ToDictionary(x => x[0], x => x.Skip(1).Select(int.Parse).ToArray());

        /// <summary>
        /// Only master exists at start, while SQL Server also has tempdb, model and msdb, so a
        /// sysDatabases existence test for one of those finds it missing here.
        /// </summary>
        readonly List<Database> Databases = new List<Database> { new Database { Name = "master" } };

        public Database Find(string name)
        {
            lock (Databases) return Databases.Find(x => Names.Equals(x.Name, name));
        }

        /// <summary>
        /// Runs one batch: a statement that can't be parsed fails the whole batch; any other error
        /// ends only its statement. Returns false when the connection's database has been dropped,
        /// which closes the connection as SQL Server's ROLLBACK IMMEDIATE does.
        /// </summary>
        public bool Execute(Database database, string sql, TdsWriter reply)
        {
            // One lock covers every database, so batches from all connections run one at a time
            // here, whereas SQL Server runs them side by side.
            lock (Databases)
            {
                if (!Databases.Contains(database)) return false;
                List<Func<Result>> statements;
                try { statements = new Parser(this, database, sql).Batch(); }
                catch (SqlError e)
                {
                    reply.Error(e.Number, 15, e.Message);
                    reply.Done(0x02, 0, 0);
                    return true;
                }
                foreach (var statement in statements)
                    try { statement()?.Send(reply); }
                    catch (Exception e)
                    {
                        reply.Error((e as SqlError)?.Number ?? 50000, 16, e.Message);
                        reply.Done(0x03, 0, 0);
                    }
                reply.Done(0, 0, 0);
                return true;
            }
        }

        class Result
        {
            public string[] Columns;
            public List<object[]> Rows = new List<object[]>();

            public void Send(TdsWriter reply)
            {
                // bit columns are is_…; names ending in "name" and a few others hold text; the rest
                // are int.
                reply.Rows(Columns, Columns.Select(x => x.StartsWith("is_") ? 'b'
                    : x.EndsWith("name", StringComparison.OrdinalIgnoreCase) || new[] { "schema", "defaultvalue", "items", "indextype", "definition" }.Contains(x, Names) ? 's' : 'i').ToArray(), Rows);
            }
        }

        class Token
        {
            public char Kind; // w word, q [quoted] name, s string, n number, p punctuation
            public string Value;
            public int Start, End;
        }

        class Parser
        {
            readonly Engine engine;
            readonly Database db;
            readonly string sql;
            readonly List<Token> tokens = new List<Token>();
            int p;

            public Parser(Engine engine, Database db, string sql)
            {
                this.engine = engine;
                this.db = db;
                this.sql = sql;
                for (int i = 0; i < sql.Length;)
                {
                    char c = sql[i];
                    int start = i;
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    if (c == '-' && At(i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                    if (c == '/' && At(i + 1) == '*') { i = sql.IndexOf("*/", i + 2) is int e && e >= 0 ? e + 2 : sql.Length; continue; }
                    var token = new Token { Start = start };
                    // Only [..] and '..' quoting are read here, so a double-quoted identifier,
                    // which SQL Server accepts with QUOTED_IDENTIFIER on, is split into
                    // punctuation and word tokens instead.
                    if (c == '[' || c == '\'' || (c == 'N' || c == 'n') && At(i + 1) == '\'')
                    {
                        if (c != '\'' && c != '[') i++;
                        char close = c == '[' ? ']' : '\'';
                        var text = new System.Text.StringBuilder();
                        for (i++; i < sql.Length; i++)
                        {
                            if (sql[i] != close) text.Append(sql[i]);
                            else if (At(i + 1) == close) text.Append(sql[i++]);
                            else { i++; break; }
                        }
                        token.Kind = c == '[' ? 'q' : 's';
                        token.Value = text.ToString();
                    }
                    else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                    {
                        while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$.".IndexOf(sql[i]) >= 0 && (sql[i] != '.' || char.IsDigit(c)))) i++;
                        token.Kind = char.IsDigit(c) ? 'n' : 'w';
                        token.Value = sql.Substring(start, i - start);
                    }
                    else { i++; token.Kind = 'p'; token.Value = c.ToString(); }
                    token.End = i;
                    tokens.Add(token);
                }
            }

            char At(int i) => i < sql.Length ? sql[i] : '\0';

            Token Current => p < tokens.Count ? tokens[p] : null;

            bool Is(string word, int ahead = 0) => p + ahead < tokens.Count && tokens[p + ahead].Kind != 'q' && tokens[p + ahead].Kind != 's'
                && Names.Equals(tokens[p + ahead].Value, word);

            bool Accept(string word)
            {
                if (!Is(word)) return false;
                p++;
                return true;
            }

            void Expect(string word)
            {
                if (!Accept(word)) throw Syntax();
            }

            SqlError Syntax()
            {
                Token near = Current ?? tokens.LastOrDefault();
                return new SqlError(102, $"Incorrect syntax near '{(near == null ? "" : sql.Substring(near.Start, near.End - near.Start))}'.");
            }

            /// <summary>
            /// How the current token changes the nesting of parentheses and CASE … END.
            /// </summary>
            int Depth() => Is("(") || Is("CASE") ? 1 : Is(")") || Is("END") ? -1 : 0;

            bool AtStatement => Current == null || Current.Kind == 'w' && StatementWords.Contains(Current.Value, Names) || Is(";");

            string Name()
            {
                if (Current == null || Current.Kind != 'w' && Current.Kind != 'q') throw Syntax();
                return tokens[p++].Value;
            }

            /// <summary>
            /// [schema.]name: returns the schema (dbo when none is given) and the name.
            /// </summary>
            string[] ObjectName()
            {
                var parts = new List<string> { Name() };
                while (Accept(".")) parts.Add(Name());
                return new[] { parts.Count > 1 ? parts[parts.Count - 2] : "dbo", parts.Last() };
            }

            int Number()
            {
                bool negative = Accept("-");
                if (Current?.Kind != 'n') throw Syntax();
                return (negative ? -1 : 1) * int.Parse(tokens[p++].Value);
            }

            List<string> NameList()
            {
                var names = new List<string>();
                Expect("(");
                do
                {
                    names.Add(Name());
                    if (!Accept("ASC")) Accept("DESC");
                } while (Accept(","));
                Expect(")");
                return names;
            }

            /// <summary>
            /// Skips to the parenthesis that closes the one at the current token and returns the
            /// text between them, both included.
            /// </summary>
            string Group()
            {
                int start = p;
                Expect("(");
                for (int depth = 1; depth > 0; p++)
                {
                    if (Current == null) throw Syntax();
                    depth += Is("(") ? 1 : Is(")") ? -1 : 0;
                }
                return Text(start, p);
            }

            string Text(int from, int to) => sql.Substring(tokens[from].Start, tokens[to - 1].End - tokens[from].Start);

            /// <summary>
            /// A default's expression: up to the next keyword of the column or a comma or closing
            /// parenthesis at its level; kept in parentheses as SQL Server keeps it.
            /// </summary>
            string Expression()
            {
                int start = p;
                do
                    if (Is("(")) Group(); else p++;
                while (Current != null && !Is(",") && !Is(")") && !AtStatement && !new[] { "NOT", "NULL", "CONSTRAINT", "PRIMARY", "UNIQUE",
                    "CHECK", "REFERENCES", "FOREIGN", "IDENTITY", "FOR", "DEFAULT" }.Any(x => Is(x)));
                int end = p;
                p = start;
                bool wrapped = Is("(") && Group() != null && p == end;
                p = end;
                return wrapped ? Text(start, end) : "(" + Text(start, end) + ")";
            }

            public List<Func<Result>> Batch()
            {
                var statements = new List<Func<Result>>();
                while (Current != null)
                    if (!Accept(";")) statements.Add(Statement());
                return statements;
            }

            Func<Result> Statement()
            {
                if (Current == null || Current.Kind != 'w' || !StatementWords.Contains(Current.Value, Names)) throw Syntax();
                Func<Result> result;
                if (Is("CREATE") && (Is("TABLE", 1) || Is("DATABASE", 1) || Is("INDEX", 1) || Is("UNIQUE", 1) || Is("CLUSTERED", 1) || Is("NONCLUSTERED", 1)))
                {
                    p++;
                    result = Accept("TABLE") ? CreateTable() : Accept("DATABASE") ? CreateDatabase() : CreateIndex();
                }
                else if ((Is("CREATE") || Is("ALTER")) && new[] { "VIEW", "PROCEDURE", "PROC", "FUNCTION", "TRIGGER", "OR" }.Any(x => Is(x, 1)))
                {
                    p = tokens.Count;
                    return () => null;
                }
                else if (Is("ALTER") && Is("TABLE", 1)) { p += 2; result = AlterTable(); }
                else if (Is("DROP") && Is("DATABASE", 1)) { p += 2; result = DropDatabase(Name()); }
                else if (Is("DROP") && Is("INDEX", 1)) { p += 2; result = DropIndex(); }
                else if (Accept("IF")) result = If();
                else if (Is("SELECT")) result = Select();
                else
                {
                    // INSERT, UPDATE, DELETE, EXEC and the other listed statements are skipped up
                    // to the next statement word at depth zero and change nothing here, so no rows
                    // are ever stored, unlike SQL Server.
                    for (int depth = 0; ++p < tokens.Count && !(depth == 0 && AtStatement);) depth += Depth();
                    result = () => null;
                }
                Accept(";");
                if (!AtStatement) throw Syntax();
                return result;
            }

            Func<Result> If()
            {
                int start = p;
                for (int depth = 0; Current != null && !(depth == 0 && AtStatement && p > start); p++) depth += Depth();
                var condition = tokens.GetRange(start, p - start);
                Func<Result> then = Statement();
                // Only the existence of a database is known; any other condition counts as true.
                return () =>
                {
                    if (!condition.Any(x => Names.Equals(x.Value, "sysDatabases"))) return then();
                    bool exists = engine.Databases.Any(x => Names.Equals(x.Name, condition.First(t => t.Kind == 's').Value));
                    return exists != condition.Any(x => x.Kind == 'w' && Names.Equals(x.Value, "NOT")) ? then() : null;
                };
            }

            Func<Result> CreateDatabase()
            {
                string name = Name();
                return () =>
                {
                    if (engine.Databases.Any(x => Names.Equals(x.Name, name))) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                    engine.Databases.Add(new Database { Name = name });
                    return null;
                };
            }

            Func<Result> DropDatabase(string name) => () =>
            {
                if (engine.Databases.RemoveAll(x => Names.Equals(x.Name, name)) == 0)
                    throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
                return null;
            };

            Func<Result> CreateTable()
            {
                string[] name = ObjectName();
                var table = new Table { Schema = name[0], Name = name[1] };
                var constraints = new List<Func<Table, Constraint>>();
                Expect("(");
                do
                {
                    if (Is(")")) break;
                    if (new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK" }.Any(x => Is(x))) constraints.Add(TableConstraint());
                    else constraints.AddRange(ColumnDefinition(table, table.Columns));
                } while (Accept(","));
                Expect(")");
                return () =>
                {
                    if (FindTable(name) != null) throw Exists(name[1]);
                    table.Id = db.NextId++;
                    var added = constraints.Select(x => x(table)).ToList();
                    foreach (var constraint in added) Add(table, constraint, added);
                    foreach (Column column in table.Columns)
                        column.Nullable = column.Nullable ?? !(column.Identity || added.Any(x => x.Kind == 1 && x.Columns.Contains(column.Name, Names)));
                    db.Tables.Add(table);
                    return null;
                };
            }

            /// <summary>
            /// name type [NULL | NOT NULL] [IDENTITY [(seed, increment)]] and the column's own
            /// constraints: returned as builders that the statement runs on its table.
            /// </summary>
            List<Func<Table, Constraint>> ColumnDefinition(Table table, List<Column> columns)
            {
                var column = new Column { Name = Name(), Id = table == null ? 0 : table.NextColumnId++ };
                Type(column);
                columns.Add(column);
                var constraints = new List<Func<Table, Constraint>>();
                while (true)
                {
                    if (Accept("NOT")) { Expect("NULL"); column.Nullable = false; continue; }
                    if (Accept("NULL")) { column.Nullable = true; continue; }
                    if (Accept("IDENTITY"))
                    {
                        column.Identity = true;
                        if (Accept("(")) { column.Seed = Number(); Expect(","); column.Increment = Number(); Expect(")"); }
                        continue;
                    }
                    string name = Accept("CONSTRAINT") ? Name() : null;
                    var one = new List<string> { column.Name };
                    int kind = Key();
                    if (kind > 0) constraints.Add(t => new Constraint { Kind = kind, Name = name, Columns = one });
                    else if (Accept("DEFAULT"))
                    {
                        string text = Expression();
                        constraints.Add(t => new Constraint { Kind = 5, Name = name, Columns = one, Text = text, OnColumn = true });
                    }
                    else if (Accept("CHECK"))
                    {
                        string text = Group();
                        constraints.Add(t => new Constraint { Kind = 4, Name = name, Columns = one, Text = text, OnColumn = true });
                    }
                    else if (Is("REFERENCES") || Is("FOREIGN"))
                    {
                        if (Accept("FOREIGN")) Expect("KEY");
                        constraints.Add(References(name, one));
                    }
                    else if (name != null) throw Syntax();
                    else return constraints;
                }
            }

            void Type(Column column)
            {
                column.Type = Name().ToLowerInvariant();
                // Types outside the Types table, such as sysname or any alias or user-defined
                // type, fail here with 2715, while SQL Server accepts sysname as a built-in type.
                if (!Types.TryGetValue(column.Type, out int[] type)) throw new SqlError(2715, $"Cannot find data type {column.Type}.");
                column.MaxLength = type[0];
                column.Precision = type[1];
                column.Scale = type[2];
                if (!Accept("(")) return;
                if (Accept("MAX")) column.MaxLength = -1;
                else if (column.Type == "decimal" || column.Type == "numeric")
                {
                    column.Precision = Number();
                    column.Scale = Accept(",") ? Number() : 0;
                    column.MaxLength = column.Precision < 10 ? 5 : column.Precision < 20 ? 9 : column.Precision < 29 ? 13 : 17;
                }
                else if (type[1] == 0) column.MaxLength = type[0] * Number();
                else Number();
                Expect(")");
            }

            /// <summary>
            /// [CONSTRAINT name] PRIMARY KEY (cols), UNIQUE (cols), FOREIGN KEY (cols) REFERENCES
            /// table [(cols)], CHECK (expression) or DEFAULT expression FOR column.
            /// </summary>
            Func<Table, Constraint> TableConstraint()
            {
                string name = Accept("CONSTRAINT") ? Name() : null;
                int kind = Key();
                if (kind > 0)
                {
                    List<string> columns = NameList();
                    return t => new Constraint { Kind = kind, Name = name, Columns = columns };
                }
                if (Accept("FOREIGN"))
                {
                    Expect("KEY");
                    List<string> columns = NameList();
                    return References(name, columns);
                }
                if (Accept("CHECK"))
                {
                    int start = p;
                    string text = Group();
                    var words = tokens.GetRange(start, p - start).Where(x => x.Kind == 'w' || x.Kind == 'q').Select(x => x.Value).ToList();
                    return t => new Constraint { Kind = 4, Name = name, Text = text, Columns = t.Columns.Select(x => x.Name).Where(x => words.Contains(x, Names)).ToList() };
                }
                if (Accept("DEFAULT"))
                {
                    string text = Expression();
                    Expect("FOR");
                    string column = Name();
                    return t => new Constraint { Kind = 5, Name = name, Text = text, Columns = { column }, OnColumn = true };
                }
                throw Syntax();
            }

            /// <summary>
            /// PRIMARY KEY or UNIQUE, then CLUSTERED or NONCLUSTERED: gives the constraint's kind,
            /// 1 or 2, or 0 when neither stands here.
            /// </summary>
            int Key()
            {
                int kind = Accept("PRIMARY") ? 1 : Accept("UNIQUE") ? 2 : 0;
                if (kind == 1) Expect("KEY");
                if (kind > 0 && !Accept("CLUSTERED")) Accept("NONCLUSTERED");
                return kind;
            }

            Func<Table, Constraint> References(string name, List<string> columns)
            {
                Expect("REFERENCES");
                string[] target = ObjectName();
                List<string> refColumns = Is("(") ? NameList() : null;
                return t =>
                {
                    Table referenced = Names.Equals(target[0], t.Schema) && Names.Equals(target[1], t.Name) ? t : FindTable(target);
                    if (referenced == null)
                        throw new SqlError(1767, $"Foreign key '{name ?? "FK__" + t.Name}' references invalid table '{target[1]}'.");
                    return new Constraint { Kind = 3, Name = name, Columns = columns, RefTable = referenced,
                        RefColumns = refColumns ?? referenced.Constraints.Find(x => x.Kind == 1)?.Columns ?? new List<string>() };
                };
            }

            Func<Result> AlterTable()
            {
                string[] name = ObjectName();
                var changes = new List<Action<Table>>();
                if (Accept("ADD"))
                    do
                    {
                        if (new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "DEFAULT" }.Any(x => Is(x)))
                        {
                            var constraint = TableConstraint();
                            changes.Add(t => Add(t, constraint(t), null));
                        }
                        else
                        {
                            var added = new List<Column>();
                            var constraints = ColumnDefinition(null, added);
                            changes.Add(t =>
                            {
                                if (t.Columns.Any(x => Names.Equals(x.Name, added[0].Name)))
                                    throw new SqlError(2705, $"Column names in each table must be unique. Column name '{added[0].Name}' in table '{t.Name}' is specified more than once.");
                                added[0].Id = t.NextColumnId++;
                                // A column added by ALTER TABLE becomes NOT NULL here only when it
                                // is an identity, even when it joins a primary key, whereas SQL
                                // Server makes primary key columns NOT NULL on ADD as it does in
                                // CREATE TABLE.
                                added[0].Nullable = added[0].Nullable ?? !added[0].Identity;
                                t.Columns.Add(added[0]);
                                foreach (var constraint in constraints) Add(t, constraint(t), null);
                            });
                        }
                    } while (Accept(","));
                else if (Accept("DROP"))
                {
                    if (Accept("COLUMN"))
                        do
                        {
                            string column = Name();
                            // The dropped column's constraints and indexes stay in place here,
                            // while SQL Server refuses to drop a column that a constraint or index
                            // still uses.
                            changes.Add(t => t.Columns.Remove(FindColumn(t, column, "DROP COLUMN")));
                        } while (Accept(","));
                    else
                    {
                        Accept("CONSTRAINT");
                        string constraint = Name();
                        changes.Add(t =>
                        {
                            // A primary key or unique constraint is removed here even while a
                            // foreign key still references it, which SQL Server refuses.
                            if (t.Constraints.RemoveAll(x => Names.Equals(x.Name, constraint)) == 0)
                                throw new SqlError(3728, $"'{constraint}' is not a constraint.");
                        });
                    }
                }
                else
                {
                    Expect("ALTER");
                    Expect("COLUMN");
                    string column = Name();
                    var type = new Column();
                    Type(type);
                    bool nullable = !(Accept("NOT") && Is("NULL"));
                    Accept("NULL");
                    changes.Add(t =>
                    {
                        Column c = FindColumn(t, column, "ALTER COLUMN");
                        c.Type = type.Type;
                        c.MaxLength = type.MaxLength;
                        c.Precision = type.Precision;
                        c.Scale = type.Scale;
                        c.Nullable = nullable;
                    });
                }
                return () =>
                {
                    Table table = FindTable(name) ?? throw new SqlError(4902, $"Cannot find the object \"{name[1]}\" because it does not exist or you do not have permissions.");
                    // Changes apply one after another and nothing is undone, so when a later
                    // change in one ALTER TABLE fails the earlier ones remain, while SQL Server
                    // rolls the whole statement back.
                    changes.ForEach(x => x(table));
                    return null;
                };
            }

            Func<Result> CreateIndex()
            {
                var index = new Index { Unique = Accept("UNIQUE") };
                index.Clustered = Accept("CLUSTERED");
                Accept("NONCLUSTERED");
                Expect("INDEX");
                index.Name = Name();
                Expect("ON");
                string[] name = ObjectName();
                index.Columns = NameList();
                return () =>
                {
                    // The index's columns are not checked against the table here, so an index on a
                    // missing column is accepted, where SQL Server fails with error 1911.
                    Table table = FindTable(name) ?? throw new SqlError(1088, $"Cannot find the object \"{name[1]}\" because it does not exist or you do not have permissions.");
                    if (table.Indexes.Any(x => Names.Equals(x.Name, index.Name)))
                        throw new SqlError(1913, $"The operation failed because an index or statistics with name '{index.Name}' already exists on table '{name[1]}'.");
                    table.Indexes.Add(index);
                    return null;
                };
            }

            Func<Result> DropIndex()
            {
                string index = Name();
                Expect("ON");
                // Only the DROP INDEX name ON table form parses here, and the table.index form
                // that SQL Server also accepts ends in a syntax error, because a dot after a
                // letter starts a new token.
                string[] name = ObjectName();
                return () =>
                {
                    if ((FindTable(name)?.Indexes.RemoveAll(x => Names.Equals(x.Name, index)) ?? 0) == 0)
                        throw new SqlError(3701, $"Cannot drop the index '{name[1]}.{index}', because it does not exist or you do not have permission.");
                    return null;
                };
            }

            /// <summary>
            /// SELECT items FROM view: a catalog view that LoadTablesInfo reads gives its rows,
            /// each item named by its alias or its last name; any other SELECT gives nothing.
            /// </summary>
            Func<Result> Select()
            {
                var items = new List<List<Token>> { new List<Token>() };
                string view = null;
                int depth = 0;
                for (p++; Current != null && !(depth == 0 && AtStatement); p++)
                {
                    if (depth == 0 && view == null && Accept("FROM"))
                    {
                        view = Current?.Kind == 'w' || Current?.Kind == 'q' ? string.Join(".", ObjectName()).ToLowerInvariant() : "";
                        p--;
                        continue;
                    }
                    depth += Depth();
                    if (view != null) continue;
                    if (depth == 0 && Is(",")) items.Add(new List<Token>());
                    else items.Last().Add(Current);
                }
                return () =>
                {
                    var rows = Catalog(view);
                    if (rows == null) return null;
                    // Items are not evaluated as SQL Server would: each result column takes the
                    // item's last token as its name and the catalog row's value under that name,
                    // apart from the status & n = m test below, so any other computed item gives
                    // null.
                    var result = new Result { Columns = items.Select(x => x.Last().Value).ToArray() };
                    var flags = items.Select(x => Regex.Match(sql.Substring(x[0].Start, x.Last().End - x[0].Start), @"status\s*&\s*(\d+)\s*=\s*(\d+)")).ToArray();
                    foreach (var row in rows)
                        result.Rows.Add(result.Columns.Select((x, i) => flags[i].Success
                            ? (Convert.ToInt32(row["status"]) & int.Parse(flags[i].Groups[1].Value)) == int.Parse(flags[i].Groups[2].Value) ? 1 : 0
                            : row.TryGetValue(x, out object value) ? value : null).ToArray());
                    return result;
                };
            }

            IEnumerable<Dictionary<string, object>> Catalog(string view)
            {
                switch (view)
                {
                    case "sys.tables":
                        return db.Tables.OrderBy(t => t.Name, Names).Select(t => Row("object_id", t.Id, "name", t.Name, "schema", t.Schema));
                    case "sys.columns":
                        return db.Tables.SelectMany(t => t.Columns.Select(c => Row("object_id", t.Id, "column_id", c.Id, "name", c.Name,
                            "is_nullable", c.Nullable ?? true, "is_identity", c.Identity, "max_length", c.MaxLength, "precision", c.Precision,
                            "scale", c.Scale, "typename", c.Type, "systypename", c.Type,
                            "defaultvalue", t.Constraints.Find(x => x.Kind == 5 && Names.Equals(x.Columns[0], c.Name))?.Text)));
                    case "sys.foreign_keys":
                        return db.Tables.SelectMany(t => t.Constraints.Where(x => x.Kind == 3).SelectMany(f => f.Columns.Select((c, i) => Row(
                            "constraint_id", f.Id, "name", f.Name, "ownertable_id", t.Id, "ownercolumn_id", FindColumn(t, c)?.Id,
                            "ownercolumn_name", FindColumn(t, c)?.Name, "slaveshema_name", f.RefTable.Schema, "slavetable_name", f.RefTable.Name,
                            "slavetable_id", f.RefTable.Id, "slavecolumn_id", FindColumn(f.RefTable, f.RefColumns.ElementAtOrDefault(i))?.Id,
                            "slavecolumn_name", FindColumn(f.RefTable, f.RefColumns.ElementAtOrDefault(i))?.Name))));
                    case "dbo.sysconstraints":
                        return db.Tables.SelectMany(t => t.Constraints.Select(c => Row("object_id", t.Id, "constraint_id", c.Id, "name", c.Name,
                            "columnid", c.OnColumn ? FindColumn(t, c.Columns[0])?.Id ?? 0 : 0, "columnname", c.OnColumn ? FindColumn(t, c.Columns[0])?.Name : null,
                            "status", c.Kind + (c.OnColumn ? 16 : 32), "items", c.Columns.Count == 0 ? null : string.Concat(c.Columns.Select(x => x + ",")))));
                    case "sys.indexes":
                        // Only indexes made by CREATE INDEX without UNIQUE are listed here,
                        // whereas SQL Server's sys.indexes also has rows for unique indexes, for
                        // the indexes behind primary key and unique constraints, and for heaps.
                        return db.Tables.SelectMany(t => t.Indexes.Where(x => !x.Unique).Select(x => Row("object_id", t.Id, "name", x.Name,
                            "items", string.Concat(x.Columns.Select(c => c + ",")), "indextype", x.Clustered ? "CLUSTERED" : "NONCLUSTERED")));
                    case "sys.identity_columns":
                        return db.Tables.SelectMany(t => t.Columns.Where(c => c.Identity).Select(c => Row("object_id", t.Id, "column_id", c.Id,
                            "name", c.Name, "seed_value", c.Seed, "increment_value", c.Increment)));
                    case "sys.check_constraints":
                        return db.Tables.SelectMany(t => t.Constraints.Where(x => x.Kind == 4).Select(c => Row("object_id", t.Id, "name", c.Name,
                            "column_id", c.OnColumn ? FindColumn(t, c.Columns[0])?.Id ?? 0 : 0, "definition", c.Text)));
                }
                return null;
            }

            static Dictionary<string, object> Row(params object[] pairs)
            {
                var row = new Dictionary<string, object>(Names);
                for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
                return row;
            }

            Table FindTable(string[] name) => db.Tables.Find(x => Names.Equals(x.Schema, name[0]) && Names.Equals(x.Name, name[1]));

            static Column FindColumn(Table table, string name) => table.Columns.Find(x => Names.Equals(x.Name, name));

            static Column FindColumn(Table table, string name, string action) => FindColumn(table, name)
                ?? throw new SqlError(4924, $"ALTER TABLE {action} failed because column '{name}' does not exist in table '{table.Name}'.");

            SqlError Exists(string name) => new SqlError(2714, $"There is already an object named '{name}' in the database.");

            /// <summary>
            /// Names an unnamed constraint as SQL Server does, checks that the name is free in the
            /// database and in the statement, and adds it to its table.
            /// </summary>
            void Add(Table table, Constraint constraint, List<Constraint> statement)
            {
                constraint.Id = db.NextId++;
                constraint.Name = constraint.Name ?? $"{new[] { "", "PK", "UQ", "FK", "CK", "DF" }[constraint.Kind]}__{table.Name}__{constraint.Id:X8}";
                if (db.Tables.Any(t => Names.Equals(t.Name, constraint.Name) || t.Constraints.Any(x => Names.Equals(x.Name, constraint.Name)))
                    || statement != null && statement.Any(x => x != constraint && Names.Equals(x.Name, constraint.Name)))
                    throw Exists(constraint.Name);
                table.Constraints.Add(constraint);
            }
        }
    }
}
