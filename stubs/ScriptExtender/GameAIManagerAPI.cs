// Stand-in for the script extender's AI, time and network managers (SHCDESE.API), which can't be had here: the
// AI lords' characters, the game clock and the network session of the world stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SHCDESE.Interop;
using StandIn;

namespace SHCDESE.API
{
    /// <summary>The game's table of AI characters, indexed by lord id.</summary>
    public sealed class AICArray
    {
        public int Length { get { return World.LordCount; } }

        public InternalAIC GetValue(int index)
        {
            if (index < 0 || index >= Length) throw new IndexOutOfRangeException();
            object record = default(InternalAIC);
            foreach (KeyValuePair<string, int> field in World.AiCharacter(index))
                typeof(InternalAIC).GetField(field.Key, BindingFlags.Public | BindingFlags.Instance).SetValue(record, field.Value);
            return (InternalAIC)record;
        }
    }

    public class GameAIManagerAPI
    {
        public static GameAIManagerAPI Instance { get; } = new GameAIManagerAPI();

        public AICArray GetAICArray() { return new AICArray(); }
    }

    public class GameTimeManagerAPI
    {
        public static GameTimeManagerAPI Instance { get; } = new GameTimeManagerAPI();

        /// <summary>Fired on every simulation step with the tick.</summary>
        public event Action<int> OnTick;

        private GameTimeManagerAPI()
        {
            World.Ticked += tick => { Action<int> hook = OnTick; if (hook != null) hook(tick); };
        }

        public int GetCurrentDay() { return World.Day; }
    }

    public class NetworkPlayer
    {
        public bool kicked;
        public bool skirmishAI;
        public bool isSelf;
        public ulong steamID;
    }

    public static class GameNetworkAPI
    {
        public static bool IsNetworkedEnvironment() { return World.Networked; }

        /// <summary>The local machine hosts the session.</summary>
        public static bool IsLocalHost() { return true; }

        public static int GetNumActivePlayers() { return GetPlayers().Count; }

        public static List<NetworkPlayer> GetPlayers()
        {
            return Enumerable.Range(1, World.MaxPlayers).Where(id => World.Players[id].InGame)
                .Select(id => new NetworkPlayer
                {
                    isSelf = id == World.LocalPlayer,
                    skirmishAI = !World.Players[id].Human,
                    steamID = World.Players[id].Human ? 76561190000000000UL + (ulong)id : 0UL,
                }).ToList();
        }
    }
}
