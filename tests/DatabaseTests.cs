/*
 * Runs integration tests of the MongoDB-backed account and menu stores. Account tests insert
 * records under a fresh user id, then query them back through each lookup, in both directions
 * between id, username, wallet address and key. They also check what each lookup returns on a
 * miss. The menu test checks that the newest menu id stored for a user is the one read back.
 */
using PririTor.Classes;
using PririTor.Classes.MongoDB;
using Xunit;

namespace PririTor.Tests
{
    // needs the MongoDB stand-in that stubs/run.sh starts
    public class DatabaseTests
    {
        // ganache's deterministic accounts 7 and 8
        private const string Key7 = "0xa453611d9419d0e56f499079478fd72c37b251a94bfde4d19872c44cf65386e3";
        private const string Address7 = "0x28a8746e75304c0780E011BEd21C72cD78cd535E";
        private const string Key8 = "0x829e924fdf021ba3dbbc4225edfece9aca04b929d6e75613329ca6f1d31c0bb4";
        private const string Address8 = "0xACa94ef8bD5ffEE41947b4585a84BdA5a3d3DA6E";

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test draws its own id from
        /// [2^40, 2^50), which keeps it clear of records left by earlier runs.
        /// </summary>
        private readonly long userId = Random.Shared.NextInt64(1L << 40, 1L << 50);
        private readonly DBAccountManager accounts;

        public DatabaseTests()
        {
            var config = new ConfigReader();
            accounts = new DBAccountManager(config.GetMongoConnectionString(), config.GetMongoDBName(), config.GetMongoAccountCollectionName());
        }

        [Fact]
        public async Task InsertKeepsOneRecordPerUserThatTheLookUpsFind()
        {
            string username = $"user{userId}";
            await accounts.InsertOneRecordAsync(userId, Key7, username);
            // A second insert for the same id uses another key and name; the assertions below
            // expect the first record to stay.
            await accounts.InsertOneRecordAsync(userId, Key8, "someone_else");

            Assert.Equal(Address7, await accounts.GetUserWalletAddressAsync(userId));
            Assert.Equal(Address7, await accounts.GetUserAddressByUserName(username));
            Assert.Equal(userId, await accounts.GetUserIDByAddress(Address7));
            Assert.Equal(userId, await accounts.GetUserIDByNickName(username));
            Assert.Equal(Key7, await accounts.GetPrivateKeyByUserID(userId));
            Assert.Equal(username, await accounts.GetUserNameByWalletAddressAsync(Address7));

            // Misses come back differently: a name lookup gives an empty string, a nickname gives
            // 0, a wallet lookup gives null and a key lookup gives an empty string.
            Assert.Equal(string.Empty, await accounts.GetUserAddressByUserName($"nobody{userId}"));
            Assert.Equal(0, await accounts.GetUserIDByNickName($"nobody{userId}"));
            Assert.Null(await accounts.GetUserWalletAddressAsync(userId + 1));
            Assert.Equal(string.Empty, await accounts.GetPrivateKeyByUserID(userId + 1));
        }

        [Fact]
        public async Task UpdateKeyChangesKeyAndAddressOfAKnownUserOnly()
        {
            await accounts.InsertOneRecordAsync(userId, Key7, $"user{userId}");

            Assert.True(await accounts.UpdateUserKeyAsync(userId, Key8, $"user{userId}"));
            Assert.Equal(Key8, await accounts.GetPrivateKeyByUserID(userId));
            Assert.Equal(Address8, await accounts.GetUserAddressById(userId));
            // An unknown id is not created by an update; it returns false.
            Assert.False(await accounts.UpdateUserKeyAsync(userId + 1, Key8, "x"));
        }

        [Fact]
        public async Task MenuManagerKeepsTheLatestMenuId()
        {
            var menus = new DBMenuManager();
            // With no record yet, the menu id reads as 0.
            Assert.Equal(0, await menus.GetUserMenuID(userId));

            await menus.InsertOneRecordAsync(userId, 10);
            await menus.InsertOneRecordAsync(userId, 12);

            Assert.Equal(12, await menus.GetUserMenuID(userId));
        }
    }
}
