/*
 * Sends and edits the bot's inline keyboards in Telegram chats. The main menu has wallet, transfer
 * and settings buttons, and the settings menu has change-wallet and back buttons. Sending creates
 * a new message, while the Change methods replace the keyboard on the message the callback came
 * from. After each send or successful edit, the chat id and message id go to a shared static
 * DBMenuManager.
 */
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using PririTor.Classes.MongoDB;


namespace PririTor.Classes.Telegram
{
    internal class MenuSender
    {
        /// <summary>
        /// A single static instance shared by every call in this class.
        /// </summary>
        private static DBMenuManager dBMenuManager = new DBMenuManager();

        /// <summary>
        /// Three rows of one button each. The second argument of WithCallbackData is the string the
        /// bot receives when the button is pressed, so handlers must match wallet, transfer and
        /// settings exactly.
        /// </summary>
        private static readonly InlineKeyboardMarkup menuKeyboard = new(
             new[]
                        {
                // Первый ряд кнопок
                new[]
                {

                        InlineKeyboardButton.WithCallbackData("Мой кошелек 💰", "wallet"),
               },
                // Второй ряд кнопок
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("Перевод📱📲", "transfer"),

                },
                // Третий ряд кнопок
                new[]
                {
                        InlineKeyboardButton.WithCallbackData("Настройки ⚙️", "settings"),
                }
            });

        public static async Task SendFuncInlineKeyboard(TelegramBotClient botClient, Update update, CancellationToken cancellationToken, long userId = 0)
        {


            // A nonzero userId overrides the target chat. With the default 0, the chat comes from
            // update.Message, which must then be present.
            long id = userId != 0 ? userId : update.Message.Chat.Id;

            var sentMessage = await botClient.SendMessage(
                      chatId: id,
                      text: "Я создан для быстрого использования кошелька GARSATRO. 💸\r\nЧтобы отправить валюту, введите контакт или воспользуйтесь командой.",
                      replyMarkup: menuKeyboard,
                      cancellationToken: cancellationToken);

            // Runs only after SendMessage succeeds, passing the new message's id for this chat to
            // the database manager.
            await dBMenuManager.InsertOneRecordAsync(id, sentMessage.MessageId);

        }
        private static readonly InlineKeyboardMarkup settingsKeyboard = new(
            new[]
                       {
                // Первый ряд кнопок
                new[]
                {

                        InlineKeyboardButton.WithCallbackData("Сменить кошелек", "set_wallet"),
               },
                // Второй ряд кнопок
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("Вернутся", "back_to_menu"),

                }
            });


        /// <summary>
        /// Sends the same text and keyboard as the Update overload, but the default chat comes from
        /// the callback's message.
        /// </summary>
        public static async Task SendFuncInlineKeyboard(TelegramBotClient botClient, CallbackQuery callbackQuery, CancellationToken cancellationToken, long userId = 0)
        {

            long id = 0;
            if (userId != 0)
                id = userId;
            else
                id = callbackQuery.Message.Chat.Id;
            var sentMessage = await botClient.SendMessage(
                      chatId: id,
                      text: "Я создан для быстрого использования кошелька GARSATRO. 💸\r\nЧтобы отправить валюту, введите контакт или воспользуйтесь командой.",
                      replyMarkup: menuKeyboard,
                      cancellationToken: cancellationToken);


            await dBMenuManager.InsertOneRecordAsync(id, sentMessage.MessageId);

        }

        public static async Task ChangeInlineMenuKeyboardAsync(TelegramBotClient botClient, CallbackQuery callbackQuery, CancellationToken cancellationToken)
        {
            // Any exception from the edit or the database call is discarded. A failed edit
            // therefore also skips the database call, and the caller never sees the error.
            try
            {
                // Edits the keyboard in place on the clicked message, so no new message is sent
                // and the text stays the same.
                var sendMessage = await botClient.EditMessageReplyMarkup(callbackQuery.Message.Chat.Id, callbackQuery.Message.MessageId, replyMarkup: menuKeyboard, cancellationToken: cancellationToken);
                await dBMenuManager.InsertOneRecordAsync(callbackQuery.Message.Chat.Id, sendMessage.MessageId);
            }
            catch (Exception)
            {

            }
        }
        public static async Task ChangeInlineSettingsKeyboard(TelegramBotClient botClient, CallbackQuery callbackQuery, CancellationToken cancellationToken, int msgId = 0)
        {
            try
            {
                // Shows settingsKeyboard on the clicked message; its buttons produce the callback
                // data set_wallet and back_to_menu.
                var sendMessage =    await botClient.EditMessageReplyMarkup(callbackQuery.Message.Chat.Id, callbackQuery.Message.MessageId, replyMarkup: settingsKeyboard, cancellationToken: cancellationToken);

                await dBMenuManager.InsertOneRecordAsync(callbackQuery.Message.Chat.Id, sendMessage.MessageId);
            }
            catch (Exception)
            {

            }
        }
    }
}
