// Stand-in for the game's world state (Assembly-CSharp), which can't be had here: the players with their
// teams, gold and goods, and the game clock. The other stand-ins (game UI, engine actions, the script
// extender's API) read and change the game through it.
using System;

namespace StandIn
{
    public sealed class PlayerState
    {
        public int Id;
        public bool InGame;
        public bool Human;
        public bool Alive;
        public int Team;
        public int Gold;
        public int Lord;
        public readonly int[] Goods = new int[World.GoodCount];
        /// <summary>The order an AI lord carries out for its allies: 0 none, 1 attack OrderTarget, 2 defend OrderTarget.</summary>
        public int Order;
        public int OrderTarget;
        /// <summary>The goods this lord asks the local player for (0 when it asks for nothing).</summary>
        public int RequestGood;
        public int RequestAmount;
    }

    public static class World
    {
        public const int MaxPlayers = 8;
        public const int GoodCount = 32;
        public const int GoldGood = 15;

        /// <summary>Indexed by player id 1..8; slot 0 is unused.</summary>
        public static readonly PlayerState[] Players = new PlayerState[MaxPlayers + 1];

        public static int LocalPlayer = 1;
        public static int Day;
        public static int SimulationTick;

        /// <summary>Raised before goods are added or taken (player, good, amount); gold counts as good 15.</summary>
        public static event Action<int, int, int> AddingResource;
        public static event Action<int, int, int> SubtractingResource;

        static World()
        {
            Reset();
        }

        public static void Reset()
        {
            for (int id = 0; id <= MaxPlayers; id++)
                Players[id] = new PlayerState { Id = id, Team = id };
            LocalPlayer = 1;
            Day = 0;
            SimulationTick = 0;
        }

        public static PlayerState Player(int id)
        {
            return id >= 1 && id <= MaxPlayers ? Players[id] : null;
        }

        public static int GoodAmount(int player, int good)
        {
            PlayerState state = Player(player);
            if (state == null || good < 0 || good >= GoodCount)
                return 0;
            return good == GoldGood ? state.Gold : state.Goods[good];
        }

        public static void AddGood(int player, int good, int amount)
        {
            PlayerState state = Player(player);
            if (state == null || good < 0 || good >= GoodCount)
                throw new ArgumentOutOfRangeException("good");
            Action<int, int, int> hook = AddingResource;
            if (hook != null) hook(player, good, amount);
            if (good == GoldGood) state.Gold += amount;
            else state.Goods[good] += amount;
        }

        public static void RemoveGood(int player, int good, int amount)
        {
            PlayerState state = Player(player);
            if (state == null || good < 0 || good >= GoodCount)
                throw new ArgumentOutOfRangeException("good");
            Action<int, int, int> hook = SubtractingResource;
            if (hook != null) hook(player, good, amount);
            if (good == GoldGood) state.Gold = Math.Max(0, state.Gold - amount);
            else state.Goods[good] = Math.Max(0, state.Goods[good] - amount);
        }
    }
}
