/*
 * Stores, for each Telegram user id, the id of the message that holds that user's menu, in a
 * MongoDB collection whose names come from ConfigReader. InsertOneRecordAsync writes or overwrites
 * the record, and GetUserMenuID reads it back.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace PririTor.Classes.MongoDB
{
    /// <summary>
    /// Хранит id последнего сообщения меню каждого пользователя
    /// </summary>
    public class DBMenuManager
    {
        private readonly MongoClient mongoClient;
        private readonly IMongoDatabase menuDB;
        private readonly IMongoCollection<BsonDocument> menus;

        public DBMenuManager()
        {
            ConfigReader config = new();
            mongoClient = new MongoClient(config.GetMongoConnectionString());
            menuDB = mongoClient.GetDatabase(config.GetMongoDBName());
            menus = menuDB.GetCollection<BsonDocument>(config.GetMenuDBName());
        }

        public async Task InsertOneRecordAsync(long userId, int messageId)
        {
            var filter = new BsonDocument
            {
                { "userId", userId }
            };
            var document = new BsonDocument
            {
                { "userId", userId },
                { "messageId", messageId }
            };

            // The upsert replaces any record with this userId instead of adding a second one, so a
            // new menu id overwrites the old one.
            await menus.ReplaceOneAsync(filter, document, new ReplaceOptions { IsUpsert = true });
        }
        public async Task<int> GetUserMenuID(long userId)
        {
            var searchBson = new BsonDocument
            {
                { "userId", userId }
            };

            var result = await menus.Find(searchBson).FirstOrDefaultAsync();

            // A user with no record gets 0 rather than an error.
            return result == null ? 0 : result["messageId"].ToInt32();
        }
    }
}
