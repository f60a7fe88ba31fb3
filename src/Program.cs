/*
 * Runs the bot: it builds a Telegram client and an account store from ConfigReader, receives
 * updates and passes each one to RouteAsync. RouteAsync picks a handler from the callback data or,
 * for text, from the command or the text of the bot message being replied to. A transfer spans
 * several updates: StartTransferAsync puts a TransactionData under the chat id in the static
 * transfers dictionary, RequestConfirmationAsync adds the amount and offers a button, and the
 * confirm_transfer callback takes the entry out and sends it. SIGINT and SIGTERM cancel the one
 * token that stops receiving.
 */
using System.Runtime.InteropServices;
using PririTor.Classes.MongoDB;
using PririTor.Classes.Telegram;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;

namespace PririTor.Classes
{
    /// <summary>
    /// Запуск бота: получает обновления и передает каждое нужному отправителю
    /// </summary>
    internal class Program
    {
        // перевод, который пользователь сейчас заполняет (адрес, затем кол-во монет)
        private static readonly Dictionary<long, TransactionData> transfers = new();

        private static async Task Main()
        {
            using var cts = new CancellationTokenSource();
            // Setting Cancel keeps the runtime from ending the process at once; cancelling the
            // token instead lets ReceiveAsync stop and Main return.
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; cts.Cancel(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; cts.Cancel(); });
            await RunAsync(cts.Token);
        }

        internal static async Task RunAsync(CancellationToken cancellationToken)
        {
            var config = new ConfigReader();
            var botClient = new TelegramBotClient(new TelegramBotClientOptions(config.GetBotToken(), config.GetBotApiUrl()), cancellationToken: cancellationToken);
            var accountManager = new DBAccountManager(config.GetMongoConnectionString(), config.GetMongoDBName(), config.GetMongoAccountCollectionName());
            Console.WriteLine("Бот запущен");

            await botClient.ReceiveAsync(async (_, update, token) =>
            {
                // Any exception from a handler is printed and swallowed here, so one bad update
                // doesn't end the receive loop.
                try
                {
                    await RouteAsync(botClient, accountManager, update, token);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }, async (_, e, token) =>
            {
                Console.WriteLine(e.Message);
                await Task.Delay(1000, token);
            }, cancellationToken: cancellationToken);
        }

        private static async Task RouteAsync(TelegramBotClient botClient, DBAccountManager accountManager, Update update, CancellationToken cancellationToken)
        {
            // A callback without its message falls through to the text check below and is dropped
            // unanswered.
            if (update.CallbackQuery is { Message: not null } callback)
            {
                // The query is answered before dispatch, for every data value including unknown
                // ones, which clears the button's loading state in the client.
                await botClient.AnswerCallbackQuery(callback.Id, cancellationToken: cancellationToken);
                switch (callback.Data)
                {
                    case "wallet": await AccountSender.GetWalletInfoAsync(botClient, accountManager, callback, cancellationToken); break;
                    case "transfer": await AccountSender.TransferCoinsAsync(botClient, accountManager, callback, cancellationToken); break;
                    case "settings": await MenuSender.ChangeInlineSettingsKeyboard(botClient, callback, cancellationToken); break;
                    case "back_to_menu": await MenuSender.ChangeInlineMenuKeyboardAsync(botClient, callback, cancellationToken); break;
                    case "set_wallet": await AccountSender.RequestChangeAccountKeyAsync(botClient, callback, cancellationToken); break;
                    case "balance": await AccountSender.GetBalanceAsync(botClient, accountManager, callback, cancellationToken); break;
                    // The when clause takes the pending transfer out before sending, so pressing
                    // the same confirm button twice sends only once; with no pending entry the
                    // press does nothing.
                    case "confirm_transfer" when transfers.Remove(callback.Message.Chat.Id, out var data):
                        await AccountSender.SendTransaction(data, callback, botClient, cancellationToken, accountManager); break;
                }
                return;
            }
            if (update.Message is not { Text: { } text } message)
                return;

            // Prompts are told apart by the exact text of the bot message being replied to, so
            // these strings must match what the senders write.
            string? question = message.ReplyToMessage?.Text;
            // Order matters: commands win over replies, and the last branch treats any non-command
            // text that isn't a reply as a transfer recipient, so typing "@bob" starts a transfer.
            // A reply to "Ожидаю данные:" with no pending entry matches no branch and is ignored.
            if (text == "/start")
                await MenuSender.SendFuncInlineKeyboard(botClient, update, cancellationToken);
            else if (text == "/set_wallet")
                await AccountSender.RequestChangeAccountKeyAsync(botClient, update, cancellationToken);
            else if (text == "/balance")
                await AccountSender.GetBalanceAsync(botClient, accountManager, update, cancellationToken);
            else if (question == "Жду приватный ключ аккаунта")
                await SetWalletAsync(botClient, accountManager, update, cancellationToken);
            else if (question == "Ожидаю данные:" && transfers.TryGetValue(message.Chat.Id, out var data))
                await RequestConfirmationAsync(botClient, message, data, cancellationToken);
            else if (question == "Введите адрес кошелька или никнейм" || (question == null && !text.StartsWith('/')))
                await StartTransferAsync(botClient, accountManager, update, cancellationToken);
        }

        // ответ на "Жду приватный ключ аккаунта": регистрация или смена ключа
        private static async Task SetWalletAsync(TelegramBotClient botClient, DBAccountManager accountManager, Update update, CancellationToken cancellationToken)
        {
            Message message = update.Message!;
            try
            {
                // Going by the branches, true means the chat already has an account and its key is
                // replaced; false leads to a new record.
                if (await accountManager.CheckIndexForUniqueAsync(message.Chat.Id))
                    await accountManager.UpdateUserKeyAsync(message.Chat.Id, message.Text!, message.Chat.Username!);
                else
                    await accountManager.InsertOneRecordAsync(message.Chat.Id, message.Text!, message.Chat.Username!);
            }
            catch (ArgumentNullException)
            {
                // This catch must stay ahead of the next one: ArgumentNullException is an
                // ArgumentException, so the other order would answer a missing username with "not
                // a key".
                await botClient.SendMessage(message.Chat.Id, "У вас нет никнейма", cancellationToken: cancellationToken);
                return;
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                await botClient.SendMessage(message.Chat.Id, "Это не приватный ключ", cancellationToken: cancellationToken);
                return;
            }
            // Only success shows the menu again; after a refusal the old prompt still routes here,
            // so the user can reply to it once more.
            await MenuSender.SendFuncInlineKeyboard(botClient, update, cancellationToken);
        }

        // получатель перевода: адрес или @никнейм
        private static async Task StartTransferAsync(TelegramBotClient botClient, DBAccountManager accountManager, Update update, CancellationToken cancellationToken)
        {
            long chatId = update.Message!.Chat.Id;
            string to = await AccountSender.RequestTransferAddressAsync(accountManager, update, botClient, cancellationToken);
            if (string.IsNullOrEmpty(to))
            {
                await botClient.SendMessage(chatId, "Получатель не найден или у вас нет кошелька (/set_wallet)", cancellationToken: cancellationToken);
                return;
            }
            // Indexing by chat id replaces any pending transfer of this chat;
            // RequestConfirmationAsync fills in the amount later.
            transfers[chatId] = new TransactionData
            {
                to = to,
                from = await accountManager.GetUserAddressById(chatId),
                senderId = chatId,
                recipientId = await accountManager.GetUserIDByAddress(to)
            };
            await AccountSender.TransferCoinsAsync(botClient, accountManager, update, cancellationToken);
        }

        // ответ на "Ожидаю данные:": кол-во монет и кнопка подтверждения
        private static async Task RequestConfirmationAsync(TelegramBotClient botClient, Message message, TransactionData data, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception from parsing counts as a bad amount; the entry stays, so the user
                // can answer the amount prompt again, and a later amount overwrites this one.
                data.amount = await AccountSender.RequestTransferAmountAsync(message.Text!);
            }
            catch (Exception)
            {
                await botClient.SendMessage(message.Chat.Id, "Неправильное кол-во монет", cancellationToken: cancellationToken);
                return;
            }
            await botClient.SendMessage(message.Chat.Id, $"Перевести {data.amount} GARSATRO на {data.to}?",
                replyMarkup: new InlineKeyboardMarkup(InlineKeyboardButton.WithCallbackData("Подтвердить ✅", "confirm_transfer")),
                cancellationToken: cancellationToken);
        }
    }
}
