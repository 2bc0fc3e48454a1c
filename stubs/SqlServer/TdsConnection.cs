// SQL Server stand-in, TDS side: one client connection. PRELOGIN (no encryption), LOGIN7 (any
// user; the database opens a Session), then requests until the client goes: SQL batches, RPC
// (sp_executesql, sp_reset_connection), transaction manager requests, attention, bulk load.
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
        readonly bool _trace;
        Stream _stream;
        TdsWriter _w;
        Session _session;
        string _sentDatabase;
        long _txId;           // descriptor of the transaction the client was told about; 0 = none
        long _lastTxId;
        TdsBulkTarget _pendingBulk;

        public TdsConnection(TcpClient client, string pgConnectionString, int id, bool trace)
        {
            _client = client;
            _pg = pgConnectionString;
            _id = id;
            _trace = trace;
        }

        void Log(string text) { Console.Error.WriteLine("[conn {0}] {1}", _id, text); }

        public void Run()
        {
            try
            {
                _client.NoDelay = true;
                _stream = _client.GetStream();
                _w = new TdsWriter(_stream, (ushort)(50 + _id % 30000), DefaultPacketSize);
                var msg = TdsMessageReader.Read(_stream);
                if (msg == null) return;
                if (msg.Type == TdsPacketType.PreLogin)
                {
                    PreLogin(msg);
                    msg = TdsMessageReader.Read(_stream);
                    if (msg == null) return;
                }
                if (msg.Type != TdsPacketType.Login7) { Log("expected LOGIN7, got packet type " + msg.Type); return; }
                if (!Login(msg)) return;
                while ((msg = TdsMessageReader.Read(_stream)) != null) Dispatch(msg);
            }
            catch (TdsClientGoneException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Log("closing after: " + e); }
            finally
            {
                try { if (_session != null) _session.Dispose(); } catch (Exception e) { Log("session dispose: " + e.Message); }
                _client.Close();
                if (_trace) Log("closed");
            }
        }

        // ---- PRELOGIN ----

        void PreLogin(TdsMessage msg)
        {
            // Option table: token, offset (BE), length (BE) ... 0xFF. We only look at ENCRYPTION (1).
            var d = msg.Data;
            byte clientEncrypt = 2;
            for (int i = 0; i + 5 <= d.Length && d[i] != 0xFF; i += 5)
            {
                int off = (d[i + 1] << 8) | d[i + 2], len = (d[i + 3] << 8) | d[i + 4];
                if (d[i] == 1 && len >= 1 && off < d.Length) clientEncrypt = d[off];
            }
            if (_trace) Log("PRELOGIN encryption=" + clientEncrypt);
            if ((clientEncrypt & 0x0F) == 1 || (clientEncrypt & 0x0F) == 3)
                Log("client asks for encryption; answering ENCRYPT_NOT_SUP (the client will likely refuse)");
            // VERSION 6 bytes, ENCRYPTION 1 (ENCRYPT_NOT_SUP), INSTOPT 1, THREADID 0, MARS 1
            var opts = new (byte token, byte[] value)[]
            {
                (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (3, new byte[0]),
                (4, new byte[] { 0 }),
            };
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

        bool Login(TdsMessage msg)
        {
            var d = msg.Data;
            if (d.Length < 94) throw new TdsProtocolException("LOGIN7 too short");
            int tdsVersion = BitConverter.ToInt32(d, 4);
            int packetSize = BitConverter.ToInt32(d, 8);
            byte optionFlags2 = d[25];
            string Field(int at)
            {
                int off = BitConverter.ToUInt16(d, at), cch = BitConverter.ToUInt16(d, at + 2);
                if (cch == 0 || off + 2 * cch > d.Length) return "";
                return Encoding.Unicode.GetString(d, off, 2 * cch);
            }
            string host = Field(36), user = Field(40), app = Field(48), database = Field(68);
            if (_trace) Log(string.Format("LOGIN7 tds=0x{0:X8} packet={1} host={2} user={3} app={4} database={5}",
                tdsVersion, packetSize, host, user, app, database));
            if (database.Length == 0) database = "master";

            if ((optionFlags2 & 0x80) != 0)
                return LoginFailed(18452, "Login failed. Integrated (SSPI) authentication is not supported by the SQL Server stand-in; use a user name and password.");
            try
            {
                _session = new Session(_pg, database);
            }
            catch (Exception e)
            {
                Log("cannot open database " + database + ": " + e.Message);
                var t = e as TSqlException;
                return LoginFailed(t != null ? t.Number : 4060,
                    string.Format("Cannot open database \"{0}\" requested by the login. The login failed. ({1})", database, e.Message));
            }

            if (packetSize <= 0) packetSize = DefaultPacketSize;
            packetSize = Math.Max(512, Math.Min(32767, packetSize));
            _sentDatabase = _session.Database ?? database;
            _w.EnvChangeString(EnvDatabase, _sentDatabase, "master");
            _w.EnvChangeBytes(EnvCollation, TdsWriter.Collation, null);
            _w.LoginAck("Microsoft SQL Server", 13, 0, 4001);
            _w.EnvChangeString(EnvPacketSize, packetSize.ToString(), DefaultPacketSize.ToString());
            _w.Done(TdsToken.Done, TdsDone.Final, 0, 0);
            _w.EndMessage();
            _w.PacketSize = packetSize;
            return true;
        }

        bool LoginFailed(int number, string text)
        {
            _w.Message(TdsToken.Error, number, 1, 14, text, "", 1);
            _w.Done(TdsToken.Done, TdsDone.Error, 0, 0);
            _w.EndMessage();
            return false;
        }

        // ---- requests ----

        void Dispatch(TdsMessage msg)
        {
            var bulk = _pendingBulk;
            _pendingBulk = null;
            switch (msg.Type)
            {
                case TdsPacketType.SqlBatch: SqlBatch(msg); break;
                case TdsPacketType.Rpc: Rpc(msg); break;
                case TdsPacketType.TransactionManager: TransactionManager(msg); break;
                case TdsPacketType.BulkLoad: BulkLoad(msg, bulk); break;
                case TdsPacketType.Attention:
                    if (_trace) Log("ATTENTION");
                    _w.Done(TdsToken.Done, TdsDone.Attn, 0, 0);
                    _w.EndMessage();
                    break;
                default:
                    Request(msg, false, sink => { throw new TSqlException("The SQL Server stand-in does not support TDS message type " + msg.Type + ".", 50000, 16); });
                    break;
            }
        }

        /// <summary>Runs one request: optional connection reset, the body, then the environment changes
        /// (transaction begun/ended, database changed) and the closing DONE / DONEPROC.</summary>
        void Request(TdsMessage msg, bool rpc, Action<TdsResultSink> body, byte txEndKind = 0)
        {
            var sink = new TdsResultSink(_w, rpc ? TdsToken.DoneInProc : TdsToken.Done);
            bool failed = false;
            try
            {
                bool reset = (msg.Status & 0x08) != 0;
                if ((msg.Status & 0x10) != 0) reset = !_session.InTransaction; // RESETCONNECTIONSKIPTRAN: keep a transaction
                if (reset)
                {
                    if (_trace) Log("reset connection");
                    _session.Reset();
                    _w.EnvChangeBytes(EnvResetAck, null, null);
                    SyncState(false, EnvRollbackTran);
                }
                body(sink);
            }
            catch (TdsClientGoneException) { throw; }
            catch (Exception e)
            {
                failed = true;
                sink.Flush(true);
                var t = e as TSqlException;
                if (t == null) Log("request failed: " + e);
                else if (_trace) Log("error " + t.Number + ": " + t.Message);
                int number = t != null ? t.Number : 50000;
                byte @class = t != null ? Math.Min(Math.Max(t.Class, (byte)11), (byte)25) : (byte)16; // below 11 would be a mere message
                string text = t != null ? t.Message : "SQL Server stand-in: " + e.GetType().Name + ": " + e.Message;
                _w.Message(TdsToken.Error, number, 1, @class, text, "", 1);
            }
            SyncState(failed, txEndKind);
            if (rpc)
            {
                sink.Flush(true);
                if (!failed) _w.ReturnStatus(0);
                _w.Done(TdsToken.DoneProc, failed ? TdsDone.Error : TdsDone.Final, 0, 0);
            }
            else if (failed) _w.Done(TdsToken.Done, TdsDone.Error, 0, 0);
            else sink.Finish();
            _w.EndMessage();
        }

        /// <summary>Tells the client what changed in the Session: transaction begun or ended, current database.</summary>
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
            string db = _session.Database;
            if (!string.IsNullOrEmpty(db) && db != _sentDatabase)
            {
                _w.EnvChangeString(EnvDatabase, db, _sentDatabase);
                _sentDatabase = db;
            }
        }

        void SqlBatch(TdsMessage msg)
        {
            Request(msg, false, sink =>
            {
                var r = new TdsReader(msg.Data);
                r.ReadAllHeaders();
                string sql = r.ReadUnicode(r.Remaining / 2);
                if (_trace) Log("BATCH " + sql);
                TdsBulkTarget target;
                if (TdsBulk.TryParseInsertBulk(sql, out target))
                {
                    CheckBulkTarget(target);
                    _pendingBulk = target;
                    return;
                }
                _session.ExecuteBatch(sql, sink);
            });
        }

        /// <summary>As SQL Server does for "insert bulk": the table and the named columns must exist.</summary>
        void CheckBulkTarget(TdsBulkTarget target)
        {
            var columns = _session.GetTableColumns(target.Table);
            foreach (var name in target.Columns)
            {
                bool found = false;
                foreach (var c in columns) if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                if (!found) throw new TSqlException("Invalid column name '" + name + "'.", 207, 16);
            }
        }

        void BulkLoad(TdsMessage msg, TdsBulkTarget target)
        {
            Request(msg, false, sink =>
            {
                if (target == null) throw new TSqlException("Bulk load data was received without a preceding INSERT BULK statement.", 4804, 16);
                List<string> names;
                var rows = TdsBulk.ReadRows(msg.Data, out names);
                var columns = target.Columns.Count == names.Count ? target.Columns : names;
                if (_trace) Log(string.Format("BULK LOAD {0} ({1}): {2} rows", target.Table, string.Join(", ", columns), rows.Count));
                long n = _session.BulkInsert(target.Table, columns, rows);
                sink.RowCount(n, TdsDone.CmdBulkInsert);
            });
        }

        // ---- RPC ----

        const ushort ProcIdExecuteSql = 10;

        void Rpc(TdsMessage msg)
        {
            Request(msg, true, sink =>
            {
                var r = new TdsReader(msg.Data);
                r.ReadAllHeaders();
                int nameLen = r.ReadUInt16();
                string name;
                int procId = 0;
                if (nameLen == 0xFFFF) { procId = r.ReadUInt16(); name = "proc id " + procId; }
                else name = r.ReadUnicode(nameLen);
                r.ReadUInt16(); // option flags
                var parameters = new List<KeyValuePair<string, object>>();
                while (!r.AtEnd)
                {
                    byte b = r.PeekByte();
                    if (b == 0x80 || b == 0xFF) // BatchFlag / NoExecFlag: more RPCs follow in this request
                        throw new TSqlException("The SQL Server stand-in does not support several RPCs in one request.", 50000, 16);
                    string pname = r.ReadBVarChar();
                    r.ReadByte(); // status flags
                    var type = r.ReadTypeInfo();
                    parameters.Add(new KeyValuePair<string, object>(pname, r.ReadValue(type)));
                }
                string bare = name;
                int dot = bare.LastIndexOf('.');
                if (dot >= 0) bare = bare.Substring(dot + 1);
                bare = bare.Trim('[', ']');
                if (_trace) Log("RPC " + name + " with " + parameters.Count + " parameter(s)");

                if (procId == ProcIdExecuteSql || bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    if (parameters.Count == 0) throw new TSqlException("Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.", 201, 16);
                    string stmt = parameters[0].Value as string ?? "";
                    bool hasParams = parameters.Count > 2 || (parameters.Count == 2 && !string.IsNullOrWhiteSpace(parameters[1].Value as string));
                    if (hasParams) throw new TSqlException("The SQL Server stand-in does not support parameters in sp_executesql; send the values in the SQL text.", 50000, 16);
                    if (_trace) Log("sp_executesql " + stmt);
                    _session.ExecuteBatch(stmt, sink);
                }
                else if (bare.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase))
                {
                    _session.Reset();
                }
                else if (procId == 0 && parameters.Count == 0)
                {
                    _session.ExecuteBatch("EXEC " + name, sink);
                }
                else throw new TSqlException("The SQL Server stand-in does not support the RPC '" + name + "'" +
                    (parameters.Count > 0 ? " with parameters" : "") + ".", 50000, 16);
            });
        }

        // ---- transaction manager ----

        const ushort TmGetDtcAddress = 0, TmBeginXact = 5, TmCommitXact = 7, TmRollbackXact = 8;

        void TransactionManager(TdsMessage msg)
        {
            var r = new TdsReader(msg.Data);
            r.ReadAllHeaders();
            ushort request = r.ReadUInt16();
            if (_trace) Log("TM request " + request);
            byte endKind = request == TmCommitXact ? EnvCommitTran : request == TmRollbackXact ? EnvRollbackTran : (byte)0;
            Request(msg, false, sink =>
            {
                switch (request)
                {
                    case TmGetDtcAddress:
                        return; // no DTC: just DONE
                    case TmBeginXact:
                        r.ReadByte();      // isolation level
                        r.ReadBVarChar();  // name
                        _session.BeginTransaction();
                        return;
                    case TmCommitXact:
                    case TmRollbackXact:
                        {
                            string name = r.ReadBVarChar();
                            byte flags = r.AtEnd ? (byte)0 : r.ReadByte();
                            if (request == TmRollbackXact && name.Length > 0)
                                throw new TSqlException("The SQL Server stand-in does not support rolling back to a savepoint ('" + name + "').", 50000, 16);
                            if (request == TmCommitXact) _session.Commit(); else _session.Rollback();
                            if ((flags & 0x01) != 0) // fBeginXact: start a new transaction right away
                            {
                                SyncState(false, endKind);
                                r.ReadByte();     // new isolation level
                                r.ReadBVarChar(); // new name
                                _session.BeginTransaction();
                            }
                            return;
                        }
                    default:
                        throw new TSqlException("The SQL Server stand-in does not support transaction manager request " + request + ".", 50000, 16);
                }
            }, endKind);
        }
    }

    /// <summary>Sends what a batch produces. Each statement's DONE is held back until the next
    /// statement (or the end) shows whether DONE_MORE belongs on it.</summary>
    sealed class TdsResultSink : IResultSink
    {
        readonly TdsWriter _w;
        readonly byte _doneToken;
        bool _pending;
        ushort _pendingCmd;
        long _pendingCount;

        public TdsResultSink(TdsWriter w, byte doneToken)
        {
            _w = w;
            _doneToken = doneToken;
        }

        public void ResultSet(IList<ColumnInfo> columns, IEnumerable<object[]> rows)
        {
            Flush(true);
            if (columns == null || columns.Count == 0) return;
            _w.ColMetadata(columns);
            long n = 0;
            if (rows != null)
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
            _w.Done(_doneToken, (ushort)(TdsDone.Count | (more ? TdsDone.More : 0)), _pendingCmd, _pendingCount);
            _pending = false;
        }

        /// <summary>End of a successful batch: the last statement's DONE is the final one.</summary>
        public void Finish()
        {
            if (_pending) Flush(false);
            else _w.Done(TdsToken.Done, TdsDone.Final, 0, 0);
        }
    }
}
