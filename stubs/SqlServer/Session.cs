// SQL Server stand-in, T-SQL side. This program is a development and test replacement for SQL
// Server, not SQL Server: it runs the T-SQL that the jobs send on PostgreSQL 15. A Session is one
// client connection: it parses each batch with ScriptDom, runs the control flow (IF, BEGIN/END,
// RETURN, DECLARE/SET/SELECT @v) itself, and sends every other statement, translated by
// Translator, to PostgreSQL over one NpgsqlConnection. Each SQL Server database is a PostgreSQL
// schema of the same name in lower case; #temp tables are PostgreSQL temp tables.
using System;
using System.Collections.Generic;
using System.Data;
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
        readonly string loginDatabase;
        NpgsqlTransaction tx;
        readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        bool fmtOnly, noCount;
        long lastRowCount;

        public Session(string pgConnectionString, string database)
        {
            conn = new NpgsqlConnection(pgConnectionString);
            conn.Open();
            try
            {
                PgSetup.Ensure(conn);
                try { Run("SET TimeZone = " + Translator.Lit(TimeZoneInfo.Local.Id)); } catch (TSqlException) { }
                loginDatabase = string.IsNullOrEmpty(database) ? "master" : database;
                Use(loginDatabase);
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        public string Database { get; private set; }
        public bool InTransaction => tx != null;
        string Schema => Database.ToLowerInvariant();

        void Use(string database)
        {
            string s = Translator.Q(database);
            try { Run("CREATE SCHEMA IF NOT EXISTS " + s); }
            catch (TSqlException) when (tx == null && Scalar("SELECT to_regnamespace(" + Translator.Lit(s) + ")") != null) { }   // created meanwhile
            Run("SET search_path TO " + s + ", tsql");
            Database = database;
        }

        // ---- transactions ------------------------------------------------------------------------

        public void BeginTransaction()
        {
            if (tx == null) tx = conn.BeginTransaction();
        }

        public void Commit()
        {
            if (tx == null) return;
            try { tx.Commit(); }
            catch (PostgresException e) { throw Error(e); }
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
            variables.Clear();
            fmtOnly = noCount = false;
            if (Database != loginDatabase) Use(loginDatabase);
        }

        public void Dispose()
        {
            try { tx?.Dispose(); } catch (Exception) { }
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
            if (errors.Count > 0) throw new TSqlException(errors[0].Message, 102, 15);
            try
            {
                foreach (var batch in ((TSqlScript)script).Batches)
                    foreach (var statement in batch.Statements)
                        if (!Execute(statement)) return;
            }
            catch (PostgresException e) { throw Error(e); }
            catch (NpgsqlException e) { throw new TSqlException("SQL Server stand-in: PostgreSQL connection failed: " + e.Message, 50000, 20); }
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
                        var variable = new Variable { Type = Translator.PgType(v.DataType, false) };
                        if (v.Value != null) variable.Value = Evaluate(v.Value, variable.Type);
                        variables[v.VariableName.Value] = variable;
                    }
                    return true;
                case SetVariableStatement sv:
                    {
                        var variable = Var(sv.Variable.Name);
                        if (sv.Expression == null) throw new TSqlException("SQL Server stand-in: this SET form is not supported.");
                        if (sv.AssignmentKind != AssignmentKind.Equals)
                            throw new TSqlException("SQL Server stand-in: compound SET is not supported.");
                        variable.Value = Evaluate(sv.Expression, variable.Type);
                        return true;
                    }
                case SelectStatement sel:
                    Select(sel);
                    return true;
                case PredicateSetStatement p:
                    if ((p.Options & SetOptions.FmtOnly) != 0) fmtOnly = p.IsOn;
                    if ((p.Options & SetOptions.NoCount) != 0) noCount = p.IsOn;
                    return true;
                case UseStatement u:
                    Use(u.DatabaseName.Value);
                    return true;
                case ExecuteStatement e:
                    ExecuteProcedure(e);
                    return true;
                case SetOnOffStatement _:
                    return true;   // session options without meaning here (ANSI_NULLS, QUOTED_IDENTIFIER, ...)
            }
            if (fmtOnly) return true;   // FMTONLY: only SELECTs answer, with metadata
            var tr = new Translator(s, Schema, VariableLiteral, Global);
            switch (s)
            {
                case InsertStatement ins:
                    Count(NonQuery(tr.Insert(ins.InsertSpecification)));
                    break;
                case UpdateStatement up:
                    Count(NonQuery(tr.Update(up.UpdateSpecification)));
                    break;
                case DeleteStatement del:
                    Count(NonQuery(tr.Delete(del.DeleteSpecification)));
                    break;
                case MergeStatement m:
                    Count(NonQuery(tr.Merge(m.MergeSpecification)));
                    break;
                case CreateTableStatement ct:
                    foreach (var q in tr.CreateTable(ct)) NonQuery(q);
                    break;
                case DropTableStatement dt:
                    foreach (var q in tr.DropTable(dt)) NonQuery(q);
                    break;
                default:
                    NonQuery(tr.Plain(s));
                    break;
            }
            return true;
        }

        void Count(long n)
        {
            lastRowCount = Math.Max(n, 0);
            if (!noCount) sink.RowCount(lastRowCount);
        }

        void Select(SelectStatement sel)
        {
            var q = sel.QueryExpression as QuerySpecification;
            var tr = new Translator(sel, Schema, VariableLiteral, Global);
            if (q != null && q.SelectElements.Any(e => e is SelectSetVariable))
            {
                if (fmtOnly) return;
                var assigned = q.SelectElements.Cast<SelectSetVariable>().Select(e => Var(e.Variable.Name)).ToList();
                object[] last = null;
                Read(tr.SelectAssign(sel, n => Var(n).Type), false, (cols, r) =>
                {
                    long n = 0;
                    while (r.Read()) { last = new object[r.FieldCount]; r.GetValues(last); n++; }
                    lastRowCount = n;
                });
                if (last != null)
                    for (int i = 0; i < assigned.Count; i++) assigned[i].Value = last[i] is DBNull ? null : last[i];
                return;
            }
            if (sel.Into != null)
            {
                if (fmtOnly) return;
                Count(NonQuery(tr.SelectInto(sel)));
                return;
            }
            // FMTONLY SELECT * FROM <table> (SqlBulkCopy): the table's real columns
            if (fmtOnly && q != null && q.SelectElements.Count == 1 && q.SelectElements[0] is SelectStarExpression star &&
                star.Qualifier == null && q.FromClause?.TableReferences.Count == 1 &&
                q.FromClause.TableReferences[0] is NamedTableReference nt && q.WhereClause == null)
            {
                sink.ResultSet(TableColumns(tr.TableName(nt.SchemaObject), null), new List<object[]>());
                return;
            }
            Read(tr.Plain(sel), fmtOnly, (cols, r) =>
            {
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = ToClient(r, i, cols[i]);
                    rows.Add(row);
                }
                sink.ResultSet(cols, rows);
                lastRowCount = rows.Count;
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
            string value = t.Render(e);
            if (e is StringLiteral) value = "CAST(" + value + " AS text)";   // '' -> 0, 1900-01-01 as in SQL Server
            return Scalar("SELECT CAST((" + value + ") AS " + type + ")");
        }

        Variable Var(string name) => variables.TryGetValue(name, out var v) ? v
            : throw new TSqlException("Must declare the scalar variable \"" + name + "\".", 137, 15);

        string VariableLiteral(string name)
        {
            var v = Var(name);
            return "CAST(" + (v.Value == null ? "NULL" : ValueLiteral(v.Value)) + " AS " + v.Type + ")";
        }

        static string ValueLiteral(object value)
        {
            switch (value)
            {
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture) + "'";
                case DateOnly d: return "'" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                case bool b: return b ? "'true'" : "'false'";
                case byte[] bytes: return "'\\x" + Convert.ToHexString(bytes) + "'";
                case IFormattable f: return "'" + f.ToString(null, CultureInfo.InvariantCulture) + "'";
                default: return Translator.Lit(value.ToString());
            }
        }

        string Global(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@TRANCOUNT": return InTransaction ? "1" : "0";
                case "@@ROWCOUNT": return lastRowCount.ToString(CultureInfo.InvariantCulture);
                default: throw new TSqlException("SQL Server stand-in: " + name + " is not supported.");
            }
        }

        // ---- procedures ----------------------------------------------------------------------------

        void ExecuteProcedure(ExecuteStatement e)
        {
            var proc = (e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference?.Name
                ?? throw new TSqlException("SQL Server stand-in: only EXEC <procedure> is supported.");
            string name = proc.BaseIdentifier.Value.ToLowerInvariant();
            var args = e.ExecuteSpecification.ExecutableEntity.Parameters;
            if (name == "sp_tablecollations_100" || name == "sp_tablecollations_90")
            {
                // SqlBulkCopy reads column 3 (collation_name) of row i for column i of the table.
                string arg = (args.Count > 0 ? args[0].ParameterValue as StringLiteral : null)?.Value
                    ?? throw new TSqlException("sp_tablecollations needs the table name.");
                var cols = TableColumns(Relation(arg, proc.DatabaseIdentifier?.Value), null);
                var shape = new List<ColumnInfo>
                {
                    new ColumnInfo { Name = "colid", Kind = SqlKind.Int },
                    new ColumnInfo { Name = "name", Kind = SqlKind.NVarChar, MaxLength = 128 },
                    new ColumnInfo { Name = "tds_collation", Kind = SqlKind.VarBinary, MaxLength = 5 },
                    new ColumnInfo { Name = "collation_name", Kind = SqlKind.NVarChar, MaxLength = 128 },
                };
                var rows = cols.Select((c, i) => new object[]
                {
                    i + 1, c.Name, null,
                    c.Kind == SqlKind.NVarChar || c.Kind == SqlKind.VarChar ? "SQL_Latin1_General_CP1_CI_AS" : null
                }).ToList();
                sink.ResultSet(shape, rows);
                return;
            }
            throw new TSqlException("Could not find stored procedure '" + proc.BaseIdentifier.Value + "'.", 2812);
        }

        // ---- PostgreSQL access ------------------------------------------------------------------------

        /// <summary>STANDIN_TRACE_SQL=1 writes every PostgreSQL statement to stderr.</summary>
        static readonly bool TraceSql = Environment.GetEnvironmentVariable("STANDIN_TRACE_SQL") == "1";

        void Trace(string sql)
        {
            if (TraceSql && sql.Length > 0) Console.Error.WriteLine("[pg " + Database + "] " + sql);
        }

        NpgsqlCommand Command(string sql)
        {
            Trace(sql);
            return new NpgsqlCommand(sql, conn, tx) { CommandTimeout = 0 };
        }

        void Run(string sql)
        {
            try { using (var c = Command(sql)) c.ExecuteNonQuery(); }
            catch (PostgresException e) { throw Error(e); }
        }

        /// <summary>Runs one statement; the rows it touched (also for CREATE TABLE AS, whose tag is SELECT n).</summary>
        long NonQuery(string sql)
        {
            try
            {
                Trace(sql);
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

        void Read(string sql, bool schemaOnly, Action<List<ColumnInfo>, NpgsqlDataReader> body)
        {
            try
            {
                using (var c = Command(sql))
                using (var r = c.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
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

        static TSqlException Error(PostgresException e, string sql = null)
        {
            int number;
            string message = e.MessageText;
            switch (e.SqlState)
            {
                case "42P01": case "3F000":           // Invalid object name
                    number = 208;
                    var m = Regex.Match(message, "\"([^\"]+)\" does not exist");
                    if (m.Success) message = "Invalid object name '" + m.Groups[1].Value.Split('.').Last() + "'.";
                    break;
                case "42703": number = 207; break;    // Invalid column name
                case "42P07": number = 2714; break;   // There is already an object named ...
                case "23505": number = 2627; break;   // Violation of PRIMARY KEY / UNIQUE
                case "23502": number = 515; break;    // Cannot insert the value NULL
                case "22P02": case "22007": case "22008": number = 245; break;   // Conversion failed
                case "22003": number = 8115; break;   // Arithmetic overflow
                case "22001": number = 8152; break;   // String or binary data would be truncated
                case "21000": number = 8672; break;   // MERGE matched a target row more than once
                case "42601": number = 102; break;    // syntax
                default: number = 50000; break;
            }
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
                case "smallint": c.Kind = SqlKind.SmallInt; break;
                case "boolean": c.Kind = SqlKind.Bit; break;
                case "numeric":
                    c.Kind = SqlKind.Decimal;
                    if (p0 > 0) { c.Precision = (byte)Math.Min(p0, 38); c.Scale = (byte)Math.Min(p1, c.Precision); }
                    break;
                case "double precision": case "real": c.Kind = SqlKind.Float; break;
                case "timestamp without time zone": case "timestamp with time zone": case "date":
                    c.Kind = SqlKind.DateTime; break;
                case "uuid": c.Kind = SqlKind.UniqueIdentifier; break;
                case "bytea": c.Kind = SqlKind.VarBinary; c.MaxLength = -1; break;
                case "character varying": case "character":
                    c.Kind = SqlKind.NVarChar; c.MaxLength = p0 > 0 && p0 <= 4000 ? p0 : -1; break;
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
                    return col.Precision == 38 && col.Scale == 10 ? Math.Round(d, 10) : d;
                case SqlKind.Float: return Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);
                case SqlKind.DateTime:
                    object t = r.GetValue(i);
                    if (t is DateOnly day) return day.ToDateTime(TimeOnly.MinValue);
                    var dt = (DateTime)t;
                    return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
                case SqlKind.NVarChar:
                    object s = r.GetValue(i);
                    return s as string ?? Convert.ToString(s, CultureInfo.InvariantCulture);
                default: return r.GetValue(i);
            }
        }

        // ---- tables: metadata and bulk copy ---------------------------------------------------------------

        /// <summary>Parts of "[DB].[dbo].[T]", "DB..T", "T"; brackets and quotes removed.</summary>
        static List<string> SplitName(string name)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (ch == '[' || ch == '"')
                {
                    char close = ch == '[' ? ']' : '"';
                    for (i++; i < name.Length; i++)
                    {
                        if (name[i] == close)
                        {
                            if (i + 1 < name.Length && name[i + 1] == close) { sb.Append(close); i++; }
                            else break;
                        }
                        else sb.Append(name[i]);
                    }
                }
                else if (ch == '.') { parts.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            parts.Add(sb.ToString().Trim());
            return parts;
        }

        /// <summary>The PostgreSQL relation for a SQL Server table name, e.g. "cesc"."icspolists".</summary>
        string Relation(string tableName, string database = null)
        {
            var parts = SplitName(tableName.Trim());
            string table = parts[parts.Count - 1];
            string db = parts.Count >= 3 && parts[parts.Count - 3] != "" ? parts[parts.Count - 3]
                : string.IsNullOrEmpty(database) ? Database : database;
            if (table.StartsWith("#") || string.Equals(db, "tempdb", StringComparison.OrdinalIgnoreCase))
                return "pg_temp." + Translator.Q(table);
            return Translator.Q(db) + "." + Translator.Q(table);
        }

        public IList<ColumnInfo> GetTableColumns(string tableName) => TableColumns(Relation(tableName), null);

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
            try
            {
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
            }
            catch (PostgresException e) { throw Error(e); }
            if (result.Count == 0)
                throw new TSqlException("Invalid object name '" + relation.Substring(relation.LastIndexOf('.') + 1).Replace("\"", "") + "'.", 208);
            return result;
        }

        public long BulkInsert(string tableName, IList<string> columns, IList<object[]> rows)
        {
            string relation = Relation(tableName);
            var pgNames = new List<string>();
            var cols = TableColumns(relation, pgNames);
            var names = columns.Select(name =>
            {
                int i = cols.FindIndex(c => string.Equals(c.Name, SplitName(name).Last(), StringComparison.OrdinalIgnoreCase));
                if (i < 0) throw new TSqlException("Invalid column name '" + name + "'.", 207);
                return Translator.Q(pgNames[i]);
            }).ToList();
            if (rows.Count == 0 || names.Count == 0) return 0;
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
                            c.Parameters.Add(Parameter(k < chunk[r].Length ? chunk[r][k] : null));
                            sb.Append(k == 0 ? "$" : ", $").Append(c.Parameters.Count);
                        }
                        sb.Append(")");
                    }
                    c.CommandText = sb.ToString();
                    Trace(c.CommandText);
                    try { total += c.ExecuteNonQuery(); }
                    catch (PostgresException e) { throw Error(e); }
                }
            }
            return total;
        }

        static NpgsqlParameter Parameter(object v)
        {
            switch (v)
            {
                case null: case DBNull _: return new NpgsqlParameter { Value = DBNull.Value };
                case DateTime d: return new NpgsqlParameter { Value = DateTime.SpecifyKind(d, DateTimeKind.Unspecified), NpgsqlDbType = NpgsqlDbType.Timestamp };
                case byte b: return new NpgsqlParameter { Value = (short)b };
                default: return new NpgsqlParameter { Value = v };
            }
        }
    }

    /// <summary>Runs a T-SQL script file (batches separated by GO lines) into one database.</summary>
    public static class SqlLoader
    {
        public static int Run(string pgConnectionString, string database, string file)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception e) { Console.Error.WriteLine(file + ": " + e.Message); return 1; }
            var batches = Regex.Split(text, @"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            int failed = 0;
            try
            {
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
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(file + ": " + e.Message);
                return 1;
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
