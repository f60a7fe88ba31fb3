/*
 * Wraps Nethereum calls against the network named by ConfigReader.GetNetName, which
 * Networks.networksCollection resolves to an RPC address and chain id. An instance built with a
 * private key carries a signing account, so it can report its address and its own balance and can
 * send coins. The parameterless instance has no account and serves read-only queries: the balance
 * of a given address, token balances and block transactions. Each instance reads the configured
 * network name when it is constructed.
 */
using Nethereum.Contracts;
using Nethereum.Hex.HexTypes;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.StandardTokenEIP20;
using Nethereum.Util;
using Nethereum.Web3;
using Nethereum.Web3.Accounts;
using System.Numerics;

namespace PririTor.Classes.Netherium_Service
{

    internal class GarsatroService
    {
        /// <summary>
        /// Only the private-key constructor sets this field, so members that use it need an
        /// instance created that way.
        /// </summary>
        private readonly   Account account;
        private readonly   Web3 web3;

        private readonly ConfigReader reader = new();

        public GarsatroService()
        {
           // The configured name must be a key of networksCollection; otherwise the dictionary
           // indexer throws KeyNotFoundException.
           web3 = new Web3(Networks.networksCollection[reader.GetNetName()].HttpsAddress);
        }
        public GarsatroService( string privateKey)
        {
            account = new Account(privateKey, Networks.networksCollection[reader.GetNetName()].ChainID);
            // Passing the account to Web3 lets transfers be signed locally with the chain id that
            // was given to Account.
            this.web3 = new Web3(account, Networks.networksCollection[reader.GetNetName()].HttpsAddress);
        }

        public async Task<string> GetUserAddressAsync()
        {
            // The address is derived locally from the key, so this makes no network request.
            return await Task.FromResult(account.Address);
        }
        
        public async Task<decimal> GetAccountBalanceAsync()
        {
            HexBigInteger balanceWei = await web3.Eth.GetBalance.SendRequestAsync(account.Address);
            // FromWei converts from wei using 18 decimals: 2500000000000000000 wei becomes 2.5.
            return Web3.Convert.FromWei(balanceWei.Value);
        }
        public async Task<decimal> GetAccountBalanceAsync(string address)
        {
            HexBigInteger balanceWei = await web3.Eth.GetBalance.SendRequestAsync(address);
            return Web3.Convert.FromWei(balanceWei.Value);
        }
        public async Task<string> GetTokenBalanceAsync(string userAddress, string contractAddress, bool inWei = false)
        {
            var tokenService = new StandardTokenService(web3, contractAddress);
            string symbol = await tokenService.SymbolQueryAsync();
            BigInteger balance = await tokenService.BalanceOfQueryAsync(userAddress);

            if (inWei)
            {
                return symbol + " " + balance.ToString();
            }
            else
            {
                // DecimalsQueryAsync supplies the token's own decimals, so with 6 decimals a
                // balance of 1234567 becomes 1.234567. With inWei the raw integer is returned
                // instead; both results are prefixed by the symbol.
                return symbol + " " + Web3.Convert.FromWei(balance, await tokenService.DecimalsQueryAsync()).ToString();
            }
        }
        public async Task<Transaction[]> GetTransactionsAsync()
        {
      
         // Reads the latest block number, then fetches that block with its full transactions: two
         // requests in sequence.
         var blockWithTransactions =  await web3.Eth.Blocks.GetBlockWithTransactionsByNumber.SendRequestAsync(await web3.Eth.Blocks.GetBlockNumber.SendRequestAsync());

            return blockWithTransactions.Transactions;
        }
        public async Task<Transaction[]> GetTransactionsAsync(HexBigInteger blockNumber)
        {
         var blockWithTransactions =  await web3.Eth.Blocks.GetBlockWithTransactionsByNumber.SendRequestAsync(blockNumber);

            return blockWithTransactions.Transactions;
        }

        public async Task<TransactionReceipt> CoinsTransferWithWaitingAsync(string transferTo, decimal amount)
        {
            // The node reports the gas price in wei, and it is converted to Gwei (3000000000 wei
            // becomes 3) because the transfer service takes its gas price in Gwei.
            decimal gasForTransfer = Web3.Convert.FromWei((await web3.Eth.GasPrice.SendRequestAsync()).Value, UnitConversion.EthUnit.Gwei);
            var receipt = await web3.Eth.GetEtherTransferService()
                .TransferEtherAndWaitForReceiptAsync(transferTo, amount, gasForTransfer);

            // The method awaits the receipt before returning. A transaction that was mined but
            // failed throws instead of being returned.
            if (receipt.Succeeded())
                return receipt;
            else throw new Exception("Транзакция не обработанна, попробуйте еще раз");
        }
    }
}
