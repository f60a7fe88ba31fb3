/*
 * Declares an internal p2p market class that has no members.
 */
namespace PririTor.Classes.p2p
{
    internal class Market
    {


    }
}
