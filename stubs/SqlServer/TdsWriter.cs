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
    /// <summary>The client went away while we were writing to it.</summary>
    sealed class TdsClientGoneException : Exception
    {
        public TdsClientGoneException(Exception inner) : base("client disconnected", inner) { }
    }

    static class TdsToken
    {
        public const byte ColMetadata = 0x81, Error = 0xAA, Info = 0xAB, LoginAck = 0xAD, Row = 0xD1, NbcRow = 0xD2,
            EnvChange = 0xE3, ReturnStatus = 0x79, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    }

    static class TdsDone
    {
        public const ushort Final = 0x00, More = 0x01, Error = 0x02, InXact = 0x04, Count = 0x10, Attn = 0x20;
        // DONE CurCmd values: SqlClient only adds a DONE's count to RecordsAffected when CurCmd is not SELECT.
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdBulkInsert = 0xF0;
    }

    /// <summary>Data types of the TDS TYPE_INFO.</summary>
    static class TdsType
    {
        public const byte Null = 0x1F, Image = 0x22, Text = 0x23, Guid = 0x24, VarBinary = 0x25, IntN = 0x26, VarChar = 0x27,
            DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, Binary = 0x2D, Char = 0x2F,
            Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Decimal = 0x37, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C,
            DateTime = 0x3D, Flt8 = 0x3E, Numeric = 0x3F, SsVariant = 0x62, NText = 0x63, BitN = 0x68, DecimalN = 0x6A,
            NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, Money4 = 0x7A, Int8 = 0x7F,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Udt = 0xF0, Xml = 0xF1;
    }

    sealed class TdsWriter
    {
        /// <summary>The collation sent at login and with every string column: Latin1_General_CI_AS-like (LCID 0x0409, sort id 52).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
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
            get { return _packet.Length; }
            set { if (_pos != 8) throw new InvalidOperationException("packet size changed mid-message"); _packet = new byte[value]; }
        }

        // ---- raw bytes ----

        public void WriteByte(byte b)
        {
            if (_pos == _packet.Length) SendPacket(false);
            _packet[_pos++] = b;
        }

        public void WriteBytes(byte[] data) { WriteBytes(data, 0, data.Length); }

        public void WriteBytes(byte[] data, int offset, int count)
        {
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
        public void WriteUnicode(string s) { WriteBytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>B_VARCHAR: one byte of character count, then UTF-16LE.</summary>
        public void WriteBVarChar(string s)
        {
            s = s ?? "";
            if (s.Length > 255) s = s.Substring(0, 255);
            WriteByte((byte)s.Length);
            WriteUnicode(s);
        }

        /// <summary>US_VARCHAR: two bytes of character count, then UTF-16LE.</summary>
        public void WriteUsVarChar(string s)
        {
            s = s ?? "";
            if (s.Length > 65535) s = s.Substring(0, 65535);
            WriteUInt16(s.Length);
            WriteUnicode(s);
        }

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
            try
            {
                _stream.Write(_packet, 0, _pos);
                if (last) _stream.Flush();
            }
            catch (IOException e) { throw new TdsClientGoneException(e); }
            catch (ObjectDisposedException e) { throw new TdsClientGoneException(e); }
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

        static byte[] BVarCharBytes(string s)
        {
            s = s ?? "";
            if (s.Length > 255) s = s.Substring(0, 255);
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

        /// <summary>ENVCHANGE whose values are B_VARCHAR (database 1, language 2, packet size 4).</summary>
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
            WriteTokenWithLength(TdsToken.LoginAck, Concat(
                new byte[] { 1, 0x74, 0x00, 0x00, 0x04 },  // interface SQL_TSQL; TDS 7.4
                BVarCharBytes(progName),
                new[] { major, minor, (byte)(build >> 8), (byte)build }));
        }

        /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
        public void Message(byte token, int number, byte state, byte @class, string text, string procName, int line)
        {
            text = text ?? "";
            if (text.Length > 32000) text = text.Substring(0, 32000);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(number);
            w.Write(state);
            w.Write(@class);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            w.Write(BVarCharBytes(ServerName));
            w.Write(BVarCharBytes(procName));
            w.Write(line);
            w.Flush();
            WriteTokenWithLength(token, ms.ToArray());
        }

        public void Done(byte token, ushort status, ushort curCmd, long rowCount)
        {
            WriteByte(token);
            WriteUInt16(status);
            WriteUInt16(curCmd);
            WriteInt64(rowCount);
        }

        public void ReturnStatus(int value)
        {
            WriteByte(TdsToken.ReturnStatus);
            WriteInt32(value);
        }

        // ---- result sets ----

        static bool IsMax(ColumnInfo c)
        {
            if (c.Kind == SqlKind.VarBinary) return c.MaxLength < 0 || c.MaxLength > 8000;
            return c.MaxLength < 0 || c.MaxLength > 4000;
        }

        public void ColMetadata(IList<ColumnInfo> columns)
        {
            foreach (var c in columns) // check before writing: a half-written token would garble the stream
                if (c == null || !Enum.IsDefined(typeof(SqlKind), c.Kind))
                    throw new NotSupportedException("result column type " + (c == null ? "null" : c.Kind.ToString()));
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
                    case SqlKind.VarChar:
                        WriteByte(TdsType.NVarChar);
                        WriteUInt16(IsMax(c) ? 0xFFFF : Math.Max(1, c.MaxLength) * 2);
                        WriteBytes(Collation);
                        break;
                    case SqlKind.Int: WriteByte(TdsType.IntN); WriteByte(4); break;
                    case SqlKind.BigInt: WriteByte(TdsType.IntN); WriteByte(8); break;
                    case SqlKind.SmallInt: WriteByte(TdsType.IntN); WriteByte(2); break;
                    case SqlKind.TinyInt: WriteByte(TdsType.IntN); WriteByte(1); break;
                    case SqlKind.Bit: WriteByte(TdsType.BitN); WriteByte(1); break;
                    case SqlKind.Decimal:
                        WriteByte(TdsType.DecimalN);
                        WriteByte(17);
                        WriteByte(DecimalPrecision(c));
                        WriteByte(DecimalScale(c));
                        break;
                    case SqlKind.Float: WriteByte(TdsType.FltN); WriteByte(8); break;
                    case SqlKind.DateTime: WriteByte(TdsType.DateTimN); WriteByte(8); break;
                    case SqlKind.UniqueIdentifier: WriteByte(TdsType.Guid); WriteByte(16); break;
                    case SqlKind.VarBinary:
                        WriteByte(TdsType.BigVarBinary);
                        WriteUInt16(IsMax(c) ? 0xFFFF : Math.Max(1, c.MaxLength));
                        break;
                    default: throw new NotSupportedException("column type " + c.Kind);
                }
                WriteBVarChar(c.Name ?? "");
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
            {
                object v = values != null && i < values.Length ? values[i] : null;
                try { coerced[i] = v == null || v is DBNull ? null : Coerce(columns[i], v); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException || e is SqlTypeException)
                {
                    throw new TSqlException(string.Format("Conversion failed when converting the value '{0}' ({1}) of column '{2}' to {3}.",
                        v, v.GetType().Name, columns[i].Name, columns[i].Kind), 245, 16);
                }
            }
            WriteByte(TdsToken.Row);
            for (int i = 0; i < columns.Count; i++) WriteValue(columns[i], coerced[i]);
        }

        /// <summary>The value as what WriteValue writes for the column's kind: byte[] (UTF-16 for strings), long,
        /// bool, double, SqlDecimal, DateTime, Guid.</summary>
        static object Coerce(ColumnInfo c, object v)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (c.Kind)
            {
                case SqlKind.NVarChar:
                case SqlKind.VarChar:
                    {
                        string s = v as string ?? (v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff", inv)
                            : v is byte[] raw ? Encoding.UTF8.GetString(raw) : Convert.ToString(v, inv));
                        if (!IsMax(c) && s.Length > 4000) s = s.Substring(0, 4000); // a non-max value has a USHORT byte length
                        return Encoding.Unicode.GetBytes(s);
                    }
                case SqlKind.VarBinary:
                    {
                        var bytes = v as byte[] ?? (v is Guid g ? g.ToByteArray() : Encoding.UTF8.GetBytes(Convert.ToString(v, inv)));
                        if (!IsMax(c) && bytes.Length > 8000) Array.Resize(ref bytes, 8000);
                        return bytes;
                    }
                case SqlKind.Int: return (long)Convert.ToInt32(v, inv);
                case SqlKind.BigInt: return Convert.ToInt64(v, inv);
                case SqlKind.SmallInt: return (long)Convert.ToInt16(v, inv);
                case SqlKind.TinyInt: return (long)Convert.ToByte(v, inv);
                case SqlKind.Bit: return ToBool(v);
                case SqlKind.Float: return Convert.ToDouble(v, inv);
                case SqlKind.Decimal: return ToSqlDecimal(c, v);
                case SqlKind.DateTime: return v is DateTimeOffset dto ? dto.DateTime : Convert.ToDateTime(v, inv);
                case SqlKind.UniqueIdentifier: return v is Guid gg ? gg : v is byte[] gb ? new Guid(gb) : Guid.Parse(Convert.ToString(v, inv));
                default: throw new NotSupportedException("column type " + c.Kind);
            }
        }

        void WriteValue(ColumnInfo c, object v)
        {
            switch (c.Kind)
            {
                case SqlKind.NVarChar:
                case SqlKind.VarChar:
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
                case SqlKind.SmallInt: WriteByte(2); WriteUInt16((int)(long)v); return;
                case SqlKind.TinyInt: WriteByte(1); WriteByte((byte)(long)v); return;
                case SqlKind.Bit: WriteByte(1); WriteByte((byte)((bool)v ? 1 : 0)); return;
                case SqlKind.Float: WriteByte(8); WriteInt64(BitConverter.DoubleToInt64Bits((double)v)); return;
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
                default: throw new NotSupportedException("column type " + c.Kind);
            }
        }

        static bool ToBool(object v)
        {
            if (v is bool b) return b;
            if (v is string s) return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
        }

        static SqlDecimal ToSqlDecimal(ColumnInfo c, object v)
        {
            decimal d = v is decimal dd ? dd : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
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
