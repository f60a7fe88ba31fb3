// Stand-in for a MongoDB server, which can't be had here. It speaks MongoDB's wire protocol (OP_QUERY for the
// driver's first handshake, OP_MSG after it) on 127.0.0.1:27017, or the port given as the first argument, and
// keeps databases and collections in memory until it stops. It answers only what MongoDB.Driver sends for the
// bot's calls: hello/isMaster, ping, buildInfo, endSessions, find (top-level field equality, limit), insert and
// update ($set or a whole replacement, upsert).
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

// Imitates a MongoDB server well enough for MongoDB.Driver, with every connection sharing one
// in-memory map from "database.collection" to its documents under a single lock.
int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
var collections = new Dictionary<string, List<BsonDocument>>();
int lastRequestId = 0;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoDB stand-in on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

async Task ServeAsync(TcpClient client)
{
    using var connection = client;
    var stream = client.GetStream();
    var header = new byte[16];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
            var body = new byte[BitConverter.ToInt32(header, 0) - 16];
            await stream.ReadExactlyAsync(body);
            byte[] reply;
            if (opCode == 2004) // OP_QUERY: flags, collection name, skip, return count, query
            {
                int pos = Array.IndexOf(body, (byte)0, 4) + 9;
                var answer = Execute(ReadDocument(body, pos)).ToBson();
                reply = Frame(1, requestId, [.. new byte[4], .. new byte[8], .. new byte[4], .. BitConverter.GetBytes(1), .. answer]);
            }
            else if (opCode == 2013) // OP_MSG: flags, then sections of kind 0 (the command) or 1 (a document sequence)
            {
                int flags = BitConverter.ToInt32(body, 0), end = body.Length - ((flags & 1) != 0 ? 4 : 0), pos = 4;
                var command = new BsonDocument();
                var sequences = new BsonDocument();
                while (pos < end)
                {
                    if (body[pos++] == 0)
                    {
                        command = ReadDocument(body, pos);
                        pos += BitConverter.ToInt32(body, pos);
                        continue;
                    }
                    int sectionEnd = pos + BitConverter.ToInt32(body, pos), nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                    var documents = new BsonArray();
                    for (int at = nameEnd + 1; at < sectionEnd; at += BitConverter.ToInt32(body, at))
                        documents.Add(ReadDocument(body, at));
                    sequences[Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4)] = documents;
                    pos = sectionEnd;
                }
                command.Merge(sequences);
                var answer = Execute(command).ToBson();
                if ((flags & 2) != 0) // moreToCome: the client waits for no reply
                    continue;
                reply = Frame(2013, requestId, [.. new byte[4], 0, .. answer]);
            }
            else return;
            await stream.WriteAsync(reply);
        }
    }
    catch (Exception e) when (e is EndOfStreamException or IOException) { }
}

BsonDocument ReadDocument(byte[] data, int offset) =>
    BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(data, offset, BitConverter.ToInt32(data, offset)));

byte[] Frame(int opCode, int responseTo, byte[] payload) =>
    [.. BitConverter.GetBytes(16 + payload.Length), .. BitConverter.GetBytes(Interlocked.Increment(ref lastRequestId)),
     .. BitConverter.GetBytes(responseTo), .. BitConverter.GetBytes(opCode), .. payload];

BsonDocument Execute(BsonDocument command)
{
    string name = command.GetElement(0).Name;
    string ns = command.GetValue("$db", "admin").AsString + "." + command[0];
    lock (collections)
    {
        List<BsonDocument> documents = name is "find" or "insert" or "update"
            ? collections.TryGetValue(ns, out var stored) ? stored : collections[ns] = [] : [];
        switch (name)
        {
            case "hello" or "isMaster" or "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", 1 },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1 }
                };
            case "ping" or "endSessions":
                return new BsonDocument("ok", 1);
            case "buildInfo" or "buildinfo":
                return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "ok", 1 } };
            case "find":
                var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                var found = documents.Where(d => Matches(d, filter)).Take(limit > 0 ? limit : int.MaxValue);
                return new BsonDocument
                {
                    { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", ns } } },
                    { "ok", 1 }
                };
            case "insert":
                foreach (BsonDocument document in command["documents"].AsBsonArray)
                {
                    // Unlike MongoDB, which refuses a second document with an existing _id through
                    // its unique _id index, inserts here never check for duplicates.
                    if (!document.Contains("_id"))
                        document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    documents.Add(document);
                }
                return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1 } };
            case "update":
                int matched = 0, modified = 0;
                var upserted = new BsonArray();
                var updates = command["updates"].AsBsonArray;
                for (int i = 0; i < updates.Count; i++)
                {
                    var update = updates[i].AsBsonDocument;
                    var query = update["q"].AsBsonDocument;
                    var targets = documents.Where(d => Matches(d, query)).Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
                    if (targets.Count == 0 && update.GetValue("upsert", false).ToBoolean())
                    {
                        var document = new BsonDocument(query.Where(e => !e.Name.StartsWith('$')));
                        Apply(document, update["u"].AsBsonDocument);
                        if (!document.Contains("_id"))
                            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        documents.Add(document);
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", document["_id"] } });
                        matched++;
                    }
                    foreach (var target in targets)
                    {
                        var before = target.DeepClone();
                        Apply(target, update["u"].AsBsonDocument);
                        matched++;
                        if (!target.Equals(before))
                            modified++;
                    }
                }
                var result = new BsonDocument { { "n", matched }, { "nModified", modified }, { "ok", 1 } };
                if (upserted.Count > 0)
                    result["upserted"] = upserted;
                return result;
            default:
                return new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
        }
    }
}

// top-level field equality; numbers compare by value, so an Int32 5 finds an Int64 5
bool Matches(BsonDocument document, BsonDocument filter) =>
    filter.All(e => document.TryGetValue(e.Name, out var value) && value.CompareTo(e.Value) == 0);

void Apply(BsonDocument document, BsonDocument update)
{
    // Only an update whose first key is $set is treated as an operator update, and any further
    // operators in it are ignored; one starting with another operator such as $inc or $unset is
    // stored as a replacement. MongoDB applies every operator.
    if (update.ElementCount > 0 && update.GetElement(0).Name == "$set")
    {
        foreach (var element in update["$set"].AsBsonDocument)
            document[element.Name] = element.Value;
        return;
    }
    var id = document.GetValue("_id", BsonNull.Value);
    document.Clear();
    if (!id.IsBsonNull)
        document["_id"] = id;
    document.AddRange(update.Where(e => e.Name != "_id"));
}
