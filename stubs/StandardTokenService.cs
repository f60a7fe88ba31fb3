// Stand-in for Nethereum.StandardTokenEIP20.StandardTokenService: that package is not served, so this class
// keeps the three queries GarsatroService calls and hands them on to Nethereum.Contracts' ERC-20 service.
using System.Numerics;
using Nethereum.Contracts.Standards.ERC20;

namespace Nethereum.StandardTokenEIP20
{
    public class StandardTokenService
    {
        private readonly ERC20ContractService contractService;

        public StandardTokenService(Web3.Web3 web3, string contractAddress)
        {
            contractService = web3.Eth.ERC20.GetContractService(contractAddress);
        }

        public Task<string> SymbolQueryAsync() => contractService.SymbolQueryAsync();

        public Task<byte> DecimalsQueryAsync() => contractService.DecimalsQueryAsync();

        public Task<BigInteger> BalanceOfQueryAsync(string ownerAddress) => contractService.BalanceOfQueryAsync(ownerAddress);
    }
}
