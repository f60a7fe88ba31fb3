/*
 * Loads config.json once into a JSON tree when the object is constructed, and exposes each setting
 * through its own getter: top-level ConnectionNet, bot.token and bot.apiUrl, and several mongo
 * entries, including the nested mongo.Columns names. Every getter walks the tree by fixed keys and
 * converts the node to text. A missing or empty value counts as an error, which the getter prints
 * to the console. Each getter catches its own exceptions and returns an empty string on failure,
 * so callers must check for empty before use. Edits to the file after construction are not seen by
 * an existing instance.
 */
using System.Text.Json.Nodes;

namespace PririTor.Classes
{
    /// <summary>
    /// Класс считывает значения из файла JSON с данными для подключения к MongoDB и Telegram API
    /// </summary>
    public class ConfigReader
    {
        private readonly StreamReader reader;
        //  файл JSON с необходимыми значениями хранится в корне проекта
        private readonly JsonNode config;

        /// <summary>
        /// Reads and parses the whole file here, outside any try block, so a missing file or
        /// malformed JSON makes the constructor itself throw instead of making the getters return
        /// empty strings.
        /// </summary>
        public ConfigReader()
        {
            // The relative path is resolved against the process working directory, so the file has
            // to sit in whatever directory the program is started from.
            reader = new StreamReader("config.json");
            config = JsonNode.Parse(reader.ReadToEnd());
            reader.Close();
        }

        /// <summary>
        /// Reads the top-level ConnectionNet key, looking it up twice: once for the empty check and
        /// once for the returned value.
        /// </summary>
        public string GetNetName()
        {
            try
            {
                // If the key is absent, the indexer yields null and ToString throws a
                // NullReferenceException; the catch below turns that into an empty result, just as
                // it does for the explicit empty check.
                if (string.IsNullOrEmpty(config["ConnectionNet"].ToString()))
                {
                    // This throw is caught by the same method's catch, so its only effect is to
                    // print the message before the empty string is returned.
                    throw new Exception("Ошибка чтения сети");
                }
                return config["ConnectionNet"].ToString();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // An empty string is the failure value for every getter here, so a key
                // deliberately set to empty cannot be told apart from a missing one.
                return string.Empty;
            }
        }
        /// <summary>
        /// Этот метод выдает токен Telegram-бота из файла конфиг
        /// </summary>
        /// <returns></returns>
        public string GetBotToken()
        {
            try
            {
                // Two-level lookup: with {"bot":{"token":"abc"}} this yields abc, because ToString
                // on a string node gives the bare text without quotes; if bot is missing, indexing
                // the null node throws and the method returns an empty string.
                string result = config["bot"]["token"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения токена");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }

        }
        /// <summary>
        /// Этот метод выдает адрес сервера Telegram Bot API из файла конфиг
        /// </summary>
        /// <returns></returns>
        public string GetBotApiUrl()
        {
            try
            {
                // Same two-level pattern under bot, using the apiUrl key.
                string result = config["bot"]["apiUrl"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения адреса Bot API");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        /// <summary>
        /// Чтение имя коллекции MongoDB, в которой хранятся id последнего сообщения меню
        /// </summary>
        /// <returns></returns>
        public string GetMenuDBName()
        {
            try
            {
                // A non-string value comes back as its JSON text, so a number 5 stored here is
                // returned as "5".
                string result = config["mongo"]["menuMessageCollection"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия коллекции с id меню");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        /// <summary>
        /// Чтение имя коллекции MongoDB, в которой хранятся все транзакции
        /// </summary>
        /// <returns></returns>
        public string GetTransactionsDBName()
        {
            try
            {
                string result = config["mongo"]["transactionsCollectionName"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия бд");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        /// <summary>
        /// Этот метод возвращает строку подключения MongoDB из файла конфиг.
        /// </summary>
        /// <returns>Строка подключения MongoDB.</returns>
        public string GetMongoConnectionString()
        {
            try
            {
                // The connection string is returned exactly as written, with no check of its
                // format.
                string result = config["mongo"]["connectionURL"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения строки подключения mongo");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }

        }
        /// <summary>
        /// Этот метод возвращает название базы данных MongoDB из файла конфиг.
        /// </summary>
        /// <returns>Название базы данных MongoDB.</returns>
        public string GetMongoDBName()
        {
            try
            {
                string result = config["mongo"]["dbName"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия бд");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        /// <summary>
        /// Эти методы возвращают ключи баз данных MongoDB из файла конфиг.
        /// </summary>
        /// <returns> последовательность ключей</returns>
        public string GetMongoAccountCollectionName()
        {
            try
            {
                string result = config["mongo"]["accountsCollectionName"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия коллекции с аккаунтами");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        public string GetMongoColumnUserID()
        {
            try
            {
                // Three-level lookup of mongo.Columns.userID; a missing Columns object fails the
                // same way as a missing leaf and gives an empty string.
                string result = config["mongo"]["Columns"]["userID"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия коллекции с аккаунтами");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        public string GetMongoColumnPrivateKey()
        {
            try
            {
                // Same nested Columns lookup, using the privateKey key.
                string result = config["mongo"]["Columns"]["privateKey"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия коллекции с аккаунтами");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        public string GetMongoColumnUserAddress()
        {
            try
            {
                // Same nested Columns lookup, using the userAddress key.
                string result = config["mongo"]["Columns"]["userAddress"].ToString();
                if (string.IsNullOrEmpty(result))
                {
                    throw new Exception("Ошибка чтения названия коллекции с аккаунтами");
                }
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
    }
}
