/*
 * Keeps one MongoDB document per user with the fields userId, address, privateKey and username,
 * and finds or updates records by any of those fields. Callers never supply the address:
 * GarsatroService derives it from the private key whenever a key is inserted or replaced. Every
 * lookup and update first runs one of the Check...ForUniqueAsync existence queries. If nothing
 * matches, it returns a sentinel (null, empty string, 0 or false); otherwise it reads the first
 * matching document. The constructor opens the collection handle once, and all methods share it.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using PririTor.Classes.Netherium_Service;

namespace PririTor.Classes.MongoDB
{
    public class DBAccountManager
    {
        private readonly MongoClient mongoClient;
        private readonly IMongoDatabase usersDB;
        /// <summary>
        /// Documents are untyped BsonDocument, so field names are plain strings and must be spelled
        /// the same in inserts, filters and reads.
        /// </summary>
        private readonly IMongoCollection<BsonDocument> users;

        /// <summary>
        /// mongoAddress is a MongoDB connection string. Building the client, database and
        /// collection handles does not query the server.
        /// </summary>
        public DBAccountManager(string mongoAddress, string databaseName, string collectionName)
        {
            mongoClient = new MongoClient(mongoAddress);
            usersDB = mongoClient.GetDatabase(databaseName);
            users = usersDB.GetCollection<BsonDocument>(collectionName);
        }

        public async Task InsertOneRecordAsync(long userId, string privateKey, string username)
        {

            // A null username throws before the key is turned into an address or the database is
            // touched.
            if (username == null)
                throw new ArgumentNullException("У вас нет никнейма");

            // The stored address is computed from privateKey, so a record's address always matches
            // its key.
            GarsatroService garsatroService = new(privateKey);
            BsonDocument document = new()
            {
                { "userId", userId },
                { "address", await garsatroService.GetUserAddressAsync() },
                { "privateKey", privateKey },
                { "username", username }
            };

            // CheckIndexForUniqueAsync returns true when a document with this userId already
            // exists. The insert below therefore runs only for a new userId, and an existing
            // record is left unchanged without any error.
            var checkIndex = await CheckIndexForUniqueAsync(userId);


            if (!checkIndex)
                await users.InsertOneAsync(document);



        }
        /// <summary>
        /// Returns true when at least one document has this userId and false when none does. It
        /// loads all matching documents in order to count them.
        /// </summary>
        public async Task<bool> CheckIndexForUniqueAsync(long userId)
        {
            var searchBson = new BsonDocument
            {
                { "userId", userId }
            };

            var result = await users.Find(searchBson).ToListAsync();

            if (result.Count > 0)
            {
                return true;
            }
            else return false;

        }
        /// <summary>
        /// Same existence test as CheckIndexForUniqueAsync, but with an equality filter on
        /// username.
        /// </summary>
        public async Task<bool> CheckUserNameForUniqueAsync(string username)
        {
            var searchBson = new BsonDocument
            {
                { "username", username }
            };

            var result = await users.Find(searchBson).ToListAsync();

            if (result.Count > 0)
            {
                return true;
            }
            else return false;

        }
        public async Task<string> GetUserWalletAddressAsync(long userId)
        {

            // A missing user yields null here, whereas GetUserAddressById returns an empty string
            // for the same case.
            if (!await CheckIndexForUniqueAsync(userId))
                return null!;
            var BsonID = new BsonDocument
             {
            { "userId", userId }
             };

            // FirstAsync throws when nothing matches, which is why the existence check runs first.
            // If several documents share the userId, the first one returned wins.
            return (await users.Find(BsonID).FirstAsync())["address"].ToString()!;
        }
        /// <summary>
        /// Replaces key, address and username together. The address is recomputed from the new key
        /// so the two stay consistent.
        /// </summary>
        public async Task<bool> UpdateUserKeyAsync(long userId, string key, string username)
        {

            if (!await CheckIndexForUniqueAsync(userId))
                return false;

            GarsatroService garsatroService = new(key);

            var filter = new BsonDocument
            {
                { "userId", userId }
            };

            var update = new BsonDocument
            {
                { "$set", new BsonDocument
                    {
                        { "privateKey", key },
                        { "address", await garsatroService.GetUserAddressAsync() },
                        { "username", username }
                    }
                }
            };

            // UpdateOneAsync changes at most one document, even if several share the userId.
            var result = await users.UpdateOneAsync(filter, update);

            // ModifiedCount counts only real changes. Writing back the same key and username gives
            // 0, so the method returns false even though the user exists.
            if (result.ModifiedCount > 0)
                return true;

            return false;
        }
        /// <summary>
        /// Changes only the username. It does not check whether another user already has that name;
        /// callers needing unique names call CheckUserNameForUniqueAsync first.
        /// </summary>
        public async Task<bool> UpdateUserNameAsync(long userId, string username)
        {

            if (!await CheckIndexForUniqueAsync(userId))
                return false;

            var filter = new BsonDocument
            {
                { "userId", userId }
            };

            var update = new BsonDocument
            {
                { "$set", new BsonDocument
                    {

                        { "username", username }
                    }
                }
            };

            var result = await users.UpdateOneAsync(filter, update);

            if (result.ModifiedCount > 0)
                return true;

            return false;
        }
        public async Task<string> GetUserAddressById(long userId)
        {
            if (!await CheckIndexForUniqueAsync(userId))
                return string.Empty;
            var BsonID = new BsonDocument
             {
            { "userId", userId }
             };

            return (await users.Find(BsonID).FirstAsync())["address"].ToString()!;

        }
        /// <summary>
        /// Returns an empty string when no document has this username, otherwise the address from
        /// the first match.
        /// </summary>
        public async Task<string> GetUserAddressByUserName(string username)
        {
            if (!await CheckUserNameForUniqueAsync(username))
                return string.Empty;
            var usernameBsonDocument = new BsonDocument
             {
            { "username", username }
             };

            return (await users.Find(usernameBsonDocument).FirstAsync())["address"].ToString()!;
        }
        public async Task<bool> CheckAddressForUniqueAsync(string address)
        {
            var searchBson = new BsonDocument
            {
                { "address", address }
            };

            var result = await users.Find(searchBson).ToListAsync();

            if (result.Count > 0)
            {
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Returns 0 when the address is unknown, so that result cannot be told apart from a stored
        /// userId of 0.
        /// </summary>
        public async Task<long> GetUserIDByAddress(string address)
        {
            if (!await CheckAddressForUniqueAsync(address))
                return 0;
            var addressBsonDocument = new BsonDocument
             {
            { "address", address }
             };

            // userId is read back as text and then parsed: a stored 123456 becomes "123456" and
            // then 123456L.
            return long.Parse((await users.Find(addressBsonDocument).FirstAsync())["userId"].ToString()!);
        }
        public async Task<long> GetUserIDByNickName(string nickname)
        {
            if (!await CheckUserNameForUniqueAsync(nickname))
                return 0;
            var nicknameBsonDocument = new BsonDocument
             {
            { "username", nickname }
             };

            return long.Parse((await users.Find(nicknameBsonDocument).FirstAsync())["userId"].ToString()!);
        }
        /// <summary>
        /// Returns the stored private key as text, or an empty string for an unknown userID.
        /// </summary>
        public async Task<string> GetPrivateKeyByUserID(long userID)
        {
            if (!await CheckIndexForUniqueAsync(userID))
                return string.Empty;
            var BsonID = new BsonDocument
             {
            { "userId", userID }
             };

            return (await users.Find(BsonID).FirstAsync())["privateKey"].ToString()!;

        }
        /// <summary>
        /// Reverse lookup from wallet address to username. Returns an empty string when the address
        /// is not stored.
        /// </summary>
        public async Task<string> GetUserNameByWalletAddressAsync(string address)
        {

            if (!await CheckAddressForUniqueAsync(address))
                return string.Empty;
            var addressBsonDocument = new BsonDocument
             {
            { "address", address }
             };

            return (await users.Find(addressBsonDocument).FirstAsync())["username"].ToString()!;
        }
        }
}
