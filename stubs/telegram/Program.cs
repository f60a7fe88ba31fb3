// Stand-in for the Telegram Bot API server, which can't be reached here. It listens on 127.0.0.1:8081, or the
// port given as the first argument, and keeps each chat's messages and the queued updates in memory.
// Bot side, as Telegram.Bot calls it: POST /bot{token}/{method} for getUpdates, sendMessage, deleteMessage,
// editMessageReplyMarkup and answerCallbackQuery. As on Telegram, the bot can't write first to a user who never
// wrote to it.
// User side, for tests and for a person with curl: POST /user/sendMessage, POST /user/pressButton, GET /user/chat.
using System.Text.Json.Nodes;

// Imitates the Bot API and a user's client in one ASP.NET Core app, with all chats, messages and
// queued updates kept in memory under the chats lock.
int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
var chats = new Dictionary<long, List<JsonObject>>();
var usernames = new Dictionary<long, string?>();
var updates = new List<JsonObject>();
var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
int lastMessageId = 0, lastUpdateId = 0;
long botId = 0;

var app = WebApplication.Create();

app.MapPost("/{botToken}/{method}", async (string botToken, string method, HttpRequest request) =>
{
    if (!botToken.StartsWith("bot"))
        return Error(404, "Not Found");
    var body = request.ContentLength > 0 ? (JsonObject)(await JsonNode.ParseAsync(request.Body))! : new JsonObject();
    // Any token starting with "bot" is accepted and its leading number becomes the bot's id,
    // whereas the Bot API refuses an unknown token with 401 Unauthorized.
    botId = long.Parse(botToken[3..].Split(':')[0]);
    if (method == "getUpdates")
        return Ok(await GetUpdatesAsync((long?)body["offset"] ?? 0, (int?)body["limit"] ?? 100, (int?)body["timeout"] ?? 0, request.HttpContext.RequestAborted));
    lock (chats)
    {
        long chatId = long.Parse(body["chat_id"]?.ToString() ?? "0");
        var message = chats.GetValueOrDefault(chatId)?.Find(m => (int)m["message_id"]! == (int?)body["message_id"]);
        switch (method)
        {
            case "sendMessage":
                if (!chats.ContainsKey(chatId))
                    return Error(400, "Bad Request: chat not found");
                var sent = NewMessage(chatId, Bot(), body["text"]!.ToString());
                if (body["reply_markup"]?["inline_keyboard"] != null)
                    sent["reply_markup"] = body["reply_markup"]!.DeepClone();
                return Ok(sent.DeepClone());
            case "deleteMessage":
                if (message == null)
                    return Error(400, "Bad Request: message to delete not found");
                chats[chatId].Remove(message);
                return Ok(true);
            case "editMessageReplyMarkup":
                if (message == null)
                    return Error(400, "Bad Request: message to edit not found");
                // Setting the same markup again succeeds here, whereas the Bot API answers 400
                // "message is not modified".
                message.Remove("reply_markup");
                if (body["reply_markup"]?["inline_keyboard"] != null)
                    message["reply_markup"] = body["reply_markup"]!.DeepClone();
                return Ok(message.DeepClone());
            case "answerCallbackQuery":
                // The text and show_alert arguments, which Telegram would show to the user, are
                // ignored.
                return Ok(true);
            default:
                return Error(404, "Not Found");
        }
    }
});

app.MapPost("/user/sendMessage", async (HttpRequest request) =>
{
    var body = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
    long chatId = (long)body["chat_id"]!;
    lock (chats)
    {
        usernames[chatId] = (string?)body["username"];
        var message = NewMessage(chatId, User(chatId), body["text"]!.ToString());
        var answered = chats[chatId].Find(m => (int)m["message_id"]! == (int?)body["reply_to_message_id"]);
        if (answered != null)
            message["reply_to_message"] = answered.DeepClone();
        Enqueue("message", message.DeepClone());
        return Results.Json(message);
    }
});

app.MapPost("/user/pressButton", async (HttpRequest request) =>
{
    var body = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
    long chatId = (long)body["chat_id"]!;
    string data = body["data"]!.ToString();
    lock (chats)
    {
        var message = chats.GetValueOrDefault(chatId)?.Find(m => (int)m["message_id"]! == (int?)body["message_id"]);
        var buttons = message?["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(row => row!.AsArray());
        if (buttons == null || !buttons.Any(b => b?["callback_data"]?.ToString() == data))
            return Results.BadRequest("no such message or button");
        Enqueue("callback_query", new JsonObject
        {
            ["id"] = (lastUpdateId + 1).ToString(), ["from"] = User(chatId), ["message"] = message!.DeepClone(),
            ["chat_instance"] = chatId.ToString(), ["data"] = data
        });
        return Results.Ok();
    }
});

app.MapGet("/user/chat", (long chat_id) =>
{
    lock (chats)
        return Results.Json(new JsonArray([.. chats.GetValueOrDefault(chat_id, []).Select(m => new JsonObject
        {
            ["message_id"] = (int)m["message_id"]!, ["from_bot"] = (bool)m["from"]!["is_bot"]!,
            ["text"] = m["text"]!.DeepClone(), ["reply_markup"] = m["reply_markup"]?.DeepClone()
        })]));
});

app.Run($"http://127.0.0.1:{port}");

IResult Ok(JsonNode? result) => Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });

IResult Error(int code, string description) =>
    Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description }, statusCode: code);

JsonObject Bot() => new() { ["id"] = botId, ["is_bot"] = true, ["first_name"] = "PririTor", ["username"] = "priritor_bot" };

JsonObject User(long chatId) => new()
{
    ["id"] = chatId, ["is_bot"] = false, ["first_name"] = usernames.GetValueOrDefault(chatId) ?? "user", ["username"] = usernames.GetValueOrDefault(chatId)
};

JsonObject NewMessage(long chatId, JsonObject from, string text)
{
    var message = new JsonObject
    {
        ["message_id"] = ++lastMessageId, ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private", ["username"] = usernames.GetValueOrDefault(chatId) },
        ["from"] = from, ["text"] = text
    };
    if (!chats.ContainsKey(chatId))
        chats[chatId] = [];
    chats[chatId].Add(message);
    return message;
}

void Enqueue(string kind, JsonNode content)
{
    updates.Add(new JsonObject { ["update_id"] = ++lastUpdateId, [kind] = content });
    arrived.TrySetResult();
    arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
}

// waits up to timeout seconds for an update; updates below offset are forgotten
async Task<JsonArray> GetUpdatesAsync(long offset, int limit, int timeout, CancellationToken cancellationToken)
{
    var deadline = DateTime.UtcNow.AddSeconds(timeout);
    while (true)
    {
        Task signal;
        lock (chats)
        {
            updates.RemoveAll(u => (int)u["update_id"]! < offset);
            if (updates.Count > 0 || DateTime.UtcNow >= deadline)
                return new JsonArray([.. updates.Take(limit).Select(u => u.DeepClone())]);
            signal = arrived.Task;
        }
        await Task.WhenAny(signal, Task.Delay(deadline - DateTime.UtcNow, cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();
    }
}
