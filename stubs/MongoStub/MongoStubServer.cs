// Stand-in for a MongoDB server, for this project's tests and example only: a loopback server
// that speaks the wire protocol (OP_QUERY handshake, OP_MSG commands) to the real MongoDB.Driver,
// keeps collections in memory, runs session transactions and serves change streams. It answers
// as the primary of a one-member replica set; callers connect with ?directConnection=true.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStub;

public sealed class MongoStubServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    private sealed class Txn
    {
        public readonly Dictionary<string, List<BsonDocument>> Work = new();
        public readonly List<(string Ns, BsonValue Id)> Touched = new();
    }

    // A query cursor holds the documents not yet returned; a change-stream cursor (Match set)
    // receives events as they are committed, until its collection is dropped (Ended).
    private sealed class Cursor(string ns, IEnumerable<BsonDocument> docs, BsonDocument? match = null)
    {
        public readonly string Ns = ns;
        public readonly BsonDocument? Match = match;
        public readonly ConcurrentQueue<BsonDocument> Docs = new(docs);
        public readonly SemaphoreSlim Signal = new(0);
        public volatile bool Ended;
    }

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, List<BsonDocument>> _data = new();
    private readonly Dictionary<string, Txn> _txns = new();
    private readonly ConcurrentDictionary<long, Cursor> _cursors = new();
    private long _nextCursorId, _eventSeq;
    private int _nextConnectionId;

    public int Port { get; }

    public string ConnectionString => $"mongodb://127.0.0.1:{Port}/?directConnection=true";

    public MongoStubServer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Serve(client, Interlocked.Increment(ref _nextConnectionId));
        }
    }

    private async Task Serve(TcpClient client, int connectionId)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, _stop.Token);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body, _stop.Token);

                byte[] reply;
                if (opCode == OpQuery)
                {
                    // flags, full collection name, skip and return counts, then the command.
                    var pos = Array.IndexOf(body, (byte)0, 4) + 9;
                    var query = ReadDocument(body, ref pos);
                    if (query.TryGetValue("$query", out var inner)) query = inner.AsBsonDocument;
                    var result = await Execute(query, connectionId);
                    var doc = result.ToBson();
                    reply = Message(OpReply, requestId, 20 + doc.Length, w =>
                    {
                        w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(doc);
                    });
                }
                else if (opCode == OpMsg)
                {
                    var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
                    var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                    var pos = 4;
                    BsonDocument command = new();
                    var sequences = new List<BsonElement>();
                    while (pos < end)
                    {
                        if (body[pos++] == 0)
                        {
                            command = ReadDocument(body, ref pos);
                            continue;
                        }
                        var sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                        var nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                        var name = System.Text.Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4);
                        pos = nameEnd + 1;
                        var docs = new BsonArray();
                        while (pos < sectionEnd) docs.Add(ReadDocument(body, ref pos));
                        sequences.Add(new BsonElement(name, docs));
                    }
                    foreach (var sequence in sequences) command[sequence.Name] = sequence.Value;

                    var result = await Execute(command, connectionId);
                    if ((flags & 2) != 0) continue; // moreToCome: the client wants no reply
                    var doc = result.ToBson();
                    reply = Message(OpMsg, requestId, 5 + doc.Length, w =>
                    {
                        w.Write(0); w.Write((byte)0); w.Write(doc);
                    });
                }
                else
                {
                    return;
                }
                await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or SocketException)
        {
            // The client closed the connection or the server is stopping.
        }
    }

    private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
    {
        var length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
        var doc = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(pos, length).ToArray());
        pos += length;
        return doc;
    }

    private static byte[] Message(int opCode, int responseTo, int bodyLength, Action<BinaryWriter> writeBody)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(16 + bodyLength); w.Write(0); w.Write(responseTo); w.Write(opCode);
        writeBody(w);
        w.Flush();
        return ms.ToArray();
    }

    private async Task<BsonDocument> Execute(BsonDocument command, int connectionId)
    {
        try
        {
            var name = command.GetElement(0).Name.ToLowerInvariant();
            if (name == "getmore") return await GetMore(command);
            lock (_lock)
            {
                return Run(name, command, connectionId);
            }
        }
        catch (StubException ex)
        {
            return ex.ToReply();
        }
    }

    private BsonDocument Run(string name, BsonDocument command, int connectionId)
    {
        var db = command.GetValue("$db", "admin").AsString;
        var ns = db + "." + command[0];
        var txnKey = command.TryGetValue("lsid", out var lsid) ? lsid["id"].ToString()! : "";
        switch (name)
        {
            case "hello":
            case "ismaster":
                var me = $"127.0.0.1:{Port}";
                return new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "setName", "rs0" }, { "setVersion", 1 }, { "hosts", new BsonArray { me } },
                    { "primary", me }, { "me", me },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1 }
                };
            case "ping":
            case "endsessions":
                return Ok();
            case "buildinfo":
                return Ok(new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } } });
            case "killcursors":
                var killed = new BsonArray();
                foreach (var id in command["cursors"].AsBsonArray)
                {
                    if (_cursors.TryRemove(id.ToInt64(), out _)) killed.Add(id);
                }
                return Ok(new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", new BsonArray() } });
            case "committransaction":
                if (_txns.Remove(txnKey, out var committed)) Commit(committed);
                return Ok();
            case "aborttransaction":
                _txns.Remove(txnKey);
                return Ok();
            case "drop":
                _data.Remove(ns);
                foreach (var stream in _cursors.Values.Where(c => c.Match != null && c.Ns == ns))
                {
                    stream.Ended = true;
                    stream.Signal.Release();
                }
                return Ok(new BsonDocument("ns", ns));
        }

        Txn? txn = null;
        if (!command.GetValue("autocommit", true).ToBoolean())
        {
            if (command.GetValue("startTransaction", false).ToBoolean()) _txns[txnKey] = new Txn();
            if (!_txns.TryGetValue(txnKey, out txn))
            {
                throw new StubException(251, "NoSuchTransaction", "Transaction with the given txnNumber is not in progress");
            }
        }

        return name switch
        {
            "insert" => Insert(ns, command, txn),
            "update" => Update(ns, command, txn),
            "delete" => Delete(ns, command, txn),
            "find" => Find(ns, command, txn),
            "aggregate" => Aggregate(ns, command),
            _ => throw new StubException(59, "CommandNotFound", $"no such command: '{command.GetElement(0).Name}'")
        };
    }

    private static BsonDocument Ok(BsonDocument? fields = null) => (fields ?? new BsonDocument()).Add("ok", 1);

    // Reads inside a transaction see its own writes; everyone else sees only committed data.
    private List<BsonDocument> View(string ns, Txn? txn) =>
        txn != null && txn.Work.TryGetValue(ns, out var work) ? work : _data.GetValueOrDefault(ns) ?? new List<BsonDocument>();

    private List<BsonDocument> Writable(string ns, Txn? txn)
    {
        if (txn == null)
        {
            if (!_data.TryGetValue(ns, out var list)) _data[ns] = list = new List<BsonDocument>();
            return list;
        }
        if (!txn.Work.TryGetValue(ns, out var work))
        {
            txn.Work[ns] = work = new List<BsonDocument>(_data.GetValueOrDefault(ns) ?? new List<BsonDocument>());
        }
        return work;
    }

    private void Changed(string ns, Txn? txn, string operation, BsonValue id, BsonDocument? doc)
    {
        if (txn != null) txn.Touched.Add((ns, id));
        else Publish(ns, operation, id, doc);
    }

    private void Commit(Txn txn)
    {
        foreach (var (ns, id) in txn.Touched.Distinct())
        {
            var doc = txn.Work[ns].Find(d => d["_id"].Equals(id));
            var main = Writable(ns, null);
            var index = main.FindIndex(d => d["_id"].Equals(id));
            if (doc != null && index >= 0) { main[index] = doc; Publish(ns, "replace", id, doc); }
            else if (doc != null) { main.Add(doc); Publish(ns, "insert", id, doc); }
            else if (index >= 0) { main.RemoveAt(index); Publish(ns, "delete", id, null); }
        }
    }

    private BsonDocument Insert(string ns, BsonDocument command, Txn? txn)
    {
        var list = Writable(ns, txn);
        var ordered = command.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var n = 0;
        var docs = command["documents"].AsBsonArray;
        for (var i = 0; i < docs.Count; i++)
        {
            var doc = docs[i].AsBsonDocument;
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (list.Any(d => d["_id"].Equals(doc["_id"])))
            {
                errors.Add(new BsonDocument
                {
                    { "index", i }, { "code", 11000 },
                    { "errmsg", $"E11000 duplicate key error collection: {ns} index: _id_ dup key: {{ _id: {doc["_id"]} }}" }
                });
                if (ordered) break;
                continue;
            }
            list.Add(doc);
            n++;
            Changed(ns, txn, "insert", doc["_id"], doc);
        }
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply.Add("writeErrors", errors);
        return Ok(reply);
    }

    // Updates are replacement documents: the stored _id is kept and every other field replaced.
    private BsonDocument Update(string ns, BsonDocument command, Txn? txn)
    {
        var list = Writable(ns, txn);
        int n = 0, modified = 0;
        foreach (var update in command["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
        {
            var replacement = update["u"].AsBsonDocument;
            if (replacement.Names.Any(name => name.StartsWith('$')))
            {
                throw new StubException(9, "FailedToParse", "this stand-in takes replacement documents only");
            }
            var matches = list.Where(d => Filter.Matches(d, update["q"].AsBsonDocument))
                .Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
            foreach (var old in matches)
            {
                var doc = new BsonDocument("_id", old["_id"]).AddRange(replacement.Where(e => e.Name != "_id"));
                if (!doc.Equals(old)) modified++;
                list[list.IndexOf(old)] = doc;
                Changed(ns, txn, "replace", doc["_id"], doc);
            }
            n += matches.Count;
        }
        return Ok(new BsonDocument { { "n", n }, { "nModified", modified } });
    }

    private BsonDocument Delete(string ns, BsonDocument command, Txn? txn)
    {
        var list = Writable(ns, txn);
        var n = 0;
        foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var limit = delete.GetValue("limit", 0).ToInt32();
            var matches = list.Where(d => Filter.Matches(d, delete["q"].AsBsonDocument))
                .Take(limit == 0 ? int.MaxValue : limit).ToList();
            foreach (var doc in matches)
            {
                list.Remove(doc);
                Changed(ns, txn, "delete", doc["_id"], null);
            }
            n += matches.Count;
        }
        return Ok(new BsonDocument("n", n));
    }

    private BsonDocument Find(string ns, BsonDocument command, Txn? txn)
    {
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        Filter.Matches(new BsonDocument(), filter); // an invalid filter fails even on an empty collection
        var docs = View(ns, txn).Where(d => Filter.Matches(d, filter)).ToList();
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        if (limit > 0) docs = docs.Take(limit).ToList();
        var batchSize = command.GetValue("batchSize", 0).ToInt32();
        var single = command.GetValue("singleBatch", false).ToBoolean();
        var first = batchSize > 0 ? docs.Take(batchSize).ToList() : docs;
        var cursorId = 0L;
        if (first.Count < docs.Count && !single)
        {
            cursorId = Interlocked.Increment(ref _nextCursorId);
            _cursors[cursorId] = new Cursor(ns, docs.Skip(first.Count));
        }
        return CursorReply(cursorId, ns, "firstBatch", first);
    }

    // Only change streams are served: $changeStream followed by $match stages on the event.
    private BsonDocument Aggregate(string ns, BsonDocument command)
    {
        var pipeline = command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument).ToList();
        if (pipeline.Count == 0 || !pipeline[0].Contains("$changeStream") || pipeline.Skip(1).Any(s => !s.Contains("$match")))
        {
            throw new StubException(40324, "Location40324", "this stand-in serves only $changeStream with $match stages");
        }
        var match = new BsonDocument("$and", new BsonArray(pipeline.Skip(1).Select(s => s["$match"])));
        var cursorId = Interlocked.Increment(ref _nextCursorId);
        _cursors[cursorId] = new Cursor(ns, Array.Empty<BsonDocument>(), match);
        return CursorReply(cursorId, ns, "firstBatch", new List<BsonDocument>(), ResumeToken(Interlocked.Read(ref _eventSeq)));
    }

    private void Publish(string ns, string operation, BsonValue id, BsonDocument? doc)
    {
        var seq = Interlocked.Increment(ref _eventSeq);
        var dot = ns.IndexOf('.');
        var change = new BsonDocument
        {
            { "_id", ResumeToken(seq) }, { "operationType", operation },
            { "clusterTime", new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (int)seq) },
            { "wallTime", DateTime.UtcNow },
            { "ns", new BsonDocument { { "db", ns[..dot] }, { "coll", ns[(dot + 1)..] } } },
            { "documentKey", new BsonDocument("_id", id) }
        };
        if (doc != null) change.Add("fullDocument", doc);
        foreach (var cursor in _cursors.Values.Where(c => c.Match != null && c.Ns == ns && Filter.Matches(change, c.Match)))
        {
            cursor.Docs.Enqueue(change);
            cursor.Signal.Release();
        }
    }

    private async Task<BsonDocument> GetMore(BsonDocument command)
    {
        var cursorId = command[0].ToInt64();
        if (!_cursors.TryGetValue(cursorId, out var cursor))
        {
            throw new StubException(43, "CursorNotFound", $"cursor id {cursorId} not found");
        }
        var batchSize = command.GetValue("batchSize", 0).ToInt32();
        if (cursor.Match != null)
        {
            // A change-stream getMore waits up to maxTimeMS and answers as soon as an event arrives.
            if (cursor.Docs.IsEmpty)
            {
                await cursor.Signal.WaitAsync(TimeSpan.FromMilliseconds(command.GetValue("maxTimeMS", 1000).ToInt64()), _stop.Token);
            }
            while (cursor.Signal.CurrentCount > 0) cursor.Signal.Wait(0);
        }
        var batch = new List<BsonDocument>();
        while ((batchSize == 0 || batch.Count < batchSize) && cursor.Docs.TryDequeue(out var doc)) batch.Add(doc);
        if ((cursor.Match == null || cursor.Ended) && cursor.Docs.IsEmpty)
        {
            _cursors.TryRemove(cursorId, out _);
            cursorId = 0;
        }
        var token = cursor.Match == null ? null
            : batch.Count > 0 ? batch[^1]["_id"].AsBsonDocument : ResumeToken(Interlocked.Read(ref _eventSeq));
        return CursorReply(cursorId, cursor.Ns, "nextBatch", batch, token);
    }

    private static BsonDocument ResumeToken(long seq) => new("_data", seq.ToString("X16"));

    private static BsonDocument CursorReply(long cursorId, string ns, string batchName, List<BsonDocument> batch, BsonDocument? resumeToken = null)
    {
        var cursor = new BsonDocument { { "id", cursorId }, { "ns", ns }, { batchName, new BsonArray(batch) } };
        if (resumeToken != null) cursor.Add("postBatchResumeToken", resumeToken);
        return Ok(new BsonDocument("cursor", cursor));
    }
}
