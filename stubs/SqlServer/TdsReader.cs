// SQL Server stand-in, TDS side: reads client messages (one or more packets up to EOM) and decodes
// what is in them: integers, strings, TYPE_INFO and values (used by bulk load).
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    static class TdsPacketType
    {
        public const byte SqlBatch = 1, Attention = 6, BulkLoad = 7, TransactionManager = 14;
    }

    sealed class TdsMessage
    {
        public byte Type;
        /// <summary>Status of the first packet (RESETCONNECTION 0x08 / RESETCONNECTIONSKIPTRAN 0x10 are set there).</summary>
        public byte Status;
        public byte[] Data;
    }

    /// <summary>A column type as described by TYPE_INFO.</summary>
    sealed class TdsTypeInfo
    {
        public byte Type;
        /// <summary>Declared length; 0xFFFF for PLP (nvarchar(max), varchar(max)).</summary>
        public int MaxLength;
        public byte Precision, Scale;
    }

    static class TdsMessageReader
    {
        /// <summary>Reads one message; null when the client closed the connection between messages.</summary>
        public static TdsMessage Read(Stream stream)
        {
            var header = new byte[8];
            var data = new MemoryStream();
            TdsMessage msg = null;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                {
                    if (msg == null) return null;
                    throw new EndOfStreamException("connection closed mid-message");
                }
                int length = (header[2] << 8) | header[3];
                if (msg == null) msg = new TdsMessage { Type = header[0], Status = header[1] };
                var body = new byte[length - 8];
                if (!ReadFully(stream, body, body.Length)) throw new EndOfStreamException("connection closed mid-packet");
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            msg.Data = data.ToArray();
            return msg;
        }

        static bool ReadFully(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }
    }

    /// <summary>Cursor over a message payload.</summary>
    sealed class TdsReader
    {
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        readonly byte[] _data;
        int _pos;

        public TdsReader(byte[] data) { _data = data; }

        public bool AtEnd { get { return _pos >= _data.Length; } }
        public int Remaining { get { return _data.Length - _pos; } }

        public byte ReadByte() { return _data[_pos++]; }
        public ushort ReadUInt16() { var v = (ushort)(_data[_pos] | (_data[_pos + 1] << 8)); _pos += 2; return v; }
        public int ReadInt32() { var v = BitConverter.ToInt32(_data, _pos); _pos += 4; return v; }
        public long ReadInt64() { var v = BitConverter.ToInt64(_data, _pos); _pos += 8; return v; }
        public byte[] ReadBytes(int n) { var b = new byte[n]; Buffer.BlockCopy(_data, _pos, b, 0, n); _pos += n; return b; }
        public void Skip(int n) { _pos += n; }
        public string ReadUnicode(int chars) { var s = Encoding.Unicode.GetString(_data, _pos, chars * 2); _pos += chars * 2; return s; }
        public string ReadBVarChar() { return ReadUnicode(ReadByte()); }

        /// <summary>Skips ALL_HEADERS of SQL batch and transaction manager requests.</summary>
        public void ReadAllHeaders()
        {
            int start = _pos;
            _pos = start + ReadInt32();
        }

        // ---- TYPE_INFO ----

        /// <summary>The types SqlBulkCopy sends for the columns the stand-in reports for a table (it echoes the
        /// FMTONLY answer): int and bigint as INTN, bit as BITN, decimal as DECIMALN/NUMERICN, datetime as
        /// DATETIMN, uniqueidentifier as GUID, nvarchar(n)/nvarchar(max) as NVARCHAR, varchar as BIGVARCHAR.</summary>
        public TdsTypeInfo ReadTypeInfo()
        {
            var t = new TdsTypeInfo { Type = ReadByte() };
            switch (t.Type)
            {
                case TdsType.IntN: case TdsType.BitN: case TdsType.DateTimN: case TdsType.Guid:
                    t.MaxLength = ReadByte(); break;
                case TdsType.DecimalN: case TdsType.NumericN:
                    t.MaxLength = ReadByte(); t.Precision = ReadByte(); t.Scale = ReadByte(); break;
                case TdsType.NVarChar: case TdsType.BigVarChar:
                    t.MaxLength = ReadUInt16(); Skip(5); break;   // collation
                default: throw new NotSupportedException(string.Format("unsupported data type 0x{0:X2}", t.Type));
            }
            return t;
        }

        // ---- values ----

        /// <summary>Reads one value of the given type: string, int, long, bool, decimal, DateTime, Guid, or null
        /// for NULL.</summary>
        public object ReadValue(TdsTypeInfo t)
        {
            if (t.Type == TdsType.NVarChar || t.Type == TdsType.BigVarChar)
            {
                byte[] bytes;
                if (t.MaxLength == 0xFFFF) bytes = ReadPlp();
                else
                {
                    int n = ReadUInt16();
                    bytes = n == 0xFFFF ? null : ReadBytes(n);
                }
                if (bytes == null) return null;
                // varchar comes in the code page of the collation the stand-in sends (TdsWriter.Collation: 1252)
                return t.Type == TdsType.NVarChar ? Encoding.Unicode.GetString(bytes) : Windows1252.GetString(bytes);
            }
            int len = ReadByte();
            if (len == 0) return null; // byte-length types: 0 is NULL
            switch (t.Type)
            {
                case TdsType.IntN:
                    if (len == 4) return ReadInt32();
                    if (len == 8) return ReadInt64();
                    break;
                case TdsType.BitN:
                    if (len == 1) return ReadByte() != 0;
                    break;
                case TdsType.DateTimN:
                    if (len == 8)
                    {
                        // days since 1900-01-01 and 1/300 seconds since midnight
                        int days = ReadInt32();
                        uint ticks = (uint)ReadInt32();
                        return SqlEpoch.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300.0));
                    }
                    break;
                case TdsType.Guid:
                    if (len == 16) return new Guid(ReadBytes(16));
                    break;
                case TdsType.DecimalN: case TdsType.NumericN:
                    {
                        var b = ReadBytes(len);
                        var parts = new int[4];
                        for (int i = 0; i < 4 && 1 + 4 * i < b.Length; i++) parts[i] = BitConverter.ToInt32(b, 1 + 4 * i);
                        return new SqlDecimal(Math.Max(t.Precision, (byte)1), t.Scale, b[0] != 0, parts[0], parts[1], parts[2], parts[3]).Value;
                    }
            }
            throw new NotSupportedException(string.Format("bad value length {0} for type 0x{1:X2}", len, t.Type));
        }

        byte[] ReadPlp()
        {
            long total = ReadInt64();
            if (total == -1) return null; // PLP_NULL
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = ReadInt32();
                if (chunk == 0) break;
                ms.Write(_data, _pos, chunk);
                _pos += chunk;
            }
            return ms.ToArray();
        }

        static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
    }
}
