// SQL Server stand-in, TDS side: one client connection. PRELOGIN (no encryption), LOGIN7 (any
// user; the database opens a Session), then requests until the client goes: SQL batches,
// transaction manager requests, attention, bulk load.
// Everything a request returns comes from the Session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    sealed class TdsConnection
    {
        const byte EnvDatabase = 1, EnvPacketSize = 4, EnvCollation = 7, EnvBeginTran = 8, EnvCommitTran = 9,
            EnvRollbackTran = 10, EnvResetAck = 18;
        const int DefaultPacketSize = 4096;

        readonly TcpClient _client;
        readonly string _pg;
        readonly int _id;
        Stream _stream;
        TdsWriter _w;
        Session _session;
        long _txId;           // descriptor of the transaction the client was told about; 0 = none
        long _lastTxId;
        TdsBulkTarget _pendingBulk;

        public TdsConnection(TcpClient client, string pgConnectionString, int id)
        {
            _client = client;
            _pg = pgConnectionString;
            _id = id;
        }

        void Log(string text) { Console.Error.WriteLine("[conn {0}] {1}", _id, text); }

        public void Run()
        {
            try
            {
                _client.NoDelay = true;
                _stream = _client.GetStream();
                _w = new TdsWriter(_stream, (ushort)(50 + _id % 30000), DefaultPacketSize);
                if (TdsMessageReader.Read(_stream) == null) return;
                PreLogin();
                var msg = TdsMessageReader.Read(_stream);
                if (msg == null) return;
                Login(msg);
                while ((msg = TdsMessageReader.Read(_stream)) != null) Dispatch(msg);
            }
            catch (IOException) { }
            catch (Exception e) { Log("closing after: " + e); }
            finally
            {
                _session?.Dispose();
                _client.Close();
            }
        }

        // ---- PRELOGIN ----

        void PreLogin()
        {
            // VERSION 6 bytes, ENCRYPTION 1 (ENCRYPT_NOT_SUP), INSTOPT 1, THREADID 0, MARS 1
            var opts = new (byte token, byte[] value)[]
            {
                (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (3, new byte[0]),
                (4, new byte[] { 0 }),
            };
            // SQL Server can agree to TLS during PRELOGIN. This answer offers ENCRYPT_NOT_SUP and
            // a fixed version whatever the client sent, so the connection stays unencrypted.
            var table = new MemoryStream();
            var values = new MemoryStream();
            int offset = opts.Length * 5 + 1;
            foreach (var (token, value) in opts)
            {
                int at = offset + (int)values.Length;
                table.Write(new[] { token, (byte)(at >> 8), (byte)at, (byte)(value.Length >> 8), (byte)value.Length }, 0, 5);
                values.Write(value, 0, value.Length);
            }
            table.WriteByte(0xFF);
            values.WriteTo(table);
            _w.WriteMessage(table.ToArray());
        }

        // ---- LOGIN7 ----

        void Login(TdsMessage msg)
        {
            // SQL Server checks the login's credentials. Here only the packet size and the
            // database name are read from LOGIN7, any user and password are accepted, and LOGINACK
            // reports the fixed version 13.0.4001.
            var d = msg.Data;
            int packetSize = BitConverter.ToInt32(d, 8);
            int off = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);   // database
            _session = new Session(_pg, Encoding.Unicode.GetString(d, off, 2 * cch));

            _w.EnvChangeString(EnvDatabase, _session.Database, "master");
            _w.EnvChangeBytes(EnvCollation, TdsWriter.Collation, null);
            _w.LoginAck("Microsoft SQL Server", 13, 0, 4001);
            _w.EnvChangeString(EnvPacketSize, packetSize.ToString(), DefaultPacketSize.ToString());
            _w.Done(TdsDone.Final, 0, 0);
            _w.EndMessage();
            // The packet size the client asked for is taken as sent and echoed back unchanged,
            // whereas SQL Server can answer with its own configured size.
            _w.PacketSize = packetSize;
        }

        // ---- requests ----

        void Dispatch(TdsMessage msg)
        {
            var bulk = _pendingBulk;
            _pendingBulk = null;
            // Other packet types get no answer at all, RPC requests among them, whereas SQL Server
            // executes RPC requests.
            switch (msg.Type)
            {
                case TdsPacketType.SqlBatch: SqlBatch(msg); break;
                case TdsPacketType.TransactionManager: TransactionManager(msg); break;
                case TdsPacketType.BulkLoad: BulkLoad(msg, bulk); break;
                // Attention only gets its DONE_ATTN acknowledgement. A request here finishes
                // before the next message is read, so nothing is cancelled.
                case TdsPacketType.Attention:
                    _w.Done(TdsDone.Attn, 0, 0);
                    _w.EndMessage();
                    break;
            }
        }

        /// <summary>Runs one request: optional connection reset, the body, then the environment changes
        /// (transaction begun/ended) and the closing DONE.</summary>
        void Request(TdsMessage msg, Action<TdsResultSink> body, byte txEndKind = 0)
        {
            var sink = new TdsResultSink(_w);
            bool failed = false;
            try
            {
                bool reset = (msg.Status & 0x08) != 0;
                if ((msg.Status & 0x10) != 0) reset = !_session.InTransaction; // RESETCONNECTIONSKIPTRAN: keep a transaction
                if (reset)
                {
                    _session.Reset();
                    _w.EnvChangeBytes(EnvResetAck, null, null);
                    SyncState(false, EnvRollbackTran);
                }
                body(sink);
            }
            catch (Exception e)
            {
                failed = true;
                sink.Flush(true);
                var t = e as TSqlException;
                if (t == null) Log("request failed: " + e);
                _w.Error(t != null ? t.Number : 50000, t != null ? t.Message : "SQL Server stand-in: " + e.GetType().Name + ": " + e.Message);
            }
            SyncState(failed, txEndKind);
            if (failed) _w.Done(TdsDone.Error, 0, 0);
            else sink.Finish();
            _w.EndMessage();
        }

        /// <summary>Tells the client what changed in the Session: transaction begun or ended.</summary>
        void SyncState(bool failed, byte txEndKind)
        {
            bool inTx = _session.InTransaction;
            if (_txId != 0 && !inTx)
            {
                // a failed request that ended the transaction rolled it back (even a failed COMMIT)
                byte kind = failed ? EnvRollbackTran : txEndKind != 0 ? txEndKind : EnvCommitTran;
                _w.EnvChangeBytes(kind, null, BitConverter.GetBytes(_txId));
                _txId = 0;
            }
            if (_txId == 0 && inTx)
            {
                _txId = ++_lastTxId;
                _w.EnvChangeBytes(EnvBeginTran, BitConverter.GetBytes(_txId), null);
            }
        }

        void SqlBatch(TdsMessage msg)
        {
            Request(msg, sink =>
            {
                var r = new TdsReader(msg.Data);
                r.ReadAllHeaders();
                string sql = r.ReadUnicode(r.Remaining / 2);
                TdsBulkTarget target;
                // The insert bulk statement is answered without checking its table or columns.
                // They are first used when the BULK LOAD rows reach Session.BulkInsert.
                if (TdsBulk.TryParseInsertBulk(sql, out target))
                {
                    _pendingBulk = target;
                    return;
                }
                _session.ExecuteBatch(sql, sink);
            });
        }

        void BulkLoad(TdsMessage msg, TdsBulkTarget target)
        {
            Request(msg, sink =>
            {
                long n = _session.BulkInsert(target.Table, target.Columns, TdsBulk.ReadRows(msg.Data));
                sink.RowCount(n, TdsDone.CmdBulkInsert);
            });
        }

        // ---- transaction manager ----

        const ushort TmBeginXact = 5, TmCommitXact = 7, TmRollbackXact = 8;

        void TransactionManager(TdsMessage msg)
        {
            var r = new TdsReader(msg.Data);
            r.ReadAllHeaders();
            ushort request = r.ReadUInt16();
            byte endKind = request == TmCommitXact ? EnvCommitTran : request == TmRollbackXact ? EnvRollbackTran : (byte)0;
            Request(msg, sink =>
            {
                switch (request)
                {
                    case TmBeginXact: _session.BeginTransaction(); return;
                    case TmCommitXact: _session.Commit(); return;
                    case TmRollbackXact: _session.Rollback(); return;
                    default: throw new TSqlException("The SQL Server stand-in does not support transaction manager request " + request + ".");
                }
            }, endKind);
        }
    }

    /// <summary>Sends what a batch produces. Each statement's DONE is held back until the next
    /// statement (or the end) shows whether DONE_MORE belongs on it.</summary>
    sealed class TdsResultSink : IResultSink
    {
        readonly TdsWriter _w;
        bool _pending;
        ushort _pendingCmd;
        long _pendingCount;

        public TdsResultSink(TdsWriter w)
        {
            _w = w;
        }

        public void ResultSet(IList<ColumnInfo> columns, IEnumerable<object[]> rows)
        {
            Flush(true);
            _w.ColMetadata(columns);
            long n = 0;
            foreach (var row in rows) { _w.Row(columns, row); n++; }
            Hold(TdsDone.CmdSelect, n);
        }

        public void RowCount(long count) { RowCount(count, TdsDone.CmdInsert); }

        public void RowCount(long count, ushort curCmd)
        {
            Flush(true);
            Hold(curCmd, count);
        }

        void Hold(ushort cmd, long count)
        {
            _pending = true;
            _pendingCmd = cmd;
            _pendingCount = count;
        }

        /// <summary>Writes the held DONE, with DONE_MORE if more follows.</summary>
        public void Flush(bool more)
        {
            if (!_pending) return;
            _w.Done((ushort)(TdsDone.Count | (more ? TdsDone.More : 0)), _pendingCmd, _pendingCount);
            _pending = false;
        }

        /// <summary>End of a successful batch: the last statement's DONE is the final one.</summary>
        public void Finish()
        {
            if (_pending) Flush(false);
            else _w.Done(TdsDone.Final, 0, 0);
        }
    }
}
