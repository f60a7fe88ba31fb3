/*
 * Static helpers drive the wallet conversation in a Telegram bot: they ask for a transfer
 * recipient or a private key, report balance and wallet details, parse a typed amount, send a
 * transfer and notify its recipient. Most actions come in pairs, one taking a CallbackQuery from
 * an inline button and one taking an Update with a typed message. Both use the chat id as the user
 * key for DBAccountManager lookups. Prompts use ForceReplyMarkup, so the user's answer arrives as
 * a reply. A static DBMenuManager supplies each chat's stored menu message id, so text-driven
 * paths can delete that menu.
 */
using Telegram.Bot.Types.ReplyMarkups;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot;
using PririTor.Classes.MongoDB;
using PririTor.Classes.Netherium_Service;
using System.Globalization;
using System.Numerics;




namespace PririTor.Classes.Telegram
{

    class AccountSender
    {
        /// <summary>
        /// Shared by every call and every chat; GetUserMenuID returns the stored id of a chat's
        /// last menu message, and the code below treats a default value as no stored menu, so
        /// nothing is deleted.
        /// </summary>
        private static DBMenuManager dBMenuManager = new();
        //  отправка сообщения с кнопкой перевода монет
        public static async Task TransferCoinsAsync(TelegramBotClient botClient, DBAccountManager accountManager, CallbackQuery callbackQuery, CancellationToken cancellationToken)
        {
            // Selective ForceReply opens a reply field in the chat, and the placeholder invites
            // either a wallet address or an account nickname.
            await botClient.SendMessage(
                chatId: callbackQuery.Message.Chat.Id,
                text: $"Введите адрес кошелька или никнейм",
                replyMarkup: new ForceReplyMarkup { Selective = true, InputFieldPlaceholder = "Адрес кошелька/ник аккаунта" },
                cancellationToken: cancellationToken
                );
            // Keeps the stored username current with any '@' removed, which is the form
            // RequestTransferAddressAsync passes to GetUserAddressByUserName when another user
            // names this one.
            if (callbackQuery.Message.Chat.Username != null)
                await accountManager.UpdateUserNameAsync(callbackQuery.Message.Chat.Id, callbackQuery.Message.Chat.Username.Replace("@", ""));
            try
            {
                // Removes the message that carried the pressed button; any failure is swallowed,
                // so the prompt already sent still stands.
                await botClient.DeleteMessage(callbackQuery.Message.Chat.Id, callbackQuery.Message.MessageId, cancellationToken);
            }
            catch (Exception)
            { }

        }
        /// <summary>
        /// Handles a typed message in a fixed order: it runs RequestTransferAddressAsync on the
        /// text, which may report an address error in the chat, then refreshes the username, asks
        /// for address and amount, and finally deletes the stored menu message.
        /// </summary>
        public static async Task TransferCoinsAsync(TelegramBotClient botClient, DBAccountManager accountManager, Update update, CancellationToken cancellationToken)
        {
            await RequestTransferAddressAsync(accountManager, update, botClient, cancellationToken);
            if (update.Message.Chat.Username != null)
                await accountManager.UpdateUserNameAsync(update.Message.Chat.Id, update.Message.Chat.Username.Replace("@", ""));
            await botClient.SendMessage(
                chatId: update.Message.Chat.Id,
                text: $"Ожидаю данные:",
                replyMarkup: new ForceReplyMarkup { Selective = true, InputFieldPlaceholder = "Адрес кошелька/ник аккаунта и кол-во монет" },
                cancellationToken: cancellationToken
                );
            try
            {
                var result = await dBMenuManager.GetUserMenuID(update.Message.Chat.Id);
                if (result != default)
                { await botClient.DeleteMessage(update.Message.Chat.Id, result, cancellationToken); }

            }
            catch (Exception)
            { }
        }
        // отправка сообщения о балансе
        public static async Task GetBalanceAsync(TelegramBotClient botClient, DBAccountManager accountManager, CallbackQuery callbackQuery, CancellationToken cancellationToken)
        {
            GarsatroService garsatroService = new GarsatroService();
            // An empty address means no wallet is bound to this chat, so the user gets the
            // /set_wallet hint and no balance request is made.
            string userAddress = await accountManager.GetUserWalletAddressAsync(callbackQuery.Message.Chat.Id);
            if (string.IsNullOrEmpty(userAddress))
            {
                await botClient.SendMessage(chatId: callbackQuery.Message.Chat.Id, text: "У вас нет активного кошелька, чтобы его добавить воспользуйтесь /set_wallet", cancellationToken: cancellationToken);
                return;
            }
            // This call is outside any try block, so an exception while reading the balance
            // reaches the caller.
            decimal balance = await garsatroService.GetAccountBalanceAsync(userAddress);
            await botClient.SendMessage(chatId: callbackQuery.Message.Chat.Id, text: $"Ваш баланс {balance} GARSATRO", cancellationToken: cancellationToken);
            try
            {
                // The old menu message is deleted before a fresh menu is sent, so the new menu
                // ends up below the balance line.
                await botClient.DeleteMessage(callbackQuery.Message.Chat.Id, callbackQuery.Message.MessageId, cancellationToken);
            }
            catch (Exception)
            { }
            await MenuSender.SendFuncInlineKeyboard(botClient, callbackQuery, cancellationToken);

        }
        // отправка сообщения о балансе
        public static async Task GetBalanceAsync(TelegramBotClient botClient, DBAccountManager accountManager, Update update, CancellationToken cancellationToken)
        {
            GarsatroService garsatroService = new GarsatroService();
            string userAddress = await accountManager.GetUserWalletAddressAsync(update.Message.Chat.Id);
            if (string.IsNullOrEmpty(userAddress))
            {
                await botClient.SendMessage(chatId: update.Message.Chat.Id, text: "У вас нет активного кошелька, чтобы его добавить воспользуйтесь /set_wallet", cancellationToken: cancellationToken);
                return;
            }
            decimal balance = await garsatroService.GetAccountBalanceAsync(userAddress);
            await botClient.SendMessage(chatId: update.Message.Chat.Id, text: $"Ваш баланс {balance} GARSATRO", cancellationToken: cancellationToken);
            try
            {
                // An Update carries no button message, so the menu id comes from DBMenuManager;
                // unlike the callback path, a failure here is reported to the user, yet the fresh
                // menu is still sent afterwards.
                var result = await dBMenuManager.GetUserMenuID(update.Message.Chat.Id);
                if (result != default)
                { await botClient.DeleteMessage(update.Message.Chat.Id, result, cancellationToken); }

            }
            catch (Exception)
            {
                await botClient.SendMessage(chatId: update.Message.Chat.Id, text: "Ошибка получения данных", cancellationToken: cancellationToken);
            }
            await MenuSender.SendFuncInlineKeyboard(botClient, update, cancellationToken);

        }

        /// <summary>
        /// Every step runs inside one try block, so a failure at any point, including the final
        /// deletion or the menu send, produces the single error message and skips the remaining
        /// steps.
        /// </summary>
        public static async Task GetWalletInfoAsync(TelegramBotClient botClient, DBAccountManager dbManager, CallbackQuery callback, CancellationToken cancellationToken)

        {
            try
            {
                var garsatroService = new GarsatroService();

                // Получение адреса кошелька из базы данных
                var address = await dbManager.GetUserWalletAddressAsync(callback.Message.Chat.Id);

                // Получение баланса кошелька
                decimal balance = await garsatroService.GetAccountBalanceAsync(address);


                // Backticks make Markdown render the address as inline code.
                await botClient.SendMessage(
                    chatId: callback.Message.Chat.Id,
                    text: $"Адрес кошелька: `{address}`\r\nБаланс кошелька: {balance}",
                    parseMode: ParseMode.Markdown,
                    cancellationToken: cancellationToken);
                await botClient.DeleteMessage(callback.Message.Chat.Id, callback.Message.MessageId, cancellationToken);
                await MenuSender.SendFuncInlineKeyboard(botClient, callback, cancellationToken);
            }
            catch (Exception)
            {
                await botClient.SendMessage(chatId: callback.Message.Chat.Id, text: $"Ошибка получения данных", cancellationToken: cancellationToken);

            }


        }

        /// <summary>
        /// Deletes the button message before prompting; if either the deletion or the prompt fails,
        /// the menu is resent instead, so a failed deletion means no prompt is shown.
        /// </summary>
        public static async Task RequestChangeAccountKeyAsync(TelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            try
            {
                await botClient.DeleteMessage(callback.Message.Chat.Id, callback.Message.MessageId, cancellationToken);

                await botClient.SendMessage(
                    chatId: callback.Message.Chat.Id,
                    text: "Жду приватный ключ аккаунта",
                    replyMarkup: new ForceReplyMarkup { Selective = true },
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                await MenuSender.SendFuncInlineKeyboard(botClient, callback, cancellationToken);
            }
        }
        /// <summary>
        /// Text-command version: the stored menu is deleted on a best-effort basis, and the
        /// private-key prompt is always sent.
        /// </summary>
        public static async Task RequestChangeAccountKeyAsync(TelegramBotClient botClient, Update update, CancellationToken cancellationToken)
        {


            try
            {
                var result = await dBMenuManager.GetUserMenuID(update.Message.Chat.Id);
                if (result != default)
                { await botClient.DeleteMessage(update.Message.Chat.Id, result, cancellationToken); }
            }
            catch (Exception)
            { }

            await botClient.SendMessage(
                chatId: update.Message.Chat.Id,
                text: "Жду приватный ключ аккаунта",
                replyMarkup: new ForceReplyMarkup { Selective = true },
                cancellationToken: cancellationToken);
        }
        /// <summary>
        /// Returns the recipient address for a typed message, or an empty string when
        /// CheckIndexForUniqueAsync returns false or any step throws; only the throwing case sends
        /// the user a message.
        /// </summary>
        public static async Task<string> RequestTransferAddressAsync(DBAccountManager dBAccount, Update update, TelegramBotClient botClient, CancellationToken cancellationToken)
        {
            try
            {
                if (!await dBAccount.CheckIndexForUniqueAsync(update.Message.Chat.Id))
                    return string.Empty;
                // All spaces are removed first, so "ab c" becomes "abc". Text containing '@' is
                // treated as a username: "@ alice" becomes "alice" and is resolved through
                // GetUserAddressByUserName. Any other text is returned as the address.
                string address = update.Message.Text.Replace(" ", "");
                if (address.Contains('@'))
                {
                    address = await dBAccount.GetUserAddressByUserName(address.Replace(" ", "").Replace("@", ""));
                    return address;
                }
                else { return address; }
            }
            catch (Exception)
            {
                await botClient.SendMessage(chatId: update.Message.Chat.Id, text: "Ошибка в адресе", cancellationToken: cancellationToken);
                return string.Empty;
            }


        }
        /// <summary>
        /// Declared async without any await, so its exceptions are stored in the returned task and
        /// only surface when that task is awaited.
        /// </summary>
        public static async Task<decimal> RequestTransferAmountAsync(string msg)
        {
            // Used first as a count of '.' and ',' characters, then overwritten with the parsed
            // value.
            decimal amount = 0;
            // проверка на наличие точки
            foreach (char c in msg)
            {
                // The count is checked before each character is examined, so the exception fires
                // on the character after the second separator. For example, "1.5" counts one
                // separator and passes, while "1.2.3" reaches two at the second '.' and throws on
                // '3'. Any space throws.
                if (amount > 1)
                    throw new Exception("Не правильное число");
                else if (c == ' ')
                    throw new Exception("Обнаружен пустой символ");
                else if (c == '.') amount += 1;
                else if (c == ',') amount += 1;

            }
            // Dots become commas because ru-RU uses ',' as its decimal separator, so "1.5" becomes
            // "1,5" and parses to 1.5; an empty string passes the loop and fails here.
            amount = decimal.Parse(msg.Replace('.', ','), CultureInfo.GetCultureInfo("ru-RU"));
            return amount;
        }
        public static async Task<decimal> RequestTransferAmountAsync(CallbackQuery callback, TelegramBotClient botClient, CancellationToken cancellationToken)
        {
            try
            {
                // Parses the callback message's text with the same dot-to-comma conversion, but
                // without the separator checks.
                return decimal.Parse(callback.Message.Text.Replace('.', ','), CultureInfo.GetCultureInfo("ru-RU"));
            }
            catch (Exception)
            {
                await botClient.SendMessage(chatId: callback.Message.Chat.Id, text: $"Неправильное кол-во монет", cancellationToken: cancellationToken);
                // 0 is the failure marker, so a typed 0 cannot be told apart from a parse error.
                return 0;
            }
        }

        /// <summary>
        /// The private key is read before the try block, so a lookup failure propagates to the
        /// caller without any message to the user.
        /// </summary>
        public static async Task SendTransaction(TransactionData dataForTransaction, CallbackQuery callback, TelegramBotClient botClient, CancellationToken cancellationToken, DBAccountManager dBAccountManager)
        {
            // чтение из базы приватного ключа
            string privateKey = await dBAccountManager.GetPrivateKeyByUserID(callback.Message.Chat.Id);
            //создание экземпляра GarsatroService с передачей ключа
            GarsatroService garsatroService = new GarsatroService(privateKey);
            //отправка транзакции
            bool transferred = false;
            try
            {

                await garsatroService.CoinsTransferWithWaitingAsync(dataForTransaction.to, dataForTransaction.amount); 
                // Set only after CoinsTransferWithWaitingAsync returns, so if the receipt, the
                // balance query or the notification fails afterwards, the catch reports the
                // transfer as done rather than as an address or connection error.
                transferred = true;
                // The receipt shows sender and recipient as inline code, plus a balance fetched
                // after the transfer by the parameterless GetAccountBalanceAsync on the service
                // built with the sender's key.
                await botClient.SendMessage(chatId: callback.Message.Chat.Id, text: $"Чек транзакции:\r\n\r\nОт кого: `{dataForTransaction.from}`\r\nКому: `{dataForTransaction.to}`\r\nКол-во: {dataForTransaction.amount} GARSATRO\r\nБаланс после перевода : {await garsatroService.GetAccountBalanceAsync()}", parseMode: ParseMode.Markdown, cancellationToken: cancellationToken);
                // Notifies only when recipientId is non-null and non-zero; 0 is the field's
                // default, so a transfer with no known recipient chat skips the notice.
                if (dataForTransaction.recipientId is long recipientId and not 0)
                    await NotifyUserForTransaction(botClient, cancellationToken, recipientId, dataForTransaction.amount, callback.Message.Chat.Username);
            }
            catch (Exception)
            {
                await botClient.SendMessage(chatId: callback.Message.Chat.Id, text: transferred ? "Перевод выполнен" : $"Ошибка:\r\nНе правильный адрес или нет соединения с сервером", cancellationToken: cancellationToken);
            }

        }

        /// <summary>
        /// Sends to the recipient's chat; a null username is interpolated as empty text, which
        /// leaves a bare @ in the message.
        /// </summary>
        public static async Task NotifyUserForTransaction(TelegramBotClient botClient, CancellationToken cancellationToken, long notifyChatID, decimal coins, string username)
        {
            await botClient.SendMessage(chatId: notifyChatID, text: $"Вам пришел перевод в размере {coins} GARSATRO, от @{username}", cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Mutable holder for one transfer's details, filled in field by field; recipientId starts at 0
    /// rather than null, and SendTransaction handles 0 the same way as null.
    /// </summary>
    class TransactionData
    {
        public string to = string.Empty;
        public string from = string.Empty;
        public decimal amount;
        public long senderId;
        public long? recipientId = 0;
        public async Task<BigInteger> GetBigIntegerAmount()
        {
            // Formats the decimal with the current culture and parses the text as a BigInteger, so
            // only whole values convert: 25 gives 25, while 1.5 or 2.0 throws a FormatException
            // that is stored in the returned task.
            return await Task.FromResult(BigInteger.Parse(amount.ToString()));
        }
    }
}
