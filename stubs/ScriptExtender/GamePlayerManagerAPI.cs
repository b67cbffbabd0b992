// Stand-in for the script extender's player manager (SHCDESE.API), which can't be had here: players, teams,
// gold and goods of the world stand-in. Adding or taking goods goes through the world, which raises the
// resource events (PlayerR3EventHooks).
using System.Collections.Generic;
using System.Linq;
using SHCDESE.Interop;
using StandIn;

namespace SHCDESE.API
{
    public struct TradeBasePrice
    {
        public int BuyPrice, SellPrice;
    }

    /// <summary>The game's cursor manager; it exists while a map runs.</summary>
    public sealed class CursorManager
    {
        public bool IsNull { get { return GameMap.tilemapSize <= 0; } }
    }

    public class GamePlayerManagerAPI
    {
        public static GamePlayerManagerAPI Instance { get; } = new GamePlayerManagerAPI();

        // Base sell price per good id (index), 0 where the good can't be traded.
        private static readonly int[] SellPrices =
            { 0, 0, 1, 7, 4, 0, 22, 10, 0, 7, 4, 4, 4, 4, 10, 1, 16, 15, 29, 10, 18, 29, 29, 12, 29 };

        public int GetLocalPlayerId() { return World.LocalPlayer; }

        public int[] GetAlivePlayerIds()
        {
            return Enumerable.Range(1, World.MaxPlayers).Where(id => World.Players[id].InGame && World.Players[id].Alive).ToArray();
        }

        public IEnumerable<int> GetAllPlayerIds() { return Enumerable.Range(1, World.MaxPlayers); }

        public int GetPlayerTeam(int playerId) { return World.Player(playerId).Team; }

        /// <summary>The game leaves the team as it is for a player whose team it refuses to change.</summary>
        public void SetPlayerTeam(int playerId, int team)
        {
            PlayerState state = World.Player(playerId);
            if (!state.TeamLocked) state.Team = team;
        }

        public int GetPlayerGold(int playerId) { return World.GoodAmount(playerId, World.GoldGood); }

        /// <summary>Signed: a negative amount takes gold.</summary>
        public void AddPlayerGold(int playerId, int amount)
        {
            if (amount >= 0) World.AddGood(playerId, World.GoldGood, amount);
            else World.RemoveGood(playerId, World.GoldGood, -amount);
        }

        public int GetGoodAmount(int playerId, eGoods good) { return World.GoodAmount(playerId, (int)good); }

        public bool TryAddGood(int playerId, eGoods good, int amount)
        {
            if (World.Player(playerId) == null || amount <= 0 || good <= eGoods.kNone || (int)good >= World.GoodCount)
                return false;
            World.AddGood(playerId, (int)good, amount);
            return true;
        }

        public void RemoveGood(int playerId, eGoods good, int amount, bool flag)
        {
            World.RemoveGood(playerId, (int)good, amount);
        }

        public TradeBasePrice GetDefaultTradeBasePrice(eGoods good)
        {
            int id = (int)good;
            int sell = id >= 0 && id < SellPrices.Length ? SellPrices[id] : 0;
            return new TradeBasePrice { SellPrice = sell, BuyPrice = sell * 2 };
        }

        public bool IsLocalPaused() { return World.Paused; }

        public void SetLocalPaused(bool paused) { World.Paused = paused; }

        public unsafe bool TryGetPlayerResourcesById(int playerId, out GamePlayerResources* resources)
        {
            PlayerState state = World.Player(playerId);
            resources = state == null ? null : (GamePlayerResources*)state.Resources;
            return state != null && state.InGame;
        }

        public eLord GetAILord(int playerId) { return (eLord)World.Player(playerId).Lord; }

        /// <summary>The tile before the keep's door; off the map for a player without a keep.</summary>
        public UnmanagedVector2<int> GetPlayerKeepDoorPosition(int playerId)
        {
            PlayerState state = World.Player(playerId);
            return state != null && state.InGame
                ? new UnmanagedVector2<int> { X = state.KeepX, Y = state.KeepY }
                : new UnmanagedVector2<int> { X = -1, Y = -1 };
        }

        public CursorManager GetCursorManager() { return new CursorManager(); }
    }
}
