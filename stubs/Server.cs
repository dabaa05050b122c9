// Stand-in for the game's API (Vintagestory.API.Server): the server side's API and players.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI { }

    public interface IServerPlayer : IPlayer
    {
        /// <summary>Sends the player's inventory and attributes to its client.</summary>
        void BroadcastPlayerData();
    }
}
