/*
 * Defines pairs of RPC endpoint and chain id, plus a static name-keyed table of them.
 * GarsatroService looks up the configured network name in that table.
 */
using Nethereum.Hex.HexTypes;

namespace PririTor.Classes.Netherium_Service
{
    /// <summary>
    /// Immutable after construction: only https and chainID are set by the constructor, and they
    /// are exposed through read-only properties.
    /// </summary>
    public class Network
    {
        private string https;

        private string wss = String.Empty;


        private string restApi = String.Empty;

        private HexBigInteger chainID;


        public Network(string https, HexBigInteger chainID)
        {
            this.https = https;
            this.chainID = chainID;
        }

        public string HttpsAddress { get { return https; } }

       


        public HexBigInteger ChainID { get { return chainID; } }



    }
    public class Networks
    {
        /// <summary>
        /// Holds three entries. The dictionary lookup matches keys exactly, so the configured
        /// network name must use the same spelling and case.
        /// </summary>
        public static readonly Dictionary<string, Network> networksCollection = new() {
            {
                "GARSATRO",
                    new Network(
                        "https://node1.mainnet-chain.example/rpc", // Адрес RPC узла
                        new HexBigInteger(8768) // Chain ID
                    )
            },
            {
                "testnet",
                            new Network(
                                "http://localhost:7545/", // Адрес RPC узла
                                new HexBigInteger(5777) // Chain ID
                            )
            },
             {
                    "GARSATROTestNet",
                        new Network(
                            "https://node1.testnet-chain.example/rpc", // Адрес RPC узла
                            new HexBigInteger(8769) // Chain ID
                        )
             }

        };

    }


}
