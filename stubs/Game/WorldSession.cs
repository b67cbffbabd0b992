// Stand-in for the game's session state (Assembly-CSharp), which can't be had here: GameData with the play state
// and map data, the Director, the tile map size, lord and player names, and the parts of EngineInterface that
// hold world state. `StandIn.Session.Start` sets them up for a new map from the world.
using System.Collections.Generic;
using StandIn;

public class GameData
{
    public static GameData Instance { get; set; }

    public EngineInterface.PlayState lastGameState;
    public int playerID;
    public int SkirmishGameType;
    public int coopTrailID;
    public bool multiplayerMap;
    public string currentMapName;
    public int mapType;
    public int game_type;
    public int mission_level;
    public int mission_text_id;
    public int difficulty_level;
    public int[,] Keep_Locations = new int[8, 2];
    public int[] start_keep_location_order = new int[8];
    public EngineInterface.ScenarioOverview scenarioOverview;
    public Scenarios scenarios = new Scenarios();
    /// <summary>0 while the game runs; 1 victory for the local player.</summary>
    public int gameOverState;

    public class Scenarios
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void setGameOverState(int state, int player, int reason)
        {
            if (Instance != null)
                Instance.gameOverState = state;
        }
    }
}

public class Director
{
    public static Director instance;
    public bool MultiplayerGame;
}

public static class GameMap
{
    public static int tilemapSize;
}

public static class OnScreenText
{
    public static string getComputerName(int lord, int nameVariant)
    {
        return "Lord " + lord + (nameVariant > 0 ? " " + nameVariant : "");
    }
}

public class Platform_Multiplayer
{
    public static Platform_Multiplayer Instance = new Platform_Multiplayer();

    public string getPlayerName(int player, bool fCopyPlayer)
    {
        return "Player " + player;
    }
}

public partial class EngineInterface
{
    public class PlayState
    {
        public int[] lord_alive = new int[9];
        public int[] computer_register = new int[9];
        public int[] computer_names = new int[9];
        public int[] skirmish_order = new int[9];
        public int[] skirmish_order_player = new int[9];
        public int[] skirmish_needs_help = new int[9];
        public int[] skirmish_player_requesting_type = new int[9];
        public int[] skirmish_player_requesting_amount = new int[9];

        public bool is_valid_player(int player)
        {
            PlayerState state = World.Player(player);
            return state != null && state.InGame;
        }

        public bool is_skirmish_player(int player)
        {
            return is_valid_player(player) && !World.Player(player).Human;
        }
    }

    public class ScenarioOverview
    {
        public int startMonth;
        public int startYear;
        public int scenario_start_popularity;
        public int scenario_buildings_count;
        public int special_start_gold;
        public int[] scenario_start_goods = new int[World.GoodCount];
        public int[] scenario_trader_goods_available = new int[World.GoodCount];
        public int[] scenario_start_troops = new int[8];
        public int[] scenario_start_siege_equipment = new int[8];
        public int[] scenario_buildings_available = new int[8];
        public List<ScenarioOverviewEntry> entries = new List<ScenarioOverviewEntry>();
    }

    public class ScenarioOverviewEntry
    {
        public int month;
        public int year;
        public int entryType;
        public int data1;
        public int data2;
        public int message;
        public int repeatDuration;
        public int repeatCount;
    }
}

namespace StandIn
{
    public static class Session
    {
        /// <summary>Sets up the game's session objects for the map the world holds.</summary>
        public static void Start(string mapName, bool networked)
        {
            var state = new EngineInterface.PlayState();
            var data = new GameData
            {
                lastGameState = state, playerID = World.LocalPlayer, currentMapName = mapName,
                multiplayerMap = networked, game_type = networked ? 2 : 1, difficulty_level = 2,
                scenarioOverview = new EngineInterface.ScenarioOverview { startMonth = 1, startYear = 1,
                    scenario_start_popularity = 100, special_start_gold = World.GoodAmount(World.LocalPlayer, World.GoldGood) },
            };
            for (int player = 1; player <= World.MaxPlayers; player++)
            {
                PlayerState p = World.Players[player];
                state.computer_register[player] = p.InGame && !p.Human ? p.Lord : 0;
                data.Keep_Locations[player - 1, 0] = p.KeepX;
                data.Keep_Locations[player - 1, 1] = p.KeepY;
                data.start_keep_location_order[player - 1] = player;
            }
            GameData.Instance = data;
            Director.instance = new Director { MultiplayerGame = networked };
            GameMap.tilemapSize = World.MapSize;
            Sync();
        }

        /// <summary>The engine refreshes the play state from the world every simulation step: lords alive, their
        /// orders for their allies and the goods they ask for.</summary>
        public static void Sync()
        {
            GameData data = GameData.Instance;
            if (data == null || data.lastGameState == null)
                return;
            EngineInterface.PlayState state = data.lastGameState;
            for (int player = 1; player <= World.MaxPlayers; player++)
            {
                PlayerState p = World.Players[player];
                state.lord_alive[player] = p.InGame && p.Alive ? 1 : 0;
                state.skirmish_order[player] = p.Order;
                state.skirmish_order_player[player] = p.OrderTarget;
                state.skirmish_player_requesting_type[player] = p.RequestGood;
                state.skirmish_player_requesting_amount[player] = p.RequestAmount;
            }
        }

        public static void End()
        {
            GameData.Instance = null;
            Director.instance = null;
            GameMap.tilemapSize = 0;
        }
    }
}
