// SQL Server stand-in, TDS side: reads client messages (one or more packets up to EOM) and decodes
// what is in them: integers, strings, TYPE_INFO and values (used by RPC parameters and bulk load).
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    static class TdsPacketType
    {
        public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7, TransactionManager = 14,
            Login7 = 16, PreLogin = 18;
    }

    sealed class TdsMessage
    {
        public byte Type;
        /// <summary>Status of the first packet (RESETCONNECTION 0x08 / RESETCONNECTIONSKIPTRAN 0x10 are set there).</summary>
        public byte Status;
        public byte[] Data;
    }

    /// <summary>A malformed or unsupported client message.</summary>
    sealed class TdsProtocolException : Exception
    {
        public TdsProtocolException(string message) : base(message) { }
    }

    /// <summary>A column or parameter type as described by TYPE_INFO.</summary>
    sealed class TdsTypeInfo
    {
        public byte Type;
        /// <summary>Declared length: byte-, ushort- or long-length types; 0xFFFF for PLP (max) types.</summary>
        public int MaxLength;
        public byte Precision, Scale;
        public byte[] Collation;
        public bool IsPlp { get { return MaxLength == 0xFFFF && (Type == TdsType.BigVarBinary || Type == TdsType.BigVarChar || Type == TdsType.NVarChar); } }
        public bool IsLong { get { return Type == TdsType.Text || Type == TdsType.NText || Type == TdsType.Image; } }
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
                if (length < 8) throw new TdsProtocolException("bad packet length " + length);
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

        public TdsReader(byte[] data, int pos = 0) { _data = data; _pos = pos; }

        public int Position { get { return _pos; } set { _pos = value; } }
        public bool AtEnd { get { return _pos >= _data.Length; } }
        public int Remaining { get { return _data.Length - _pos; } }

        void Need(int n)
        {
            if (n < 0 || _pos + n > _data.Length) throw new TdsProtocolException("message ends early");
        }

        public byte ReadByte() { Need(1); return _data[_pos++]; }
        public byte PeekByte() { Need(1); return _data[_pos]; }
        public ushort ReadUInt16() { Need(2); var v = (ushort)(_data[_pos] | (_data[_pos + 1] << 8)); _pos += 2; return v; }
        public int ReadInt32() { Need(4); var v = BitConverter.ToInt32(_data, _pos); _pos += 4; return v; }
        public uint ReadUInt32() { return (uint)ReadInt32(); }
        public long ReadInt64() { Need(8); var v = BitConverter.ToInt64(_data, _pos); _pos += 8; return v; }
        public byte[] ReadBytes(int n) { Need(n); var b = new byte[n]; Buffer.BlockCopy(_data, _pos, b, 0, n); _pos += n; return b; }
        public void Skip(int n) { Need(n); _pos += n; }
        public string ReadUnicode(int chars) { Need(chars * 2); var s = Encoding.Unicode.GetString(_data, _pos, chars * 2); _pos += chars * 2; return s; }
        public string ReadBVarChar() { return ReadUnicode(ReadByte()); }
        public string ReadUsVarChar() { return ReadUnicode(ReadUInt16()); }

        /// <summary>ALL_HEADERS of SQL batch, RPC and transaction manager requests; returns the transaction descriptor (0 if none).</summary>
        public long ReadAllHeaders()
        {
            int start = _pos;
            int total = ReadInt32();
            if (total < 4 || start + total > _data.Length) throw new TdsProtocolException("bad ALL_HEADERS length " + total);
            long descriptor = 0;
            while (_pos < start + total)
            {
                int hstart = _pos;
                int hlen = ReadInt32();
                ushort htype = ReadUInt16();
                if (htype == 2 && hlen >= 18) descriptor = ReadInt64();
                if (hlen < 6) throw new TdsProtocolException("bad header length " + hlen);
                _pos = hstart + hlen;
            }
            _pos = start + total;
            return descriptor;
        }

        // ---- TYPE_INFO ----

        public TdsTypeInfo ReadTypeInfo()
        {
            var t = new TdsTypeInfo { Type = ReadByte() };
            switch (t.Type)
            {
                // fixed length: no length byte
                case TdsType.Null: t.MaxLength = 0; break;
                case TdsType.Int1: case TdsType.Bit: t.MaxLength = 1; break;
                case TdsType.Int2: t.MaxLength = 2; break;
                case TdsType.Int4: case TdsType.DateTim4: case TdsType.Flt4: case TdsType.Money4: t.MaxLength = 4; break;
                case TdsType.Money: case TdsType.DateTime: case TdsType.Flt8: case TdsType.Int8: t.MaxLength = 8; break;
                // byte length
                case TdsType.Guid: case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.MoneyN:
                case TdsType.DateTimN: case TdsType.VarBinary: case TdsType.Binary:
                    t.MaxLength = ReadByte(); break;
                case TdsType.VarChar: case TdsType.Char:
                    t.MaxLength = ReadByte(); break; // TDS 4.2 types: no collation
                case TdsType.Decimal: case TdsType.Numeric: case TdsType.DecimalN: case TdsType.NumericN:
                    t.MaxLength = ReadByte(); t.Precision = ReadByte(); t.Scale = ReadByte(); break;
                case TdsType.DateN: t.MaxLength = 3; break;
                case TdsType.TimeN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN:
                    t.Scale = ReadByte(); break;
                // ushort length
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    t.MaxLength = ReadUInt16(); break;
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                    t.MaxLength = ReadUInt16(); t.Collation = ReadBytes(5); break;
                // long length
                case TdsType.Text: case TdsType.NText:
                    t.MaxLength = ReadInt32(); t.Collation = ReadBytes(5); break;
                case TdsType.Image:
                    t.MaxLength = ReadInt32(); break;
                default:
                    throw new TdsProtocolException(string.Format("unsupported data type 0x{0:X2}", t.Type));
            }
            return t;
        }

        // ---- values ----

        /// <summary>Reads one value of the given type; returns null for NULL. Values are the IResultSink kinds.
        /// textPointer: text/ntext/image values carry a text pointer and timestamp (ROW, bulk rows) rather than
        /// being just LONGLEN + bytes (RPC parameters).</summary>
        public object ReadValue(TdsTypeInfo t, bool textPointer = false)
        {
            switch (t.Type)
            {
                case TdsType.Null: return null;
                case TdsType.Int1: return ReadByte();
                case TdsType.Bit: return ReadByte() != 0;
                case TdsType.Int2: return (short)ReadUInt16();
                case TdsType.Int4: return ReadInt32();
                case TdsType.Int8: return ReadInt64();
                case TdsType.Flt4: return (double)BitConverter.Int32BitsToSingle(ReadInt32());
                case TdsType.Flt8: return BitConverter.Int64BitsToDouble(ReadInt64());
                case TdsType.Money: return ReadMoney8();
                case TdsType.Money4: return ReadInt32() / 10000m;
                case TdsType.DateTime: return ReadDateTime8();
                case TdsType.DateTim4: return ReadDateTime4();
            }
            if (t.IsPlp) return ReadPlp(t);
            if (t.IsLong)
            {
                if (textPointer)
                {
                    int ptrLen = ReadByte();
                    if (ptrLen == 0) return null;
                    Skip(ptrLen + 8); // text pointer, timestamp
                }
                int n = ReadInt32();
                if (n == -1) return null;
                return Convert(t, ReadBytes(n));
            }
            int len;
            switch (t.Type)
            {
                case TdsType.BigVarBinary: case TdsType.BigBinary: case TdsType.BigVarChar: case TdsType.BigChar:
                case TdsType.NVarChar: case TdsType.NChar:
                    len = ReadUInt16();
                    if (len == 0xFFFF) return null;
                    break;
                default:
                    len = ReadByte();
                    if (len == 0) return null; // byte-length types: 0 is NULL
                    break;
            }
            return Convert(t, ReadBytes(len));
        }

        object ReadPlp(TdsTypeInfo t)
        {
            long total = ReadInt64();
            if (total == -1) return null; // PLP_NULL
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = ReadInt32();
                if (chunk == 0) break;
                ms.Write(ReadBytes(chunk), 0, chunk);
            }
            return Convert(t, ms.ToArray());
        }

        decimal ReadMoney8()
        {
            long hi = (uint)ReadInt32(), lo = (uint)ReadInt32();
            return ((hi << 32) | lo) / 10000m;
        }

        DateTime ReadDateTime8()
        {
            int days = ReadInt32();
            uint ticks = ReadUInt32();
            return SqlEpoch.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300.0));
        }

        DateTime ReadDateTime4()
        {
            ushort days = ReadUInt16(), minutes = ReadUInt16();
            return SqlEpoch.AddDays(days).AddMinutes(minutes);
        }

        /// <summary>Turns the bytes of a variable-length value into the value.</summary>
        static object Convert(TdsTypeInfo t, byte[] b)
        {
            switch (t.Type)
            {
                case TdsType.NVarChar: case TdsType.NChar: case TdsType.NText:
                    return Encoding.Unicode.GetString(b);
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.Text: case TdsType.VarChar: case TdsType.Char:
                    return CodePageOf(t.Collation).GetString(b);
                case TdsType.BigVarBinary: case TdsType.BigBinary: case TdsType.Image: case TdsType.VarBinary: case TdsType.Binary:
                    return b;
                case TdsType.Guid:
                    return new Guid(b);
                case TdsType.IntN:
                    switch (b.Length)
                    {
                        case 1: return b[0];
                        case 2: return BitConverter.ToInt16(b, 0);
                        case 4: return BitConverter.ToInt32(b, 0);
                        case 8: return BitConverter.ToInt64(b, 0);
                    }
                    break;
                case TdsType.BitN:
                    return b[0] != 0;
                case TdsType.FltN:
                    if (b.Length == 4) return (double)BitConverter.ToSingle(b, 0);
                    if (b.Length == 8) return BitConverter.ToDouble(b, 0);
                    break;
                case TdsType.MoneyN:
                    return new TdsReader(b).ReadValue(new TdsTypeInfo { Type = b.Length == 4 ? TdsType.Money4 : TdsType.Money });
                case TdsType.DateTimN:
                    return new TdsReader(b).ReadValue(new TdsTypeInfo { Type = b.Length == 4 ? TdsType.DateTim4 : TdsType.DateTime });
                case TdsType.Decimal: case TdsType.Numeric: case TdsType.DecimalN: case TdsType.NumericN:
                    return ToDecimal(t, b);
                case TdsType.DateN:
                    return new DateTime(1, 1, 1).AddDays(Int24(b, 0));
                case TdsType.TimeN:
                    return new DateTime(1, 1, 1).AddTicks(TimeTicks(b, b.Length, t.Scale)).TimeOfDay;
                case TdsType.DateTime2N:
                    {
                        int tl = b.Length - 3;
                        return new DateTime(1, 1, 1).AddDays(Int24(b, tl)).AddTicks(TimeTicks(b, tl, t.Scale));
                    }
                case TdsType.DateTimeOffsetN:
                    {
                        int tl = b.Length - 5;
                        var utc = new DateTime(1, 1, 1).AddDays(Int24(b, tl)).AddTicks(TimeTicks(b, tl, t.Scale));
                        short offsetMinutes = BitConverter.ToInt16(b, tl + 3);
                        return utc.AddMinutes(offsetMinutes); // local time of the value's offset
                    }
            }
            throw new TdsProtocolException(string.Format("bad value length {0} for type 0x{1:X2}", b.Length, t.Type));
        }

        static int Int24(byte[] b, int at) { return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16); }

        /// <summary>time part of time/datetime2/datetimeoffset: an integer in 10^-scale seconds, 3 to 5 bytes.</summary>
        static long TimeTicks(byte[] b, int len, byte scale)
        {
            long v = 0;
            for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[i];
            for (int s = scale; s < 7; s++) v *= 10;
            for (int s = scale; s > 7; s--) v /= 10;
            return v;
        }

        static object ToDecimal(TdsTypeInfo t, byte[] b)
        {
            bool positive = b[0] != 0;
            var parts = new int[4];
            for (int i = 0; i < 4 && 1 + 4 * i < b.Length; i++) parts[i] = BitConverter.ToInt32(b, 1 + 4 * i);
            var sd = new SqlDecimal(Math.Max(t.Precision, (byte)1), t.Scale, positive, parts[0], parts[1], parts[2], parts[3]);
            try { return sd.Value; }
            catch (OverflowException) { return sd.ToDouble(); }
        }

        static Encoding CodePageOf(byte[] collation)
        {
            int codePage = 1252;
            if (collation != null && collation.Length == 5)
            {
                int lcid = collation[0] | (collation[1] << 8) | ((collation[2] & 0x0F) << 16);
                byte sortId = collation[4];
                if (sortId == 0)
                {
                    switch (lcid & 0xFFFF)
                    {
                        case 0x0804: case 0x1004: codePage = 936; break;  // Chinese_PRC, Singapore
                        case 0x0404: case 0x0C04: case 0x1404: codePage = 950; break; // Chinese_Taiwan, HK, Macao
                        case 0x0411: codePage = 932; break;  // Japanese
                        case 0x0412: codePage = 949; break;  // Korean
                        case 0x0419: case 0x0422: case 0x0423: case 0x0402: codePage = 1251; break; // Cyrillic
                        case 0x0405: case 0x0415: case 0x040E: case 0x041B: codePage = 1250; break; // Central European
                        case 0x0408: codePage = 1253; break;
                        case 0x041F: codePage = 1254; break;
                        case 0x040D: codePage = 1255; break;
                        case 0x0401: codePage = 1256; break;
                        case 0x041E: codePage = 874; break;
                    }
                }
            }
            try { return Encoding.GetEncoding(codePage); }
            catch (Exception) { return Encoding.Latin1; }
        }

        static TdsReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
