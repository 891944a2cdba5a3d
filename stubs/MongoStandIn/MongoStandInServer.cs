// Stand-in for a MongoDB server, used by the tests and the example; not a database. It speaks just
// enough of MongoDB's wire protocol for MongoDB.Driver: a single-node replica-set primary keeping
// documents in memory, with insert, find and transactions.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MongoStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 until disposed, which also drops its connections; port 0 takes a free port.
    /// </summary>
    public class MongoStandInServer : IDisposable
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new();
        // Applied documents by "database.collection".
        private readonly Dictionary<string, List<BsonDocument>> _collections = new();
        // Writes held apart by transaction ("lsid/txnNumber"), each with its namespace.
        private readonly Dictionary<string, List<(string Ns, BsonDocument Doc)>> _transactions = new();
        private int _connectionId;
        private int _requestId;

        public MongoStandInServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                _clients.ForEach(c => c.Close());
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                lock (_clients)
                    _clients.Add(client);
                _ = ServeAsync(client, Interlocked.Increment(ref _connectionId));
            }
        }

        private async Task ServeAsync(TcpClient client, int connectionId)
        {
            using (client)
            {
                var stream = client.GetStream();
                var header = new byte[16];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                        await stream.ReadExactlyAsync(body);
                        var requestId = BitConverter.ToInt32(header, 4);
                        var opCode = BitConverter.ToInt32(header, 12);
                        var output = new MemoryStream();
                        var writer = new BinaryWriter(output);
                        writer.Write(new byte[16]);
                        if (opCode == OpQuery)
                        {
                            // The handshake: flags, collection name, skip, limit, then the command.
                            var pos = Array.IndexOf(body, (byte)0, 4) + 9;
                            var command = ReadDocument(body, ref pos);
                            writer.Write(0);
                            writer.Write(0L);
                            writer.Write(0);
                            writer.Write(1);
                            writer.Write(Run(command, null, connectionId).ToBson());
                        }
                        else if (opCode == OpMsg)
                        {
                            writer.Write(0);
                            writer.Write((byte)0);
                            writer.Write(Run(body, connectionId).ToBson());
                        }
                        else
                        {
                            return;
                        }
                        output.Position = 0;
                        writer.Write((int)output.Length);
                        writer.Write(Interlocked.Increment(ref _requestId));
                        writer.Write(requestId);
                        writer.Write(opCode == OpQuery ? OpReply : OpMsg);
                        await stream.WriteAsync(output.ToArray());
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            var length = BitConverter.ToInt32(buffer, pos);
            var document = BsonSerializer.Deserialize<BsonDocument>(buffer[pos..(pos + length)]);
            pos += length;
            return document;
        }

        /// <summary>
        /// An OP_MSG body: flagBits, then a kind-0 section with the command and kind-1 sections with
        /// document sequences (only "documents" is read).
        /// </summary>
        private BsonDocument Run(byte[] body, int connectionId)
        {
            BsonDocument command = null;
            var documents = new List<BsonDocument>();
            var pos = 4;
            while (pos < body.Length)
            {
                if (body[pos++] == 0)
                {
                    command = ReadDocument(body, ref pos);
                    continue;
                }
                var end = pos + BitConverter.ToInt32(body, pos);
                pos = Array.IndexOf(body, (byte)0, pos + 4) + 1;
                while (pos < end)
                    documents.Add(ReadDocument(body, ref pos));
            }
            return Run(command, documents, connectionId);
        }

        private BsonDocument Run(BsonDocument command, List<BsonDocument> documents, int connectionId)
        {
            var name = command.GetElement(0).Name;
            var ns = command.GetValue("$db", "admin").AsString + "." + command[0];
            // autocommit: false marks a command of the transaction named by lsid and txnNumber.
            var transaction = command.Contains("autocommit") ? command["lsid"]["id"] + "/" + command["txnNumber"] : null;
            lock (_collections)
            {
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        return new BsonDocument
                        {
                            { "ismaster", true },
                            { "setName", "rs0" },
                            { "hosts", new BsonArray { $"127.0.0.1:{Port}" } },
                            { "minWireVersion", 0 },
                            { "maxWireVersion", 21 },
                            { "logicalSessionTimeoutMinutes", 30 },
                            { "connectionId", connectionId },
                            { "ok", 1 },
                        };
                    case "ping":
                    case "endsessions":
                        return new BsonDocument("ok", 1);
                    case "insert":
                        documents.AddRange(command.GetValue("documents", new BsonArray()).AsBsonArray.Select(d => d.AsBsonDocument));
                        if (transaction == null)
                            Collection(ns).AddRange(documents);
                        else
                            Pending(transaction).AddRange(documents.Select(d => (ns, d)));
                        return new BsonDocument { { "n", documents.Count }, { "ok", 1 } };
                    case "find":
                        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                        var visible = Collection(ns).Concat(transaction == null ? [] : Pending(transaction).Where(p => p.Ns == ns).Select(p => p.Doc));
                        // Only top-level fields are matched, by exact equality; MongoDB also
                        // evaluates query operators and dotted paths and applies find's sort,
                        // skip, limit and projection, all ignored here.
                        var batch = visible.Where(d => filter.All(e => d.TryGetValue(e.Name, out var v) && v.Equals(e.Value)));
                        return new BsonDocument
                        {
                            { "cursor", new BsonDocument { { "firstBatch", new BsonArray(batch) }, { "id", 0L }, { "ns", ns } } },
                            { "ok", 1 },
                        };
                    case "committransaction":
                        foreach (var (target, document) in Pending(transaction))
                            Collection(target).Add(document);
                        _transactions.Remove(transaction);
                        return new BsonDocument("ok", 1);
                    case "aborttransaction":
                        // Commit and abort reply ok for any transaction key, even one never seen
                        // here, where MongoDB answers an unknown transaction with a
                        // NoSuchTransaction error.
                        _transactions.Remove(transaction);
                        return new BsonDocument("ok", 1);
                    default:
                        return new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 } };
                }
            }
        }

        private List<BsonDocument> Collection(string ns) =>
            _collections.TryGetValue(ns, out var list) ? list : _collections[ns] = new List<BsonDocument>();

        private List<(string Ns, BsonDocument Doc)> Pending(string transaction) =>
            _transactions.TryGetValue(transaction, out var list) ? list : _transactions[transaction] = new();
    }

    public static class Program
    {
        /// <summary>
        /// Serves on 127.0.0.1, on the port given as the first argument (27017 by default), until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            using var server = new MongoStandInServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
            Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
