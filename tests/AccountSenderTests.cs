/*
 * Checks that transfer amounts parse with either a dot or a comma as the decimal separator, and
 * that two separators or an inner space make the parse throw.
 */
using PririTor.Classes.Telegram;
using Xunit;

namespace PririTor.Tests
{
    public class AccountSenderTests
    {
        [Fact]
        public async Task TransferAmountTakesEitherSeparatorAndRefusesTwoOrASpace()
        {
            Assert.Equal(1.5m, await AccountSender.RequestTransferAmountAsync("1.5"));
            Assert.Equal(1.5m, await AccountSender.RequestTransferAmountAsync("1,5"));
            await Assert.ThrowsAnyAsync<Exception>(() => AccountSender.RequestTransferAmountAsync("1.5.0"));
            await Assert.ThrowsAnyAsync<Exception>(() => AccountSender.RequestTransferAmountAsync("1 5"));
        }
    }
}
