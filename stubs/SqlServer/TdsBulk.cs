// SQL Server stand-in, TDS side: bulk load (SqlBulkCopy). The client first sends the SQL batch
// "insert bulk <table> ([col] Type, ...)", which we answer with DONE; then a BULK LOAD
// message (packet type 7): COLMETADATA, ROW tokens, DONE. The rows go to Session.BulkInsert.
using System.Collections.Generic;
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
        static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+([^(]+)\((.*)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        static readonly Regex Column = new Regex(@"(?:^|,)\s*\[([^\]]*)\]");

        /// <summary>Recognises "insert bulk ..." and reads the table name (as written) and the column names in order.</summary>
        public static bool TryParseInsertBulk(string sql, out TdsBulkTarget target)
        {
            target = null;
            var m = InsertBulk.Match(sql);
            if (!m.Success) return false;
            target = new TdsBulkTarget { Table = m.Groups[1].Value.Trim() };
            foreach (Match c in Column.Matches(m.Groups[2].Value)) target.Columns.Add(c.Groups[1].Value);
            return true;
        }

        /// <summary>Decodes the rows of a BULK LOAD message.</summary>
        public static List<object[]> ReadRows(byte[] data)
        {
            var r = new TdsReader(data);
            r.ReadByte();   // COLMETADATA
            int count = r.ReadUInt16();
            var types = new TdsTypeInfo[count];
            for (int i = 0; i < count; i++)
            {
                r.ReadInt32();  // UserType
                r.ReadUInt16(); // Flags
                types[i] = r.ReadTypeInfo();
                r.ReadBVarChar(); // name
            }
            var rows = new List<object[]>();
            while (!r.AtEnd && r.ReadByte() == TdsToken.Row)
            {
                var row = new object[count];
                for (int i = 0; i < count; i++) row[i] = r.ReadValue(types[i]);
                rows.Add(row);
            }
            return rows;
        }
    }
}
