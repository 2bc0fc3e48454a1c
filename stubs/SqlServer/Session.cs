// SQL Server stand-in, T-SQL side. This program is a development and test replacement for SQL
// Server, not SQL Server: it runs the T-SQL that the jobs send on PostgreSQL 15. A Session is one
// client connection: it parses each batch with ScriptDom, runs the control flow (IF, BEGIN/END,
// RETURN, DECLARE/SELECT @v) itself, and sends every other statement, translated by
// Translator, to PostgreSQL over one NpgsqlConnection. Each SQL Server database is a PostgreSQL
// schema of the same name in lower case; #temp tables are PostgreSQL temp tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public sealed class Session : IDisposable
    {
        sealed class Variable
        {
            public string Type;     // PostgreSQL type
            public object Value;
        }

        readonly NpgsqlConnection conn;
        NpgsqlTransaction tx;
        readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        bool fmtOnly;

        public Session(string pgConnectionString, string database)
        {
            conn = new NpgsqlConnection(pgConnectionString);
            conn.Open();
            PgSetup.Ensure(conn);
            Run("SET TimeZone = " + Translator.Lit(TimeZoneInfo.Local.Id));
            string s = Translator.Q(database);
            Run("CREATE SCHEMA IF NOT EXISTS " + s);
            Run("SET search_path TO " + s + ", tsql");
            Database = database;
        }

        public string Database { get; }
        public bool InTransaction => tx != null;
        string Schema => Database.ToLowerInvariant();

        // ---- transactions ------------------------------------------------------------------------

        public void BeginTransaction()
        {
            tx = conn.BeginTransaction();
        }

        public void Commit()
        {
            try { tx.Commit(); }
            finally { tx.Dispose(); tx = null; }
        }

        public void Rollback()
        {
            if (tx == null) return;
            try { tx.Rollback(); } finally { tx.Dispose(); tx = null; }
        }

        public void Reset()
        {
            Rollback();
            Run("DISCARD TEMP");
            fmtOnly = false;
        }

        public void Dispose()
        {
            conn.Dispose();
        }

        // ---- batches -----------------------------------------------------------------------------

        IResultSink sink;

        public void ExecuteBatch(string sql, IResultSink sink)
        {
            this.sink = sink;
            variables.Clear();   // variables live for one batch
            var parser = new TSql160Parser(true);
            TSqlFragment script;
            IList<ParseError> errors;
            using (var reader = new StringReader(sql)) script = parser.Parse(reader, out errors);
            // Every parse error is reported with number 102 and the first error's message, whereas
            // SQL Server also uses other numbers, such as 156.
            if (errors.Count > 0) throw new TSqlException(errors[0].Message, 102);
            try
            {
                foreach (var batch in ((TSqlScript)script).Batches)
                    foreach (var statement in batch.Statements)
                        if (!Execute(statement)) return;
            }
            catch (PostgresException e) { throw Error(e); }
        }

        /// <summary>Runs one statement; false when it was RETURN (the batch ends).</summary>
        bool Execute(TSqlStatement s)
        {
            switch (s)
            {
                case BeginEndBlockStatement b:
                    foreach (var inner in b.StatementList.Statements)
                        if (!Execute(inner)) return false;
                    return true;
                case IfStatement i:
                    {
                        var branch = Condition(i.Predicate) ? i.ThenStatement : i.ElseStatement;
                        return branch == null || Execute(branch);
                    }
                case ReturnStatement _:
                    return false;
                case DeclareVariableStatement d:
                    foreach (var v in d.Declarations)
                    {
                        var variable = new Variable { Type = Translator.PgType(v.DataType) };
                        if (v.Value != null) variable.Value = Evaluate(v.Value, variable.Type);
                        variables[v.VariableName.Value] = variable;
                    }
                    return true;
                case SelectStatement sel:
                    Select(sel);
                    return true;
                case PredicateSetStatement p:   // SET FMTONLY ON/OFF (SqlBulkCopy)
                    fmtOnly = p.IsOn;
                    return true;
                case ExecuteStatement e:
                    ExecuteProcedure(e);
                    return true;
            }
            // Every @@ global is rendered through Global, which ignores the name and gives 1
            // inside a transaction and 0 outside. SQL Server gives each global its own value and
            // counts nested transactions in @@TRANCOUNT.
            var tr = new Translator(s, Schema, VariableLiteral, Global);
            switch (s)
            {
                case InsertStatement ins:
                    sink.RowCount(NonQuery(tr.Insert(ins.InsertSpecification)));
                    break;
                case UpdateStatement up:
                    sink.RowCount(NonQuery(tr.Update(up.UpdateSpecification)));
                    break;
                case DeleteStatement del:
                    sink.RowCount(NonQuery(tr.Delete(del.DeleteSpecification)));
                    break;
                case MergeStatement m:
                    sink.RowCount(NonQuery(tr.Merge(m.MergeSpecification)));
                    break;
                case CreateTableStatement ct:
                    foreach (var q in tr.CreateTable(ct)) NonQuery(q);
                    break;
                case DropTableStatement dt:
                    foreach (var q in tr.DropTable(dt)) NonQuery(q);
                    break;
            }
            // Any other statement kind, TRUNCATE TABLE for one, matches no case and sends nothing
            // to PostgreSQL, whereas SQL Server would run it.
            return true;
        }

        void Select(SelectStatement sel)
        {
            var q = sel.QueryExpression as QuerySpecification;   // not for SELECT ... UNION ALL ... INTO
            var tr = new Translator(sel, Schema, VariableLiteral, Global);
            if (fmtOnly)
            {
                // FMTONLY SELECT * FROM <table> (SqlBulkCopy): the table's real columns
                var nt = (NamedTableReference)q.FromClause.TableReferences[0];
                sink.ResultSet(TableColumns(tr.TableName(nt.SchemaObject), null), new List<object[]>());
                return;
            }
            if (q != null && q.SelectElements.Any(e => e is SelectSetVariable))
            {
                var assigned = q.SelectElements.Cast<SelectSetVariable>().Select(e => variables[e.Variable.Name]).ToList();
                object[] last = null;
                Read(tr.SelectAssign(sel, n => variables[n].Type), (cols, r) =>
                {
                    while (r.Read()) { last = new object[r.FieldCount]; r.GetValues(last); }
                });
                if (last != null)
                    for (int i = 0; i < assigned.Count; i++) assigned[i].Value = last[i] is DBNull ? null : last[i];
                return;
            }
            if (sel.Into != null)
            {
                sink.RowCount(NonQuery(tr.SelectInto(sel)));
                return;
            }
            Read(tr.Render(sel), (cols, r) =>
            {
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = ToClient(r, i, cols[i]);
                    rows.Add(row);
                }
                sink.ResultSet(cols, rows);
            });
        }

        bool Condition(BooleanExpression predicate)
        {
            var t = new Translator(predicate, Schema, VariableLiteral, Global);
            return Scalar("SELECT (" + t.Render(predicate) + ")") is bool b && b;
        }

        object Evaluate(ScalarExpression e, string type)
        {
            var t = new Translator(e, Schema, VariableLiteral, Global);
            return Scalar("SELECT CAST((" + t.Render(e) + ") AS " + type + ")");
        }

        /// <summary>A variable (all the jobs' variables are datetime) as a typed literal.</summary>
        string VariableLiteral(string name)
        {
            var v = variables[name];
            // The value is cast to DateTime, so using a variable of any other type that holds a
            // value throws InvalidCastException, while SQL Server accepts variables of every type.
            string value = v.Value == null ? "NULL" : "'" + ((DateTime)v.Value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture) + "'";
            return "CAST(" + value + " AS " + v.Type + ")";
        }

        /// <summary>@@TRANCOUNT, which SqlBulkCopy asks for.</summary>
        string Global(string name) => InTransaction ? "1" : "0";

        // ---- procedures ----------------------------------------------------------------------------

        void ExecuteProcedure(ExecuteStatement e)
        {
            var entity = (ExecutableProcedureReference)e.ExecuteSpecification.ExecutableEntity;
            var proc = entity.ProcedureReference.ProcedureReference.Name;
            // Only sp_tablecollations_100 is answered, and every other procedure name gives error
            // 2812, where SQL Server would run any procedure that exists.
            if (!proc.BaseIdentifier.Value.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
                throw new TSqlException("Could not find stored procedure '" + proc.BaseIdentifier.Value + "'.", 2812);
            // SqlBulkCopy reads column 3 (collation_name) of row i for column i of the table.
            var cols = TableColumns(Relation(((StringLiteral)entity.Parameters[0].ParameterValue).Value), null);
            var shape = new List<ColumnInfo>
            {
                new ColumnInfo { Name = "colid", Kind = SqlKind.Int },
                new ColumnInfo { Name = "name", Kind = SqlKind.NVarChar, MaxLength = 128 },
                new ColumnInfo { Name = "tds_collation", Kind = SqlKind.VarBinary, MaxLength = 5 },
                new ColumnInfo { Name = "collation_name", Kind = SqlKind.NVarChar, MaxLength = 128 },
            };
            // tds_collation is always NULL, and every nvarchar column reports
            // SQL_Latin1_General_CP1_CI_AS whatever the table holds, whereas SQL Server returns
            // each column's actual collation in both columns.
            var rows = cols.Select((c, i) => new object[]
            {
                i + 1, c.Name, null,
                c.Kind == SqlKind.NVarChar ? "SQL_Latin1_General_CP1_CI_AS" : null
            }).ToList();
            sink.ResultSet(shape, rows);
        }

        // ---- PostgreSQL access ------------------------------------------------------------------------

        NpgsqlCommand Command(string sql) => new NpgsqlCommand(sql, conn, tx) { CommandTimeout = 0 };

        void Run(string sql)
        {
            using (var c = Command(sql)) c.ExecuteNonQuery();
        }

        /// <summary>Runs one statement; the rows it touched (also for CREATE TABLE AS, whose tag is SELECT n).</summary>
        long NonQuery(string sql)
        {
            try
            {
                using (var b = new NpgsqlBatch(conn, tx) { Timeout = 0 })
                {
                    var c = new NpgsqlBatchCommand(sql);
                    b.BatchCommands.Add(c);
                    b.ExecuteNonQuery();
                    return (long)c.Rows;
                }
            }
            catch (PostgresException e) { throw Error(e, sql); }
        }

        object Scalar(string sql)
        {
            try
            {
                using (var c = Command(sql))
                {
                    object v = c.ExecuteScalar();
                    return v is DBNull ? null : v;
                }
            }
            catch (PostgresException e) { throw Error(e, sql); }
        }

        void Read(string sql, Action<List<ColumnInfo>, NpgsqlDataReader> body)
        {
            try
            {
                using (var c = Command(sql))
                using (var r = c.ExecuteReader())
                {
                    var cols = new List<ColumnInfo>();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        var col = MapType(r.GetDataTypeName(i));
                        col.Name = r.GetName(i) == "?column?" ? "" : r.GetName(i);
                        cols.Add(col);
                    }
                    body(cols, r);
                }
            }
            catch (PostgresException e) { throw Error(e, sql); }
        }

        /// <summary>The SQL Server error for the PostgreSQL errors the jobs' SQL can run into, e.g. with unexpected data.</summary>
        static TSqlException Error(PostgresException e, string sql = null)
        {
            int number;
            string message = e.MessageText;
            switch (e.SqlState)
            {
                case "42P01":                         // Invalid object name
                    number = 208;
                    var m = Regex.Match(message, "\"([^\"]+)\" does not exist");
                    if (m.Success) message = "Invalid object name '" + m.Groups[1].Value.Split('.').Last() + "'.";
                    break;
                case "23505": number = 2627; break;   // Violation of PRIMARY KEY / UNIQUE
                case "23502": number = 515; break;    // Cannot insert the value NULL
                case "22P02": case "22007": case "22008": number = 245; break;   // Conversion failed
                case "22003": number = 8115; break;   // Arithmetic overflow
                case "22001": number = 8152; break;   // String or binary data would be truncated
                case "21000": number = 8672; break;   // MERGE matched a target row more than once
                // States not listed keep the PostgreSQL message text under number 50000, the
                // number SQL Server itself uses for RAISERROR with a message string.
                default: number = 50000; break;
            }
            // When the failing statement is known, its PostgreSQL text, cut to 300 characters, is
            // appended to the message, which a SQL Server message never carries.
            string where = sql == null ? "" : " [PostgreSQL: " + (sql.Length > 300 ? sql.Substring(0, 300) + "..." : sql) + "]";
            return new TSqlException(message + where, number);
        }

        // ---- types ---------------------------------------------------------------------------------------

        static readonly Regex Facets = new Regex(@"\((\d+)(?:,\s*(\d+))?\)");

        /// <summary>SqlKind for a PostgreSQL type name as format_type/Npgsql write it, e.g. "numeric(18, 2)".</summary>
        static ColumnInfo MapType(string pgType)
        {
            var m = Facets.Match(pgType);
            int p0 = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
            int p1 = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            string baseName = Facets.Replace(pgType, "");
            var c = new ColumnInfo();
            switch (baseName)
            {
                case "integer": c.Kind = SqlKind.Int; break;
                case "bigint": c.Kind = SqlKind.BigInt; break;
                case "boolean": c.Kind = SqlKind.Bit; break;
                case "numeric":
                    c.Kind = SqlKind.Decimal;
                    if (p0 > 0) { c.Precision = (byte)Math.Min(p0, 38); c.Scale = (byte)Math.Min(p1, c.Precision); }
                    break;
                case "timestamp without time zone": c.Kind = SqlKind.DateTime; break;
                case "uuid": c.Kind = SqlKind.UniqueIdentifier; break;
                case "character varying":
                    c.Kind = SqlKind.NVarChar; c.MaxLength = p0 > 0 && p0 <= 4000 ? p0 : -1; break;
                // Any PostgreSQL type not named above, such as real, smallint or date, is reported
                // to the client as nvarchar(max) rather than as its SQL Server counterpart.
                default: c.Kind = SqlKind.NVarChar; c.MaxLength = -1; break;
            }
            return c;
        }

        static object ToClient(NpgsqlDataReader r, int i, ColumnInfo col)
        {
            if (r.IsDBNull(i)) return null;
            switch (col.Kind)
            {
                case SqlKind.Decimal:
                    decimal d;
                    try { d = r.GetDecimal(i); }
                    catch (OverflowException) { d = (decimal)r.GetDouble(i); }
                    // A numeric column without precision maps to precision 38 and scale 10, and
                    // its values are rounded here to 10 decimal places. A value beyond decimal's
                    // range goes through double and loses digits.
                    return col.Precision == 38 && col.Scale == 10 ? Math.Round(d, 10) : d;
                case SqlKind.NVarChar:
                    object s = r.GetValue(i);
                    return s as string ?? Convert.ToString(s, CultureInfo.InvariantCulture);
                default: return r.GetValue(i);
            }
        }

        // ---- tables: metadata and bulk copy ---------------------------------------------------------------

        /// <summary>The PostgreSQL relation for a table name of the current database as SqlBulkCopy writes it,
        /// e.g. "ICSPOLists" or ".[ICSPOLists]": "ysmiddle"."icspolists".</summary>
        string Relation(string tableName) =>
            Translator.Q(Database) + "." + Translator.Q(tableName.Substring(tableName.LastIndexOf('.') + 1).Trim().Trim('[', ']'));

        /// <summary>
        /// A table's columns: names as written in CREATE TABLE (kept as column comments; SqlBulkCopy
        /// matches mapped names case-sensitively), types, nullability, identity. pgNames gets the
        /// PostgreSQL column names when given.
        /// </summary>
        List<ColumnInfo> TableColumns(string relation, List<string> pgNames)
        {
            const string sql = @"SELECT a.attname, col_description(a.attrelid, a.attnum), format_type(a.atttypid, a.atttypmod),
                       NOT a.attnotnull, a.attidentity <> ''
                  FROM pg_attribute a
                 WHERE a.attrelid = to_regclass($1) AND a.attnum > 0 AND NOT a.attisdropped
                 ORDER BY a.attnum";
            var result = new List<ColumnInfo>();
            using (var c = Command(sql))
            {
                c.Parameters.Add(new NpgsqlParameter { Value = relation });
                using (var r = c.ExecuteReader())
                    while (r.Read())
                    {
                        string pgName = r.GetString(0);
                        string written = r.IsDBNull(1) ? null : r.GetString(1);
                        var col = MapType(r.GetString(2));
                        col.Name = written != null && written.ToLowerInvariant() == pgName ? written : pgName;
                        col.Nullable = r.GetBoolean(3);
                        col.Identity = r.GetBoolean(4);
                        result.Add(col);
                        pgNames?.Add(pgName);
                    }
            }
            return result;
        }

        public long BulkInsert(string tableName, IList<string> columns, IList<object[]> rows)
        {
            string relation = Relation(tableName);
            var pgNames = new List<string>();
            var cols = TableColumns(relation, pgNames);
            var names = columns.Select(name =>
                Translator.Q(pgNames[cols.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))])).ToList();
            if (rows.Count == 0) return 0;
            int perCommand = Math.Max(1, 30000 / names.Count);
            long total = 0;
            for (int start = 0; start < rows.Count; start += perCommand)
            {
                var chunk = rows.Skip(start).Take(perCommand).ToList();
                var sb = new StringBuilder("INSERT INTO " + relation + " (" + string.Join(", ", names) + ") VALUES ");
                using (var c = new NpgsqlCommand("", conn, tx) { CommandTimeout = 0 })
                {
                    for (int r = 0; r < chunk.Count; r++)
                    {
                        sb.Append(r == 0 ? "(" : ", (");
                        for (int k = 0; k < names.Count; k++)
                        {
                            c.Parameters.Add(Parameter(chunk[r][k]));
                            sb.Append(k == 0 ? "$" : ", $").Append(c.Parameters.Count);
                        }
                        sb.Append(")");
                    }
                    c.CommandText = sb.ToString();
                    try { total += c.ExecuteNonQuery(); }
                    catch (PostgresException e) { throw Error(e); }
                }
            }
            return total;
        }

        /// <summary>A bulk value (string, int, long, bool, decimal, DateTime, Guid or NULL) as a parameter;
        /// PostgreSQL converts it to the column's type on insert.</summary>
        static NpgsqlParameter Parameter(object v)
        {
            switch (v)
            {
                case null: return new NpgsqlParameter { Value = DBNull.Value };
                case DateTime d: return new NpgsqlParameter { Value = DateTime.SpecifyKind(d, DateTimeKind.Unspecified), NpgsqlDbType = NpgsqlDbType.Timestamp };
                default: return new NpgsqlParameter { Value = v };
            }
        }
    }

    /// <summary>Runs a T-SQL script file (batches separated by GO lines) into one database.</summary>
    public static class SqlLoader
    {
        public static int Run(string pgConnectionString, string database, string file)
        {
            var batches = Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            int failed = 0;
            using (var session = new Session(pgConnectionString, database))
            {
                var sink = new NullSink();
                for (int i = 0; i < batches.Length; i++)
                {
                    if (batches[i].Trim().Length == 0) continue;
                    try { session.ExecuteBatch(batches[i], sink); }
                    catch (TSqlException e)
                    {
                        failed++;
                        Console.Error.WriteLine(file + ": batch " + (i + 1) + ": Msg " + e.Number + ": " + e.Message);
                    }
                }
            }
            return failed == 0 ? 0 : 1;
        }

        sealed class NullSink : IResultSink
        {
            public void ResultSet(IList<ColumnInfo> columns, IEnumerable<object[]> rows) { }
            public void RowCount(long count) { }
        }
    }
}
