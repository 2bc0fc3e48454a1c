// SQL Server stand-in, T-SQL side: turns one parsed T-SQL statement (ScriptDom) into PostgreSQL
// SQL. Most text is copied token by token; fragments that differ are replaced by "edits" (a
// token range and a function that renders its replacement), registered by visiting the
// statement. Statements whose shape differs (SELECT INTO, UPDATE/DELETE ... FROM, MERGE, CREATE
// TABLE) are rebuilt from their parts, each part rendered the same way.
//
// Names: every SQL Server database is a PostgreSQL schema of the same name in lower case;
// identifiers are folded to lower case and quoted; #temp tables are pg_temp."#temp".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed class Translator : TSqlFragmentVisitor
    {
        sealed class Edit
        {
            public int End;
            public Func<string> Text;
            public bool Active;
        }

        readonly IList<TSqlParserToken> tokens;
        readonly Dictionary<int, List<Edit>> edits = new Dictionary<int, List<Edit>>();
        readonly string schema;                        // current database's schema
        readonly Func<string, string> variable;        // @name -> typed literal
        readonly Func<string, string> global;          // @@name -> SQL

        public Translator(TSqlFragment root, string schema, Func<string, string> variable, Func<string, string> global)
        {
            tokens = root.ScriptTokenStream;
            this.schema = schema;
            this.variable = variable;
            this.global = global;
            root.Accept(this);
        }

        // ---- names and types -------------------------------------------------------------------

        public static string Q(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

        public string TableName(SchemaObjectName so)
        {
            if (so.ServerIdentifier != null)
                throw new TSqlException("SQL Server stand-in: linked servers are not supported.");
            string table = so.BaseIdentifier.Value;
            string db = so.DatabaseIdentifier?.Value;
            if (table.StartsWith("#") || string.Equals(db, "tempdb", StringComparison.OrdinalIgnoreCase))
                return "pg_temp." + Q(table);
            return Q(db ?? schema) + "." + Q(table);
        }

        static string ParamText(IList<Literal> ps, int i) =>
            ps == null || ps.Count <= i ? null : ps[i] is MaxLiteral ? "max" : ps[i].Value;

        /// <summary>PostgreSQL type for a T-SQL type. forCast: CAST/CONVERT (varchar = varchar(30)).</summary>
        public static string PgType(DataTypeReference dt, bool forCast)
        {
            string name = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            var ps = (dt as ParameterizedDataTypeReference)?.Parameters;
            string p0 = ParamText(ps, 0), p1 = ParamText(ps, 1);
            switch (name)
            {
                case "varchar": case "nvarchar": case "char": case "nchar":
                    return p0 == "max" ? "text" : "varchar(" + (p0 ?? (forCast ? "30" : "1")) + ")";
                case "int": return "integer";
                case "bigint": return "bigint";
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric": return "numeric(" + (p0 ?? "18") + "," + (p1 ?? "0") + ")";
                case "float": return "double precision";
                case "datetime": return "timestamp(3)";
                case "date": return "date";
                case "uniqueidentifier": return "uuid";
                case "varbinary": return "bytea";
            }
            throw new TSqlException("Column, parameter, or variable: Cannot find data type " + name + ".", 2715);
        }

        static bool IsStringType(DataTypeReference dt) =>
            new[] { "varchar", "nvarchar", "char", "nchar" }.Contains(dt.Name.BaseIdentifier.Value.ToLowerInvariant());

        // ---- rendering -----------------------------------------------------------------------------

        void Add(int first, int last, Func<string> text)
        {
            if (first < 0 || last < first) return;
            if (!edits.TryGetValue(first, out var list)) edits[first] = list = new List<Edit>();
            // outer fragments are visited first; keep the widest first
            int at = list.FindIndex(e => e.End < last);
            list.Insert(at < 0 ? list.Count : at, new Edit { End = last, Text = text });
        }

        void Add(TSqlFragment f, Func<string> text) => Add(f.FirstTokenIndex, f.LastTokenIndex, text);

        public string Render(TSqlFragment f) => f == null ? "" : Render(f.FirstTokenIndex, f.LastTokenIndex);

        public string Render(int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = from; i <= to; i++)
            {
                if (edits.TryGetValue(i, out var list))
                {
                    var e = list.FirstOrDefault(x => !x.Active && x.End <= to);
                    if (e != null)
                    {
                        e.Active = true;
                        try { sb.Append(e.Text()); } finally { e.Active = false; }
                        i = e.End;
                        continue;
                    }
                }
                sb.Append(TokenText(tokens[i]));
            }
            return sb.ToString();
        }

        string TokenText(TSqlParserToken t)
        {
            switch (t.TokenType)
            {
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                case TSqlTokenType.Semicolon:
                    return " ";
                case TSqlTokenType.UnicodeStringLiteral:
                    return t.Text.Substring(1);                 // N'x' -> 'x'
                case TSqlTokenType.QuotedIdentifier:
                    return Q(t.Text.Substring(1, t.Text.Length - 2));
                case TSqlTokenType.Variable:
                    return variable(t.Text);
                case TSqlTokenType.EndOfFile:
                    return "";
                default:
                    return t.Text;
            }
        }

        int PrevToken(int i)
        {
            for (i--; i >= 0; i--)
            {
                var k = tokens[i].TokenType;
                if (k != TSqlTokenType.WhiteSpace && k != TSqlTokenType.SingleLineComment && k != TSqlTokenType.MultilineComment)
                    return i;
            }
            return -1;
        }

        // ---- edits registered while visiting ---------------------------------------------------------

        public override void Visit(Identifier node) => Add(node, () => Q(node.Value));

        public override void Visit(NamedTableReference node) =>
            Add(node, () => TableName(node.SchemaObject) + (node.Alias != null ? " AS " + Q(node.Alias.Value) : ""));

        public override void Visit(VariableReference node) => Add(node, () => variable(node.Name));

        public override void Visit(GlobalVariableExpression node) => Add(node, () => global(node.Name));

        public override void Visit(SqlDataTypeReference node) => Add(node, () => PgType(node, true));

        public override void Visit(UserDataTypeReference node) => Add(node, () => PgType(node, true));

        public override void Visit(SelectScalarExpression node)
        {
            if (node.ColumnName != null)   // x AS 'a', a = x
                Add(node, () => Render(node.Expression) + " AS " + Q(node.ColumnName.Value));
        }

        public override void Visit(LikePredicate node)
        {
            // SQL Server's usual collations compare case-insensitively
            for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
                if (tokens[i].TokenType == TSqlTokenType.Like) { Add(i, i, () => "ILIKE"); break; }
        }

        public override void Visit(QuerySpecification node)
        {
            var top = node.TopRowFilter;
            if (top == null) return;
            if (top.Percent || top.WithTies) throw new TSqlException("SQL Server stand-in: TOP PERCENT / WITH TIES is not supported.");
            Add(node, () => Render(node) + " LIMIT (" + Render(top.Expression) + ")");
            Add(top, () => " ");
        }

        const string GetDate = "(statement_timestamp()::timestamp(3))";

        public override void Visit(FunctionCall node)
        {
            if (node.CallTarget != null) return;
            var ps = node.Parameters;
            string All() => string.Join(", ", ps.Select(Render));
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL": Add(node, () => "COALESCE(" + All() + ")"); return;
                case "GETDATE": Add(node, () => GetDate); return;
                case "NEWID": Add(node, () => "gen_random_uuid()"); return;
                case "OBJECT_ID": Add(node, () => "tsql.object_id(" + Render(ps[0]) + ", " + Lit(schema) + ")"); return;   // type argument ignored
            }
            Add(node.FunctionName, () => node.FunctionName.Value.ToLowerInvariant());
            if (node.FunctionName.Value.Equals("COUNT", StringComparison.OrdinalIgnoreCase))
                Add(node, () => "CAST(" + Render(node) + " AS integer)");   // COUNT is int in SQL Server
        }

        string CastText(ScalarExpression value, DataTypeReference type, ScalarExpression style)
        {
            string t = PgType(type, true);
            if (IsStringType(type))
                return "CAST(tsql.style(" + Render(value) + ", " + (style == null ? "0" : Render(style)) + ") AS " + t + ")";
            return "CAST(" + Render(value) + " AS " + t + ")";
        }

        string TryCastText(ScalarExpression value, DataTypeReference type)
        {
            if (IsStringType(type)) return CastText(value, type, null);
            string t = PgType(type, true);
            return "CAST(tsql.try_cast(CAST(" + Render(value) + " AS text), NULL::" + t + ") AS " + t + ")";
        }

        public override void Visit(CastCall node) => Add(node, () => CastText(node.Parameter, node.DataType, null));
        public override void Visit(ConvertCall node) => Add(node, () => CastText(node.Parameter, node.DataType, node.Style));
        public override void Visit(TryCastCall node) => Add(node, () => TryCastText(node.Parameter, node.DataType));

        // ---- statements ------------------------------------------------------------------------------

        /// <summary>A statement copied as it is, with the edits applied.</summary>
        public string Plain(TSqlFragment f) => Render(f);

        /// <summary>SELECT ... INTO t: CREATE [TEMP] TABLE t AS SELECT ...</summary>
        public string SelectInto(SelectStatement s)
        {
            int into = PrevToken(s.Into.FirstTokenIndex);
            Add(into, s.Into.LastTokenIndex, () => " ");
            bool temp = s.Into.BaseIdentifier.Value.StartsWith("#");
            return "CREATE " + (temp ? "TEMP TABLE " + Q(s.Into.BaseIdentifier.Value) : "TABLE " + TableName(s.Into)) + " AS " + Render(s);
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: SELECT CAST(x AS ta), CAST(y AS tb) FROM ...</summary>
        public string SelectAssign(SelectStatement s, Func<string, string> typeOf)
        {
            var q = s.QueryExpression as QuerySpecification
                ?? throw new TSqlException("SQL Server stand-in: variable assignment needs a simple SELECT.");
            var parts = new List<string>();
            foreach (var e in q.SelectElements)
            {
                var sv = e as SelectSetVariable ?? throw new TSqlException(
                    "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 141);
                if (sv.AssignmentKind != AssignmentKind.Equals)
                    throw new TSqlException("SQL Server stand-in: compound assignment is not supported.");
                parts.Add("CAST((" + Render(sv.Expression) + ") AS " + typeOf(sv.Variable.Name) + ")");
            }
            string rest = Render(q.SelectElements.Last().LastTokenIndex + 1, s.LastTokenIndex);
            return "SELECT " + string.Join(", ", parts) + " " + rest +
                   (q.TopRowFilter != null ? " LIMIT (" + Render(q.TopRowFilter.Expression) + ")" : "");
        }

        public string Insert(InsertSpecification s)
        {
            var target = s.Target as NamedTableReference
                ?? throw new TSqlException("SQL Server stand-in: INSERT needs a table name.");
            if (s.OutputClause != null || s.OutputIntoClause != null || s.TopRowFilter != null)
                throw new TSqlException("SQL Server stand-in: INSERT with OUTPUT or TOP is not supported.");
            var sb = new StringBuilder("INSERT INTO " + TableName(target.SchemaObject));
            if (s.Columns.Count > 0)
                sb.Append(" (" + string.Join(", ", s.Columns.Select(ColumnName)) + ")");
            switch (s.InsertSource)
            {
                case ValuesInsertSource v when v.IsDefaultValues: sb.Append(" DEFAULT VALUES"); break;
                case ValuesInsertSource v: sb.Append(" " + Render(v)); break;
                case SelectInsertSource sel: sb.Append(" " + Render(sel.Select)); break;
                default: throw new TSqlException("SQL Server stand-in: INSERT ... EXEC is not supported.");
            }
            return sb.ToString();
        }

        static string ColumnName(ColumnReferenceExpression c) => Q(c.MultiPartIdentifier.Identifiers.Last().Value);

        string SetClause(SetClause sc)
        {
            var a = sc as AssignmentSetClause;
            if (a == null || a.Column == null || a.AssignmentKind != AssignmentKind.Equals)
                throw new TSqlException("SQL Server stand-in: this SET clause is not supported.");
            return ColumnName(a.Column) + " = " + Render(a.NewValue);
        }

        static void Flatten(TableReference t, List<TableReference> tables, List<BooleanExpression> conditions)
        {
            switch (t)
            {
                case QualifiedJoin j when j.QualifiedJoinType == QualifiedJoinType.Inner:
                    Flatten(j.FirstTableReference, tables, conditions);
                    Flatten(j.SecondTableReference, tables, conditions);
                    conditions.Add(j.SearchCondition);
                    break;
                case NamedTableReference _:
                    tables.Add(t);
                    break;
                default:
                    throw new TSqlException("SQL Server stand-in: UPDATE/DELETE ... FROM supports only inner joins.");
            }
        }

        /// <summary>
        /// The UPDATE/DELETE target and the rest of the FROM clause. T-SQL's "UPDATE b ... FROM a JOIN T b
        /// ON c" names the target by its alias inside FROM; PostgreSQL wants "UPDATE T AS b ... FROM a
        /// WHERE c", so the inner joins are flattened into a table list and conditions.
        /// </summary>
        string Target(TableReference tr, FromClause from, List<string> others, List<string> conditions)
        {
            var target = tr as NamedTableReference
                ?? throw new TSqlException("SQL Server stand-in: UPDATE/DELETE needs a table name.");
            if (from == null) return Render(target);
            var tables = new List<TableReference>();
            var conds = new List<BooleanExpression>();
            foreach (var t in from.TableReferences) Flatten(t, tables, conds);
            var so = target.SchemaObject;
            string name = so.BaseIdentifier.Value;
            NamedTableReference match = null;
            if (so.SchemaIdentifier == null && so.DatabaseIdentifier == null)
                match = tables.OfType<NamedTableReference>().FirstOrDefault(t =>
                    t.Alias != null && string.Equals(t.Alias.Value, name, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                // "UPDATE T ... FROM a JOIN T b": the one reference to T in FROM is the target, aliased or not.
                var same = tables.OfType<NamedTableReference>().Where(t => TableName(t.SchemaObject) == TableName(so)).ToList();
                if (same.Count == 1) match = same[0];
            }
            string result;
            if (match != null)
            {
                tables.Remove(match);
                result = Render(match);
            }
            else result = Render(target);
            others.AddRange(tables.Select(Render));
            conditions.AddRange(conds.Select(c => "(" + Render(c) + ")"));
            return result;
        }

        static string Where(List<string> conditions) => conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);

        public string Update(UpdateSpecification s)
        {
            if (s.OutputClause != null || s.OutputIntoClause != null || s.TopRowFilter != null)
                throw new TSqlException("SQL Server stand-in: UPDATE with OUTPUT or TOP is not supported.");
            var others = new List<string>();
            var conditions = new List<string>();
            string target = Target(s.Target, s.FromClause, others, conditions);
            if (s.WhereClause != null) conditions.Add("(" + Render(s.WhereClause.SearchCondition) + ")");
            return "UPDATE " + target + " SET " + string.Join(", ", s.SetClauses.Select(SetClause)) +
                   (others.Count > 0 ? " FROM " + string.Join(", ", others) : "") + Where(conditions);
        }

        public string Delete(DeleteSpecification s)
        {
            if (s.OutputClause != null || s.OutputIntoClause != null || s.TopRowFilter != null)
                throw new TSqlException("SQL Server stand-in: DELETE with OUTPUT or TOP is not supported.");
            var others = new List<string>();
            var conditions = new List<string>();
            string target = Target(s.Target, s.FromClause, others, conditions);
            if (s.WhereClause != null) conditions.Add("(" + Render(s.WhereClause.SearchCondition) + ")");
            return "DELETE FROM " + target + (others.Count > 0 ? " USING " + string.Join(", ", others) : "") + Where(conditions);
        }

        /// <summary>
        /// MERGE: PostgreSQL 15 has no "BY TARGET" and no qualified SET targets, and no
        /// WHEN NOT MATCHED BY SOURCE.
        /// </summary>
        public string Merge(MergeSpecification m)
        {
            var target = m.Target as NamedTableReference
                ?? throw new TSqlException("SQL Server stand-in: MERGE needs a table name.");
            if (m.OutputClause != null || m.OutputIntoClause != null || m.TopRowFilter != null)
                throw new TSqlException("SQL Server stand-in: MERGE with OUTPUT or TOP is not supported.");
            var alias = m.TableAlias ?? target.Alias;
            var sb = new StringBuilder("MERGE INTO " + TableName(target.SchemaObject));
            if (alias != null) sb.Append(" AS " + Q(alias.Value));
            sb.Append(" USING " + Render(m.TableReference) + " ON " + Render(m.SearchCondition));
            foreach (var c in m.ActionClauses)
            {
                switch (c.Condition)
                {
                    case MergeCondition.Matched: sb.Append(" WHEN MATCHED"); break;
                    case MergeCondition.NotMatched:
                    case MergeCondition.NotMatchedByTarget: sb.Append(" WHEN NOT MATCHED"); break;
                    default: throw new TSqlException("SQL Server stand-in: WHEN NOT MATCHED BY SOURCE is not supported.");
                }
                if (c.SearchCondition != null) sb.Append(" AND " + Render(c.SearchCondition));
                sb.Append(" THEN ");
                switch (c.Action)
                {
                    case UpdateMergeAction u:
                        sb.Append("UPDATE SET " + string.Join(", ", u.SetClauses.Select(SetClause)));
                        break;
                    case DeleteMergeAction _:
                        sb.Append("DELETE");
                        break;
                    case InsertMergeAction i:
                        sb.Append("INSERT");
                        if (i.Columns.Count > 0) sb.Append(" (" + string.Join(", ", i.Columns.Select(ColumnName)) + ")");
                        sb.Append(i.Source.IsDefaultValues ? " DEFAULT VALUES" :
                            " VALUES (" + string.Join(", ", i.Source.RowValues[0].ColumnValues.Select(Render)) + ")");
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>CREATE TABLE, then COMMENT ON COLUMN with each column's name as written.</summary>
        public List<string> CreateTable(CreateTableStatement c)
        {
            if (c.SelectStatement != null || c.Definition == null)
                throw new TSqlException("SQL Server stand-in: this CREATE TABLE form is not supported.");
            bool temp = c.SchemaObjectName.BaseIdentifier.Value.StartsWith("#");
            string name = temp ? Q(c.SchemaObjectName.BaseIdentifier.Value) : TableName(c.SchemaObjectName);
            var items = new List<string>();
            var comments = new List<string>();
            foreach (var cd in c.Definition.ColumnDefinitions)
            {
                if (cd.ComputedColumnExpression != null)
                    throw new TSqlException("SQL Server stand-in: computed columns are not supported.");
                string col = Q(cd.ColumnIdentifier.Value);
                var sb = new StringBuilder(col + " " + PgType(cd.DataType, false));
                if (cd.IdentityOptions != null)
                {
                    sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
                    if (cd.IdentityOptions.IdentitySeed != null)
                        sb.Append(" (START WITH " + Render(cd.IdentityOptions.IdentitySeed) + " INCREMENT BY " +
                                  Render(cd.IdentityOptions.IdentityIncrement) + ")");
                }
                if (cd.DefaultConstraint != null) sb.Append(" DEFAULT " + Render(cd.DefaultConstraint.Expression));
                foreach (var k in cd.Constraints) sb.Append(ColumnConstraint(k));
                items.Add(sb.ToString());
                comments.Add("COMMENT ON COLUMN " + name + "." + col + " IS " + Lit(cd.ColumnIdentifier.Value));
            }
            foreach (var k in c.Definition.TableConstraints)
            {
                switch (k)
                {
                    case UniqueConstraintDefinition u:
                        items.Add((u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") +
                                  string.Join(", ", u.Columns.Select(x => ColumnName(x.Column))) + ")");
                        break;
                }
            }
            var result = new List<string> { "CREATE " + (temp ? "TEMP " : "") + "TABLE " + name + " (" + string.Join(", ", items) + ")" };
            result.AddRange(comments);
            return result;
        }

        string ColumnConstraint(ConstraintDefinition k)
        {
            switch (k)
            {
                case NullableConstraintDefinition n: return n.Nullable ? " NULL" : " NOT NULL";
                case UniqueConstraintDefinition u: return u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE";
                default: return "";   // foreign keys and checks are left out
            }
        }

        public IEnumerable<string> DropTable(DropTableStatement d) =>
            d.Objects.Select(o => "DROP TABLE " + (d.IsIfExists ? "IF EXISTS " : "") + TableName(o));
    }
}
