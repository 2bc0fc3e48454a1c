// SQL Server stand-in, TDS side: writes server messages (packet type 4, tabular result) and the
// tokens in them. A message is cut into packets of the negotiated size; the last one has EOM.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    static class TdsToken
    {
        public const byte ColMetadata = 0x81, Error = 0xAA, LoginAck = 0xAD, Row = 0xD1, EnvChange = 0xE3, Done = 0xFD;
    }

    static class TdsDone
    {
        public const ushort Final = 0x00, More = 0x01, Error = 0x02, Count = 0x10, Attn = 0x20;
        // DONE CurCmd values: SqlClient only adds a DONE's count to RecordsAffected when CurCmd is not SELECT.
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdBulkInsert = 0xF0;
    }

    /// <summary>Data types of the TDS TYPE_INFO.</summary>
    static class TdsType
    {
        public const byte Guid = 0x24, IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, DateTimN = 0x6F,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, NVarChar = 0xE7;
    }

    sealed class TdsWriter
    {
        /// <summary>The collation sent at login and with every string column: Latin1_General_CI_AS-like (LCID 0x0409, sort id 52).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// Every ERROR token names this fixed server, where SQL Server gives its own instance name.
        /// </summary>
        public const string ServerName = "SqlServerStandIn";
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        readonly Stream _stream;
        readonly ushort _spid;
        byte[] _packet;
        int _pos = 8;
        byte _packetId = 1;

        public TdsWriter(Stream stream, ushort spid, int packetSize)
        {
            _stream = stream;
            _spid = spid;
            _packet = new byte[packetSize];
        }

        /// <summary>Negotiated packet size; takes effect with the next message.</summary>
        public int PacketSize
        {
            set { _packet = new byte[value]; }
        }

        // ---- raw bytes ----

        public void WriteByte(byte b)
        {
            if (_pos == _packet.Length) SendPacket(false);
            _packet[_pos++] = b;
        }

        public void WriteBytes(byte[] data)
        {
            int offset = 0, count = data.Length;
            while (count > 0)
            {
                if (_pos == _packet.Length) SendPacket(false);
                int n = Math.Min(count, _packet.Length - _pos);
                Buffer.BlockCopy(data, offset, _packet, _pos, n);
                _pos += n; offset += n; count -= n;
            }
        }

        public void WriteUInt16(int v) { WriteByte((byte)v); WriteByte((byte)(v >> 8)); }
        public void WriteInt32(int v) { for (int i = 0; i < 4; i++) WriteByte((byte)(v >> (8 * i))); }
        public void WriteInt64(long v) { for (int i = 0; i < 8; i++) WriteByte((byte)(v >> (8 * i))); }

        /// <summary>Sends what is buffered as the last packet of the message.</summary>
        public void EndMessage() { SendPacket(true); }

        void SendPacket(bool last)
        {
            _packet[0] = 0x04;                       // tabular result
            _packet[1] = (byte)(last ? 0x01 : 0x00); // EOM
            _packet[2] = (byte)(_pos >> 8);
            _packet[3] = (byte)_pos;
            _packet[4] = (byte)(_spid >> 8);
            _packet[5] = (byte)_spid;
            _packet[6] = _packetId++;
            _packet[7] = 0;
            _stream.Write(_packet, 0, _pos);
            if (last) _stream.Flush();
            _pos = 8;
        }

        /// <summary>Sends a whole message that is not a token stream (the PRELOGIN answer).</summary>
        public void WriteMessage(byte[] payload)
        {
            WriteBytes(payload);
            EndMessage();
        }

        // ---- tokens ----

        void WriteTokenWithLength(byte token, byte[] body)
        {
            WriteByte(token);
            WriteUInt16(body.Length);
            WriteBytes(body);
        }

        /// <summary>B_VARCHAR: one byte of character count, then UTF-16LE.</summary>
        static byte[] BVarCharBytes(string s)
        {
            var b = new byte[1 + 2 * s.Length];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        /// <summary>ENVCHANGE whose values are B_VARCHAR (database 1, packet size 4).</summary>
        public void EnvChangeString(byte type, string newValue, string oldValue)
        {
            WriteTokenWithLength(TdsToken.EnvChange, Concat(new[] { type }, BVarCharBytes(newValue), BVarCharBytes(oldValue)));
        }

        /// <summary>ENVCHANGE whose values are B_VARBYTE (collation 7, transactions 8/9/10, reset ack 18).</summary>
        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            newValue = newValue ?? new byte[0];
            oldValue = oldValue ?? new byte[0];
            WriteTokenWithLength(TdsToken.EnvChange,
                Concat(new[] { type, (byte)newValue.Length }, newValue, new[] { (byte)oldValue.Length }, oldValue));
        }

        public void LoginAck(string progName, byte major, byte minor, ushort build)
        {
            // LOGINACK claims TDS 7.4 whatever version the client asked for in LOGIN7, whereas SQL
            // Server answers with a version that both it and the client support.
            WriteTokenWithLength(TdsToken.LoginAck, Concat(
                new byte[] { 1, 0x74, 0x00, 0x00, 0x04 },  // interface SQL_TSQL; TDS 7.4
                BVarCharBytes(progName),
                new[] { major, minor, (byte)(build >> 8), (byte)build }));
        }

        /// <summary>ERROR (0xAA) of class 16.</summary>
        public void Error(int number, string text)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(number);
            w.Write((byte)1);  // state
            w.Write((byte)16); // class
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            w.Write(BVarCharBytes(ServerName));
            w.Write(BVarCharBytes(""));  // procedure
            w.Write(1);                  // line
            w.Flush();
            WriteTokenWithLength(TdsToken.Error, ms.ToArray());
        }

        public void Done(ushort status, ushort curCmd, long rowCount)
        {
            WriteByte(TdsToken.Done);
            WriteUInt16(status);
            WriteUInt16(curCmd);
            WriteInt64(rowCount);
        }

        // ---- result sets ----

        static bool IsMax(ColumnInfo c)
        {
            if (c.Kind == SqlKind.VarBinary) return c.MaxLength < 0 || c.MaxLength > 8000;
            return c.MaxLength < 0 || c.MaxLength > 4000;
        }

        public void ColMetadata(IList<ColumnInfo> columns)
        {
            WriteByte(TdsToken.ColMetadata);
            WriteUInt16(columns.Count);
            foreach (var c in columns)
            {
                WriteInt32(0); // UserType
                int flags = 0;
                if (c.Nullable) flags |= 0x01;
                if (c.Identity) flags |= 0x10; else flags |= 0x04; // identity: read-only; others read/write
                WriteUInt16(flags);
                switch (c.Kind)
                {
                    case SqlKind.NVarChar:
                        WriteByte(TdsType.NVarChar);
                        WriteUInt16(IsMax(c) ? 0xFFFF : Math.Max(1, c.MaxLength) * 2);
                        WriteBytes(Collation);
                        break;
                    case SqlKind.Int: WriteByte(TdsType.IntN); WriteByte(4); break;
                    case SqlKind.BigInt: WriteByte(TdsType.IntN); WriteByte(8); break;
                    case SqlKind.Bit: WriteByte(TdsType.BitN); WriteByte(1); break;
                    case SqlKind.Decimal:
                        WriteByte(TdsType.DecimalN);
                        // Decimal columns are always described with the 17-byte length whatever
                        // their precision, and WriteValue writes every value at that length, while
                        // SQL Server uses 5, 9, 13 or 17 bytes depending on precision.
                        WriteByte(17);
                        WriteByte(DecimalPrecision(c));
                        WriteByte(DecimalScale(c));
                        break;
                    case SqlKind.DateTime: WriteByte(TdsType.DateTimN); WriteByte(8); break;
                    case SqlKind.UniqueIdentifier: WriteByte(TdsType.Guid); WriteByte(16); break;
                    case SqlKind.VarBinary:
                        WriteByte(TdsType.BigVarBinary);
                        WriteUInt16(IsMax(c) ? 0xFFFF : Math.Max(1, c.MaxLength));
                        break;
                }
                WriteBytes(BVarCharBytes(c.Name));
            }
        }

        static byte DecimalPrecision(ColumnInfo c) { return (byte)Math.Min(38, Math.Max(1, (int)c.Precision)); }
        static byte DecimalScale(ColumnInfo c) { return (byte)Math.Min(DecimalPrecision(c), c.Scale); }

        /// <summary>ROW token. All values are converted first, so a value that does not fit its column
        /// throws before any byte of the row is written.</summary>
        public void Row(IList<ColumnInfo> columns, object[] values)
        {
            var coerced = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
                coerced[i] = values[i] == null ? null : Coerce(columns[i], values[i]);
            WriteByte(TdsToken.Row);
            for (int i = 0; i < columns.Count; i++) WriteValue(columns[i], coerced[i]);
        }

        /// <summary>The value as what WriteValue writes for the column's kind: byte[] (UTF-16 for strings), long,
        /// bool, SqlDecimal, DateTime, Guid.</summary>
        static object Coerce(ColumnInfo c, object v)
        {
            switch (c.Kind)
            {
                case SqlKind.NVarChar: return Encoding.Unicode.GetBytes((string)v);
                case SqlKind.VarBinary: return (byte[])v;
                case SqlKind.Int:
                case SqlKind.BigInt: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case SqlKind.Bit: return (bool)v;
                case SqlKind.Decimal: return ToSqlDecimal(c, (decimal)v);
                case SqlKind.UniqueIdentifier: return (Guid)v;
                default: return (DateTime)v;
            }
        }

        void WriteValue(ColumnInfo c, object v)
        {
            switch (c.Kind)
            {
                case SqlKind.NVarChar:
                case SqlKind.VarBinary:
                    {
                        var bytes = (byte[])v;
                        if (IsMax(c))
                        {
                            if (bytes == null) WriteInt64(-1); // PLP_NULL
                            else WritePlp(bytes);
                        }
                        else if (bytes == null) WriteUInt16(0xFFFF);
                        else { WriteUInt16(bytes.Length); WriteBytes(bytes); }
                        return;
                    }
            }
            if (v == null) { WriteByte(0); return; } // nullable fixed-size types: zero length
            switch (c.Kind)
            {
                case SqlKind.Int: WriteByte(4); WriteInt32((int)(long)v); return;
                case SqlKind.BigInt: WriteByte(8); WriteInt64((long)v); return;
                case SqlKind.Bit: WriteByte(1); WriteByte((byte)((bool)v ? 1 : 0)); return;
                case SqlKind.Decimal:
                    {
                        var sd = (SqlDecimal)v;
                        int[] data = sd.Data;
                        WriteByte(17);
                        WriteByte((byte)(sd.IsPositive ? 1 : 0));
                        for (int i = 0; i < 4; i++) WriteInt32(data[i]);
                        return;
                    }
                case SqlKind.DateTime:
                    {
                        // days since 1900-01-01 and 1/300 seconds since midnight
                        var d = (DateTime)v;
                        int days = (d.Date - SqlEpoch).Days;
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
                        if (ticks >= 300L * 86400) { days++; ticks = 0; }
                        WriteByte(8); WriteInt32(days); WriteInt32((int)ticks);
                        return;
                    }
                case SqlKind.UniqueIdentifier: WriteByte(16); WriteBytes(((Guid)v).ToByteArray()); return;
            }
        }

        static SqlDecimal ToSqlDecimal(ColumnInfo c, decimal d)
        {
            byte p = DecimalPrecision(c), s = DecimalScale(c);
            try { return SqlDecimal.ConvertToPrecScale(new SqlDecimal(d), p, s); }
            catch (Exception e) when (e is SqlTypeException || e is OverflowException)
            {
                return SqlDecimal.ConvertToPrecScale(new SqlDecimal(d), 38, s); // more digits than the column says
            }
        }

        /// <summary>PLP value (nvarchar(max), varbinary(max)): total length, one chunk, terminator.</summary>
        void WritePlp(byte[] bytes)
        {
            WriteInt64(bytes.Length);
            if (bytes.Length > 0)
            {
                WriteInt32(bytes.Length);
                WriteBytes(bytes);
            }
            WriteInt32(0);
        }
    }
}
