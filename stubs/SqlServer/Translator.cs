// SQL Server stand-in, T-SQL side: turns one parsed T-SQL statement (ScriptDom) into PostgreSQL
// SQL. Most text is copied token by token; fragments that differ are replaced by "edits" (a
// token range and a function that renders its replacement), registered by visiting the
// statement. Statements whose shape differs (SELECT INTO, UPDATE ... FROM, MERGE, CREATE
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
            string table = so.BaseIdentifier.Value;
            if (table.StartsWith("#")) return "pg_temp." + Q(table);
            return Q(so.DatabaseIdentifier?.Value ?? schema) + "." + Q(table);
        }

        /// <summary>PostgreSQL type for a T-SQL type: the ones db/, CREATE TABLE and the jobs' SQL declare,
        /// always with their length or precision.</summary>
        public static string PgType(DataTypeReference dt)
        {
            string name = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            var ps = (dt as ParameterizedDataTypeReference)?.Parameters;
            switch (name)
            {
                case "varchar": case "nvarchar":
                    return ps[0] is MaxLiteral ? "text" : "varchar(" + ps[0].Value + ")";
                case "int": return "integer";
                case "bigint": return "bigint";
                case "bit": return "boolean";
                case "decimal": return "numeric(" + ps[0].Value + "," + ps[1].Value + ")";
                case "float": return "double precision";
                case "datetime": return "timestamp(3)";
                case "uniqueidentifier": return "uuid";
            }
            throw new TSqlException("Column, parameter, or variable: Cannot find data type " + name + ".", 2715);
        }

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

        public override void Visit(SqlDataTypeReference node) => Add(node, () => PgType(node));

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
            Add(node, () => Render(node) + " LIMIT (" + Render(top.Expression) + ")");
            Add(top, () => " ");
        }

        const string GetDate = "(statement_timestamp()::timestamp(3))";

        public override void Visit(FunctionCall node)
        {
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL": Add(node, () => "COALESCE(" + string.Join(", ", node.Parameters.Select(Render)) + ")"); return;
                case "GETDATE": Add(node, () => GetDate); return;
                case "NEWID": Add(node, () => "gen_random_uuid()"); return;
                case "COUNT": Add(node, () => "CAST(" + Render(node) + " AS integer)"); break;   // COUNT is int in SQL Server
            }
            Add(node.FunctionName, () => node.FunctionName.Value.ToLowerInvariant());
        }

        /// <summary>CAST/CONVERT to varchar/nvarchar, the only targets the jobs use.</summary>
        string CastText(ScalarExpression value, DataTypeReference type, ScalarExpression style) =>
            "CAST(tsql.style(" + Render(value) + ", " + (style == null ? "0" : Render(style)) + ") AS " + PgType(type) + ")";

        string TryCastText(ScalarExpression value, DataTypeReference type)
        {
            string t = PgType(type);
            return "CAST(tsql.try_cast(CAST(" + Render(value) + " AS text), NULL::" + t + ") AS " + t + ")";
        }

        public override void Visit(CastCall node) => Add(node, () => CastText(node.Parameter, node.DataType, null));
        public override void Visit(ConvertCall node) => Add(node, () => CastText(node.Parameter, node.DataType, node.Style));
        public override void Visit(TryCastCall node) => Add(node, () => TryCastText(node.Parameter, node.DataType));

        // ---- statements ------------------------------------------------------------------------------

        /// <summary>SELECT ... INTO #t: CREATE TEMP TABLE "#t" AS SELECT ...</summary>
        public string SelectInto(SelectStatement s)
        {
            int into = PrevToken(s.Into.FirstTokenIndex);
            Add(into, s.Into.LastTokenIndex, () => " ");
            return "CREATE TEMP TABLE " + Q(s.Into.BaseIdentifier.Value) + " AS " + Render(s);
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: SELECT CAST(x AS ta), CAST(y AS tb) FROM ...</summary>
        public string SelectAssign(SelectStatement s, Func<string, string> typeOf)
        {
            var q = (QuerySpecification)s.QueryExpression;
            var parts = q.SelectElements.Cast<SelectSetVariable>().Select(sv =>
                "CAST((" + Render(sv.Expression) + ") AS " + typeOf(sv.Variable.Name) + ")");
            string rest = Render(q.SelectElements.Last().LastTokenIndex + 1, s.LastTokenIndex);
            return "SELECT " + string.Join(", ", parts) + " " + rest;
        }

        public string Insert(InsertSpecification s)
        {
            var target = (NamedTableReference)s.Target;
            string source = s.InsertSource is SelectInsertSource sel ? Render(sel.Select) : Render(s.InsertSource);
            return "INSERT INTO " + TableName(target.SchemaObject) + " (" + string.Join(", ", s.Columns.Select(ColumnName)) + ") " + source;
        }

        static string ColumnName(ColumnReferenceExpression c) => Q(c.MultiPartIdentifier.Identifiers.Last().Value);

        string SetClause(SetClause sc)
        {
            var a = (AssignmentSetClause)sc;
            return ColumnName(a.Column) + " = " + Render(a.NewValue);
        }

        /// <summary>The tables and ON conditions of a FROM clause of inner joins.</summary>
        static void Flatten(TableReference t, List<TableReference> tables, List<BooleanExpression> conditions)
        {
            if (t is QualifiedJoin j)
            {
                Flatten(j.FirstTableReference, tables, conditions);
                Flatten(j.SecondTableReference, tables, conditions);
                conditions.Add(j.SearchCondition);
            }
            else tables.Add(t);
        }

        /// <summary>
        /// The UPDATE target and the rest of the FROM clause. T-SQL's "UPDATE b ... FROM a JOIN T b
        /// ON c" names the target by its alias inside FROM; PostgreSQL wants "UPDATE T AS b ... FROM a
        /// WHERE c", so the inner joins are flattened into a table list and conditions.
        /// </summary>
        string Target(TableReference tr, FromClause from, List<string> others, List<string> conditions)
        {
            var target = (NamedTableReference)tr;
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
            var others = new List<string>();
            var conditions = new List<string>();
            string target = Target(s.Target, s.FromClause, others, conditions);
            if (s.WhereClause != null) conditions.Add("(" + Render(s.WhereClause.SearchCondition) + ")");
            return "UPDATE " + target + " SET " + string.Join(", ", s.SetClauses.Select(SetClause)) +
                   (others.Count > 0 ? " FROM " + string.Join(", ", others) : "") + Where(conditions);
        }

        public string Delete(DeleteSpecification s) =>
            "DELETE FROM " + Render(s.Target) + (s.WhereClause != null ? " WHERE " + Render(s.WhereClause.SearchCondition) : "");

        /// <summary>
        /// MERGE as the List jobs write it: MERGE INTO T AS Target USING S AS Source ON ... WHEN MATCHED
        /// THEN UPDATE ... WHEN NOT MATCHED BY TARGET THEN INSERT ... PostgreSQL 15 has no "BY TARGET"
        /// and no qualified SET targets.
        /// </summary>
        public string Merge(MergeSpecification m)
        {
            var target = (NamedTableReference)m.Target;
            var sb = new StringBuilder("MERGE INTO " + TableName(target.SchemaObject) + " AS " + Q(m.TableAlias.Value));
            sb.Append(" USING " + Render(m.TableReference) + " ON " + Render(m.SearchCondition));
            foreach (var c in m.ActionClauses)
            {
                switch (c.Action)
                {
                    case UpdateMergeAction u:
                        sb.Append(" WHEN MATCHED THEN UPDATE SET " + string.Join(", ", u.SetClauses.Select(SetClause)));
                        break;
                    case InsertMergeAction i:
                        sb.Append(" WHEN NOT MATCHED THEN INSERT (" + string.Join(", ", i.Columns.Select(ColumnName)) + ") VALUES (" +
                                  string.Join(", ", i.Source.RowValues[0].ColumnValues.Select(Render)) + ")");
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>CREATE TABLE (db/), then COMMENT ON COLUMN with each column's name as written.</summary>
        public List<string> CreateTable(CreateTableStatement c)
        {
            string name = TableName(c.SchemaObjectName);
            var items = new List<string>();
            var comments = new List<string>();
            foreach (var cd in c.Definition.ColumnDefinitions)
            {
                string col = Q(cd.ColumnIdentifier.Value);
                var sb = new StringBuilder(col + " " + PgType(cd.DataType));
                if (cd.IdentityOptions != null)
                    sb.Append(" GENERATED BY DEFAULT AS IDENTITY (START WITH " + Render(cd.IdentityOptions.IdentitySeed) +
                              " INCREMENT BY " + Render(cd.IdentityOptions.IdentityIncrement) + ")");
                if (cd.DefaultConstraint != null) sb.Append(" DEFAULT " + Render(cd.DefaultConstraint.Expression));
                foreach (var k in cd.Constraints)   // NULL / NOT NULL / PRIMARY KEY
                    sb.Append(k is NullableConstraintDefinition n ? (n.Nullable ? " NULL" : " NOT NULL") : " PRIMARY KEY");
                items.Add(sb.ToString());
                comments.Add("COMMENT ON COLUMN " + name + "." + col + " IS " + Lit(cd.ColumnIdentifier.Value));
            }
            foreach (UniqueConstraintDefinition k in c.Definition.TableConstraints)   // PRIMARY KEY (...)
                items.Add("PRIMARY KEY (" + string.Join(", ", k.Columns.Select(x => ColumnName(x.Column))) + ")");
            var result = new List<string> { "CREATE TABLE " + name + " (" + string.Join(", ", items) + ")" };
            result.AddRange(comments);
            return result;
        }

        public IEnumerable<string> DropTable(DropTableStatement d) => d.Objects.Select(o => "DROP TABLE " + TableName(o));
    }
}
