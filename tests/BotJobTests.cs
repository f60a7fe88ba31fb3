using System.Net.Http.Json;
using System.Text.Json;
using PririTor.Classes;
using PririTor.Classes.MongoDB;
using PririTor.Classes.Netherium_Service;
using Xunit;

namespace PririTor.Tests
{
    // Runs the bot's own receiving and routing (Program.RunAsync) against the stand-ins and ganache that
    // stubs/run.sh starts, and talks to it through the Telegram stand-in's user side.
    public sealed class RunningBot : IAsyncLifetime
    {
        private readonly CancellationTokenSource stop = new();
        private Task running = Task.CompletedTask;
        public readonly HttpClient User = new() { BaseAddress = new Uri(new ConfigReader().GetBotApiUrl() + "/user/") };
        public readonly DBAccountManager Accounts;

        public RunningBot()
        {
            var config = new ConfigReader();
            Accounts = new DBAccountManager(config.GetMongoConnectionString(), config.GetMongoDBName(), config.GetMongoAccountCollectionName());
        }

        public Task InitializeAsync()
        {
            // RunAsync is not awaited here: it keeps receiving in the background until
            // DisposeAsync cancels the token, and awaiting it there surfaces any error it ended
            // with.
            running = Program.RunAsync(stop.Token);
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            stop.Cancel();
            await running;
        }
    }

    public record ChatMessage(int message_id, bool from_bot, string text, JsonElement? reply_markup)
    {
        /// <summary>
        /// Flattens all keyboard rows into one list of callback data in row order; a reply_markup
        /// that is absent or not a JSON object gives an empty array.
        /// </summary>
        public string[] Buttons => reply_markup is { ValueKind: JsonValueKind.Object } markup
            ? [.. markup.GetProperty("inline_keyboard").EnumerateArray().SelectMany(row => row.EnumerateArray()).Select(b => b.GetProperty("callback_data").GetString()!)]
            : [];
    }

    public class BotJobTests(RunningBot bot) : IClassFixture<RunningBot>
    {
        private const string MenuText = "Я создан для быстрого использования кошелька GARSATRO.";
        // ganache's deterministic accounts 2 to 6, one a test, so that balances don't mix
        private const string Key2 = "0x6370fd033278c143179d81c5526140625662b8daa446c22ee2d73db3707e620c";
        private const string Key3 = "0x646f1ce2fdad0e6deeeb5c7e8e5543bdde65e86029e2fd9fc169899c440a7913";
        private const string Address3 = "0xE11BA2b4D45Eaed5996Cd0823791E0C93114882d";
        private const string Key4 = "0xadd53f9a7e588d003326d1cbf9e4a43c061aadd9bc938c843a79e7b4fd2ad743";
        private const string Address4 = "0xd03ea8624C8C5987235048901fB614fDcA89b117";
        private const string Key5 = "0x395df67f0c2d2d9fe1ad08d1bc8b6627011959b79c53d7dd6a3536a33ab8a4fd";
        private const string Address5 = "0x95cED938F7991cd0dFcb48F0a06a40FA1aF46EBC";
        private const string Key6 = "0xe485d098507f54e7733a205420dfddbe58db035fa577fc294ebd14db90767a52";
        private const string Address6 = "0x3E5e9111Ae8eB78Fe1CC3bb8915d5D461F3Ef9A9";

        /// <summary>
        /// Drawn between 2^40 and 2^50 per test instance, so chat ids from different tests and runs
        /// are unlikely to meet, and chatId + 1 is very likely unused too.
        /// </summary>
        private readonly long chatId = Random.Shared.NextInt64(1L << 40, 1L << 50);

        private async Task<ChatMessage> SayAsync(long chat, string text, string? username, int? replyTo = null)
        {
            var sent = await bot.User.PostAsJsonAsync("sendMessage", new { chat_id = chat, text, username, reply_to_message_id = replyTo });
            return await WaitForAsync(chat, m => m.from_bot, (await sent.Content.ReadFromJsonAsync<ChatMessage>())!.message_id);
        }

        // answer: the bot's next new message that fits, or with edited, any message that fits
        private async Task<ChatMessage> PressAsync(long chat, int messageId, string data, Func<ChatMessage, bool> answer, bool edited = false)
        {
            // For a new message, last is the highest id in the chat now, so only later messages
            // count; for an edit, 0 lets the existing message fit. For example, menu 7 edited in
            // place is found only because after is 0.
            int last = edited ? 0 : (await ChatAsync(chat)).Max(m => m.message_id);
            (await bot.User.PostAsJsonAsync("pressButton", new { chat_id = chat, message_id = messageId, data })).EnsureSuccessStatusCode();
            return await WaitForAsync(chat, answer, last);
        }

        private async Task<List<ChatMessage>> ChatAsync(long chat) =>
            (await bot.User.GetFromJsonAsync<List<ChatMessage>>($"chat?chat_id={chat}"))!;

        // the first message after the given id that fits, waiting for the bot to send it
        private async Task<ChatMessage> WaitForAsync(long chat, Func<ChatMessage, bool> fits, int after)
        {
            // Polls up to 150 times with 200 ms pauses, about 30 seconds, then fails with every
            // text in the chat so the bot's actual replies show.
            for (int i = 0; i < 150; i++)
            {
                var found = (await ChatAsync(chat)).FirstOrDefault(m => m.message_id > after && fits(m));
                if (found != null)
                    return found;
                await Task.Delay(200);
            }
            throw new TimeoutException($"no such message in chat {chat}: {string.Join(" | ", (await ChatAsync(chat)).Select(m => m.text))}");
        }

        [Fact]
        public async Task StartShowsTheMenuAndKeepsItsId()
        {
            var menu = await SayAsync(chatId, "/start", "menu_user");

            Assert.StartsWith(MenuText, menu.text);
            Assert.Equal(["wallet", "transfer", "settings"], menu.Buttons);
            Assert.Equal(menu.message_id, await new DBMenuManager().GetUserMenuID(chatId));
        }

        [Fact]
        public async Task SettingsTurnsTheMenuKeyboardAndBackToMenuTurnsItBack()
        {
            var menu = await SayAsync(chatId, "/start", "settings_user");

            // edited is true because the settings button changes the keyboard of the menu message
            // itself rather than sending a new message.
            await PressAsync(chatId, menu.message_id, "settings", m => m.message_id == menu.message_id && m.Buttons.Contains("set_wallet"), edited: true);
            Assert.Equal(["set_wallet", "back_to_menu"], (await ChatAsync(chatId)).Single(m => m.message_id == menu.message_id).Buttons);

            await PressAsync(chatId, menu.message_id, "back_to_menu", m => m.message_id == menu.message_id && m.Buttons.Contains("wallet"), edited: true);
        }

        [Fact]
        public async Task SetWalletRegistersAKeyAndRefusesANonKeyOrAMissingUsername()
        {
            string username = $"wallet{chatId}";
            var prompt = await SayAsync(chatId, "/set_wallet", username);
            Assert.Equal("Жду приватный ключ аккаунта", prompt.text);

            // A reply to the prompt with text that isn't a key gets the refusal and leaves no
            // account for the chat.
            Assert.Equal("Это не приватный ключ", (await SayAsync(chatId, "not a key", username, prompt.message_id)).text);
            Assert.False(await bot.Accounts.CheckIndexForUniqueAsync(chatId));

            long anonymous = chatId + 1;
            var anonymousPrompt = await SayAsync(anonymous, "/set_wallet", null);
            // Key6 is a valid key, so in this chat without a username the refusal can only come
            // from the missing username.
            Assert.Equal("У вас нет никнейма", (await SayAsync(anonymous, Key6, null, anonymousPrompt.message_id)).text);
            Assert.False(await bot.Accounts.CheckIndexForUniqueAsync(anonymous));

            // The first prompt is answered again, now with a valid key; success shows the menu,
            // and the address of Key6 is stored under the username.
            Assert.StartsWith(MenuText, (await SayAsync(chatId, Key6, username, prompt.message_id)).text);
            Assert.Equal(Address6, await bot.Accounts.GetUserAddressByUserName(username));
        }

        [Fact]
        public async Task WalletShowsTheAddressAndItsBalanceOnTheChain()
        {
            await bot.Accounts.InsertOneRecordAsync(chatId, Key4, $"wallet{chatId}");
            var menu = await SayAsync(chatId, "/start", $"wallet{chatId}");

            var info = await PressAsync(chatId, menu.message_id, "wallet", m => m.text.StartsWith("Адрес"));

            // The expected balance is read from the chain with the same service, so the test holds
            // whatever the account owns; the \r\n breaks and backticks must match the bot's text
            // exactly.
            decimal balance = await new GarsatroService().GetAccountBalanceAsync(Address4);
            Assert.Equal($"Адрес кошелька: `{Address4}`\r\nБаланс кошелька: {balance}", info.text);
            Assert.True(balance > 0);
        }

        [Fact]
        public async Task BalanceReadsTheChainOrHintsAtSetWallet()
        {
            Assert.Equal("У вас нет активного кошелька, чтобы его добавить воспользуйтесь /set_wallet",
                (await SayAsync(chatId, "/balance", "balance_user")).text);

            await bot.Accounts.InsertOneRecordAsync(chatId, Key5, $"balance{chatId}");
            decimal balance = await new GarsatroService().GetAccountBalanceAsync(Address5);
            Assert.Equal($"Ваш баланс {balance} GARSATRO", (await SayAsync(chatId, "/balance", $"balance{chatId}")).text);
        }

        [Fact]
        public async Task TransferToANicknameSendsCoinsAndTellsTheRecipient()
        {
            long recipient = chatId + 1;
            string sender = $"alice{chatId}", nickname = $"bob{chatId}";
            await bot.Accounts.InsertOneRecordAsync(chatId, Key2, sender);
            await bot.Accounts.InsertOneRecordAsync(recipient, Key3, nickname);
            var chain = new GarsatroService();
            // Read before the transfer so the later check is a difference of 2.5, independent of
            // earlier runs against the same chain.
            decimal before = await chain.GetAccountBalanceAsync(Address3);
            await SayAsync(recipient, "/start", nickname);
            var menu = await SayAsync(chatId, "/start", sender);

            var askContact = await PressAsync(chatId, menu.message_id, "transfer", m => m.from_bot);
            Assert.Equal("Введите адрес кошелька или никнейм", askContact.text);
            // An unknown nickname is refused, but the contact prompt still applies, so the next
            // reply to it is tried afresh.
            Assert.StartsWith("Получатель не найден", (await SayAsync(chatId, "@nobody" + chatId, sender, askContact.message_id)).text);
            var askAmount = await SayAsync(chatId, "@" + nickname, sender, askContact.message_id);
            Assert.Equal("Ожидаю данные:", askAmount.text);
            Assert.Equal("Неправильное кол-во монет", (await SayAsync(chatId, "2.5.1", sender, askAmount.message_id)).text);
            // The malformed amount above left the amount prompt usable; "2,5" with a comma is read
            // as 2.5, as the unit test checks.
            var confirm = await SayAsync(chatId, "2,5", sender, askAmount.message_id);
            Assert.Equal(["confirm_transfer"], confirm.Buttons);

            var receipt = await PressAsync(chatId, confirm.message_id, "confirm_transfer", m => m.text.StartsWith("Чек"));
            Assert.Contains($"Кому: `{Address3}`\r\nКол-во: 2.5 GARSATRO", receipt.text);
            Assert.Equal(before + 2.5m, await chain.GetAccountBalanceAsync(Address3));
            Assert.Equal($"Вам пришел перевод в размере 2.5 GARSATRO, от @{sender}", (await WaitForAsync(recipient, m => m.from_bot, receipt.message_id)).text);
        }

        [Fact]
        public async Task TransferWorksWithoutAUsernameAndIsNotShownAsFailedWhenTheRecipientCantBeTold()
        {
            // the sender registered with a username and has since dropped it; the recipient never wrote to the bot
            long recipient = chatId + 1;
            await bot.Accounts.InsertOneRecordAsync(chatId, Key2, $"former{chatId}");
            // The recipient's key is freshly generated and this chat never writes to the bot, so
            // the notice fails with "chat not found".
            await bot.Accounts.InsertOneRecordAsync(recipient, Nethereum.Signer.EthECKey.GenerateKey().GetPrivateKey(), $"silent{chatId}");
            var menu = await SayAsync(chatId, "/start", null);

            var askContact = await PressAsync(chatId, menu.message_id, "transfer", m => m.from_bot);
            // the button's handler deletes the menu after its prompt
            for (int i = 0; i < 50 && (await ChatAsync(chatId)).Any(m => m.message_id == menu.message_id); i++)
                await Task.Delay(200);
            Assert.DoesNotContain(await ChatAsync(chatId), m => m.message_id == menu.message_id);
            var askAmount = await SayAsync(chatId, $"@silent{chatId}", null, askContact.message_id);
            Assert.Equal("Ожидаю данные:", askAmount.text);
            var confirm = await SayAsync(chatId, "1", null, askAmount.message_id);

            var receipt = await PressAsync(chatId, confirm.message_id, "confirm_transfer", m => m.text.StartsWith("Чек"));
            // The sender's next bot message after the receipt is the success text, even though the
            // recipient could not be told.
            Assert.Equal("Перевод выполнен", (await WaitForAsync(chatId, m => m.from_bot, receipt.message_id)).text);
        }
    }
}
