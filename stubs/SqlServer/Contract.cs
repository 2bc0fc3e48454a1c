// SQL Server stand-in: the types that the TDS side (Tds*.cs, Program.cs) and the T-SQL side
// (Session.cs, Translator.cs) share. See Program.cs for what this program is.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>SQL Server column types that the stand-in sends and receives.</summary>
    public enum SqlKind { NVarChar, Int, BigInt, Bit, Decimal, DateTime, UniqueIdentifier, VarBinary }

    /// <summary>One column of a result set or of a table.</summary>
    public sealed class ColumnInfo
    {
        public string Name;
        public SqlKind Kind;
        /// <summary>Characters for NVarChar (-1 = max), bytes for VarBinary.</summary>
        public int MaxLength = 4000;
        public byte Precision = 38;
        public byte Scale = 10;
        public bool Nullable = true;
        public bool Identity;
    }

    /// <summary>What a batch produces, in order.</summary>
    public interface IResultSink
    {
        /// <summary>A result set. Values: null, string, int, long, bool, decimal, DateTime, Guid.</summary>
        void ResultSet(IList<ColumnInfo> columns, IEnumerable<object[]> rows);
        /// <summary>A statement without a result set that touched rows (INSERT, UPDATE, DELETE, MERGE, SELECT INTO).</summary>
        void RowCount(long count);
    }

    /// <summary>A failing statement: the TDS side sends it as an ERROR token.</summary>
    public sealed class TSqlException : Exception
    {
        public int Number;
        public TSqlException(string message, int number = 50000) : base(message)
        {
            Number = number;
        }
    }
}
