// SQL Server stand-in, TDS side: bulk load (SqlBulkCopy). The client first sends the SQL batch
// "insert bulk <table> ([col] Type, ...) [with (...)]", which we answer with DONE; then a BULK LOAD
// message (packet type 7): COLMETADATA, ROW / NBCROW tokens, DONE. The rows go to Session.BulkInsert.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>What an "insert bulk" statement announced.</summary>
    sealed class TdsBulkTarget
    {
        public string Table;
        public List<string> Columns = new List<string>();
    }

    static class TdsBulk
    {
        static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Recognises "insert bulk ..." and reads the table name (as written) and the column names in order.</summary>
        public static bool TryParseInsertBulk(string sql, out TdsBulkTarget target)
        {
            target = null;
            var m = InsertBulk.Match(sql);
            if (!m.Success) return false;
            int pos = m.Length;
            int open = FindTopLevel(sql, pos, '(');
            target = new TdsBulkTarget();
            if (open < 0)
            {
                // no column list: table name up to a top-level "with"
                string rest = sql.Substring(pos).Trim();
                var w = Regex.Match(rest, @"\s+with\s*\(", RegexOptions.IgnoreCase);
                target.Table = (w.Success ? rest.Substring(0, w.Index) : rest).Trim();
                return true;
            }
            target.Table = sql.Substring(pos, open - pos).Trim();
            int close = FindMatchingParen(sql, open);
            if (close < 0) throw new TSqlException("Incorrect syntax near 'insert bulk': unbalanced parentheses.", 102, 15);
            foreach (var def in SplitTopLevel(sql.Substring(open + 1, close - open - 1)))
            {
                string d = def.Trim();
                if (d.Length > 0) target.Columns.Add(ReadIdentifier(d));
            }
            return true;
        }

        /// <summary>Index of c at parenthesis depth 0 outside [..], ".." and '..', or -1.</summary>
        static int FindTopLevel(string s, int from, char c)
        {
            for (int i = from; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == c) return i;
                if (ch == '[') i = SkipQuoted(s, i, ']');
                else if (ch == '"') i = SkipQuoted(s, i, '"');
                else if (ch == '\'') i = SkipQuoted(s, i, '\'');
            }
            return -1;
        }

        static int FindMatchingParen(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '(') depth++;
                else if (ch == ')') { if (--depth == 0) return i; }
                else if (ch == '[') i = SkipQuoted(s, i, ']');
                else if (ch == '"') i = SkipQuoted(s, i, '"');
                else if (ch == '\'') i = SkipQuoted(s, i, '\'');
            }
            return -1;
        }

        /// <summary>From an opening quote at i, the index of its closing quote (a doubled closer is an escape).</summary>
        static int SkipQuoted(string s, int i, char closer)
        {
            for (int j = i + 1; j < s.Length; j++)
            {
                if (s[j] != closer) continue;
                if (j + 1 < s.Length && s[j + 1] == closer) { j++; continue; }
                return j;
            }
            return s.Length - 1;
        }

        static List<string> SplitTopLevel(string s)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == '[') i = SkipQuoted(s, i, ']');
                else if (ch == '"') i = SkipQuoted(s, i, '"');
                else if (ch == '\'') i = SkipQuoted(s, i, '\'');
                else if (ch == ',' && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        /// <summary>The leading identifier of a column definition, unquoted.</summary>
        static string ReadIdentifier(string d)
        {
            if (d[0] == '[' || d[0] == '"')
            {
                char closer = d[0] == '[' ? ']' : '"';
                int end = SkipQuoted(d, 0, closer);
                return d.Substring(1, end - 1).Replace(new string(closer, 2), closer.ToString());
            }
            int k = 0;
            while (k < d.Length && !char.IsWhiteSpace(d[k])) k++;
            return d.Substring(0, k);
        }

        /// <summary>Decodes a BULK LOAD message: its column names (from COLMETADATA) and rows.</summary>
        public static List<object[]> ReadRows(byte[] data, out List<string> metadataNames)
        {
            var r = new TdsReader(data);
            metadataNames = new List<string>();
            if (r.ReadByte() != TdsToken.ColMetadata) throw new TdsProtocolException("bulk load data does not start with COLMETADATA");
            int count = r.ReadUInt16();
            if (count == 0xFFFF) count = 0;
            var types = new TdsTypeInfo[count];
            for (int i = 0; i < count; i++)
            {
                r.ReadInt32();  // UserType
                r.ReadUInt16(); // Flags
                types[i] = r.ReadTypeInfo();
                if (types[i].IsLong)
                {
                    int parts = r.ReadByte(); // TableName of text/ntext/image
                    for (int p = 0; p < parts; p++) r.ReadUsVarChar();
                }
                metadataNames.Add(r.ReadBVarChar());
            }
            var rows = new List<object[]>();
            while (!r.AtEnd)
            {
                byte token = r.ReadByte();
                if (token == TdsToken.Row)
                {
                    var row = new object[count];
                    for (int i = 0; i < count; i++) row[i] = ReadBulkValue(r, types[i]);
                    rows.Add(row);
                }
                else if (token == TdsToken.NbcRow)
                {
                    var bitmap = r.ReadBytes((count + 7) / 8);
                    var row = new object[count];
                    for (int i = 0; i < count; i++)
                        row[i] = (bitmap[i / 8] & (1 << (i % 8))) != 0 ? null : ReadBulkValue(r, types[i]);
                    rows.Add(row);
                }
                else if (token == TdsToken.Done || token == TdsToken.DoneProc || token == TdsToken.DoneInProc)
                {
                    r.Skip(Math.Min(12, r.Remaining));
                    break;
                }
                else throw new TdsProtocolException(string.Format("unexpected token 0x{0:X2} in bulk load data", token));
            }
            return rows;
        }

        /// <summary>Values in bulk rows are as in ROW, except text/ntext/image carry a text pointer and timestamp.</summary>
        static object ReadBulkValue(TdsReader r, TdsTypeInfo t)
        {
            return r.ReadValue(t, textPointer: true);
        }
    }
}
