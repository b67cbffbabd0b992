// Stand-in for the game's world state (Assembly-CSharp), which can't be had here: the players with their
// teams, gold and goods, and the game clock. The other stand-ins (game UI, engine actions, the script
// extender's API) read and change the game through it. The rest of the world (lords, units, buildings, tribes,
// projectiles, tiles) is in WorldEntities.cs.
using System;
using System.Runtime.InteropServices;

namespace StandIn
{
    public sealed class PlayerState
    {
        public int Id;
        public bool InGame;
        public bool Human;
        public bool Alive;
        public int Team;
        /// <summary>The game refuses to change this player's team (a test sets it to make a team change fail).</summary>
        public bool TeamLocked;
        public int Gold;
        public int Lord;
        public readonly int[] Goods = new int[World.GoodCount];
        /// <summary>Keep door tile.</summary>
        public int KeepX, KeepY;
        /// <summary>The engine's resource block (native memory); offset 0 is the AI's siege target player.</summary>
        public readonly IntPtr Resources = NativeRecord.Allocate();

        public int SiegeTarget
        {
            get { return Marshal.ReadInt32(Resources, 0); }
            set { Marshal.WriteInt32(Resources, 0, value); }
        }
        /// <summary>The order an AI lord carries out for its allies: 0 none, 1 attack OrderTarget, 2 defend OrderTarget.</summary>
        public int Order;
        public int OrderTarget;
        /// <summary>The goods this lord asks the local player for (0 when it asks for nothing).</summary>
        public int RequestGood;
        public int RequestAmount;
    }

    public static partial class World
    {
        public const int MaxPlayers = 8;
        public const int GoodCount = 32;
        public const int GoldGood = 15;

        /// <summary>Indexed by player id 1..8; slot 0 is unused.</summary>
        public static readonly PlayerState[] Players = new PlayerState[MaxPlayers + 1];

        public static int LocalPlayer = 1;
        public static int Day;
        public static int SimulationTick;
        public const int TicksPerDay = 50;
        public static bool Paused;
        /// <summary>A networked (multiplayer) session.</summary>
        public static bool Networked;

        /// <summary>Raised after each simulation step with the new tick.</summary>
        public static event Action<int> Ticked;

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
            {
                if (Players[id] != null) Marshal.FreeHGlobal(Players[id].Resources);
                Players[id] = new PlayerState { Id = id, Team = id };
            }
            LocalPlayer = 1;
            Day = 0;
            SimulationTick = 0;
            Paused = false;
            Networked = false;
            ResetEntities();
        }

        /// <summary>One simulation step: the tick advances and every TicksPerDay steps a day passes.</summary>
        public static void Step()
        {
            if (Paused)
                return;
            SimulationTick++;
            if (SimulationTick % TicksPerDay == 0)
                Day++;
            BurnFires();
            Session.Sync();
            Action<int> hook = Ticked;
            if (hook != null) hook(SimulationTick);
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
