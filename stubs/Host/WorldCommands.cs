// Stand-in for the game's executable: the world commands (new skirmish, clock, goods, teams, placing troops and
// buildings, the player's troop orders, combat and AI events, save and load). Each frame is one simulation step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SHCDESE.API;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using StandIn;

namespace Host
{
    public sealed partial class CommandRunner
    {
        private const string StartGoods = "Wood=100 Stone=50 Iron=20 Bread=40 Apple=30 Bow=5";
        private const string NoTarget = ": the game found no target";
        private readonly Dictionary<int, int> _pendingTeams = new Dictionary<int, int>();

        partial void RegisterWorldCommands()
        {
            EngineInterface.TroopsOrdered -= Engine.OrderTroops;
            EngineInterface.TroopsOrdered += Engine.OrderTroops;
            _commands["start"] = Start;
            _commands["team"] = args => SetTeam(Number(args, 0, 0), Number(args, 1, 0));
            _commands["day"] = args => AdvanceDays(Number(args, 0, 1));
            _commands["resume"] = args => { World.Paused = false; Print("game resumed"); };
            _commands["stock"] = args => Print(Stock(Number(args, 0, World.LocalPlayer)));
            _commands["give"] = Give;
            _commands["teams"] = args => Print("teams: " + string.Join(" ", Enumerable.Range(1, World.MaxPlayers)
                .Where(id => World.Players[id].InGame).Select(id => id + "=" + World.Players[id].Team)));
            _commands["unit"] = PlaceUnit;
            _commands["building"] = PlaceBuilding;
            _commands["attack"] = args => Combat("attack", args, (source, target) =>
                Engine.TribeOrder(source.Tribe, TribeAICommand.AttackTarget_Unit, target.Id, 0) ? "" : null);
            _commands["order"] = args => Combat("order", args, (source, target) =>
            {
                EngineInterface.RightClick(new[] { source.Id }, new[] { target.Id },
                    target.X / World.WorldUnitsPerTile, target.Y / World.WorldUnitsPerTile);
                EngineInterface.run(World.Paused);
                if (World.Tribes[source.Tribe].AttackTargetUnit == target.Id) return "";
                return target.Owner == source.Owner ? NoTarget : null;
            });
            _commands["shoot"] = args => Combat("shoot", args, (source, target) =>
            {
                int projectile = Engine.Shoot(source, target, ProjectileType.ARROW);
                return projectile > 0 ? " (projectile " + projectile + ")" : null;
            });
            _commands["melee"] = args => Combat("melee", args, (source, target) =>
                Engine.Melee(source, target) ? " (health " + target.Health + ")" : null);
            _commands["hit"] = args => Combat("hit", args, (source, target) =>
            {
                Projectile projectile = World.Projectiles.Values.FirstOrDefault(p => p.SourceUnit == source.Id && p.TargetUnit == target.Id)
                    ?? World.AddProjectile(source.Owner, source.Id, target.Id, target.X, target.Y, (int)ProjectileType.ARROW);
                return Engine.ProjectileHit(projectile, target) ? " (health " + target.Health + ")" : null;
            });
            _commands["fire"] = Fire;
            _commands["burn"] = Burn;
            _commands["aiattack"] = args =>
            {
                bool decided;
                bool attacks = Engine.EvaluateAttack(Number(args, 0, 0), Number(args, 1, 0), out decided);
                Print(Decision("aiattack " + args[0] + " " + args[1] + ": " + (attacks ? "attacks" : "no attack"), attacks, decided));
            };
            _commands["aidefend"] = args =>
            {
                bool decided;
                bool defends = Engine.EvaluateDefend(Number(args, 0, 0), Number(args, 1, 0), out decided);
                Print(Decision("aidefend " + args[0] + " " + args[1] + ": " + (defends ? "defends" : "no defence"), defends, decided));
            };
            _commands["march"] = March;
            _commands["airequest"] = args => Print(Outcome("airequest " + string.Join(" ", args),
                Engine.RequestGoods(Number(args, 0, 0), World.LocalPlayer, Good(args[1]), Number(args, 2, 0))));
            _commands["save"] = args => SaveGame(args[0]);
            _commands["load"] = args => LoadGame(args[0]);
        }

        /// <summary>Each frame the simulation steps once (OnTick) and the game checks for victory.</summary>
        partial void OnFrame()
        {
            World.Step();
            GameData data = GameData.Instance;
            if (data == null || data.gameOverState != 0 || !World.Player(World.LocalPlayer).Alive)
                return;
            if (Enumerable.Range(1, World.MaxPlayers).Any(id => World.Players[id].InGame && World.Players[id].Alive
                && Engine.Hostile(World.LocalPlayer, id)))
                return;
            data.scenarios.setGameOverState(1, World.LocalPlayer, 0);
            if (data.gameOverState == 1)
                Print("game over: victory");
        }

        /// <summary>At quit the game unloads the running map before the loader destroys the plug-ins.</summary>
        partial void OnQuit()
        {
            if (GameMap.tilemapSize > 0)
                Engine.UnloadMap();
        }

        private static string Outcome(string what, bool wentOn)
        {
            return what + (wentOn ? " -> went on" : " -> stopped by the plug-in");
        }

        /// <summary>An AI lord's decision: a yes the plug-in gave is its decision, a no it gave stops the game's action.</summary>
        private static string Decision(string what, bool yes, bool decided)
        {
            return decided && yes ? what + " -> decided by the plug-in" : Outcome(what, !decided);
        }

        /// <summary>`start N [net]`: a new skirmish, player 1 human, 2..N AI lords (net: networked, player 2 human).</summary>
        private void Start(string[] args)
        {
            int count = Math.Max(1, Math.Min(World.MaxPlayers, Number(args, 0, 2)));
            bool networked = args.Length > 1 && args[1] == "net";
            if (GameMap.tilemapSize > 0)
                Engine.UnloadMap();
            Engine.StartMap(() =>
            {
                World.Reset();
                World.Networked = networked;
                for (int id = 1; id <= count; id++)
                {
                    PlayerState player = World.Players[id];
                    player.InGame = true; player.Alive = true;
                    player.Human = id == 1 || (networked && id == 2);
                    player.Lord = player.Human ? 0 : (id - 2) % (World.LordCount - 1) + 1;
                    int team;
                    player.Team = _pendingTeams.TryGetValue(id, out team) ? team : id;
                    player.Gold = 2000;
                    foreach (string good in StartGoods.Split(' '))
                        player.Goods[Good(good.Split('=')[0])] = int.Parse(good.Split('=')[1], CultureInfo.InvariantCulture);
                    int x = 100 + (id - 1) % 4 * 200, y = 200 + (id - 1) / 4 * 400;
                    World.PlaceKeep(id, x, y);
                    World.AddBuilding(id, (int)eStructs.Keep, x, y);
                    World.AddUnit(id, (int)eChimps.Lord, x + 1, y + 1, 1000);
                }
                _pendingTeams.Clear();
                Session.Start("skirmish", networked);
                CrusaderDE.MainViewModel.Instance.SkirmishModeVisAlly = !networked;
            });
            Print("map started: " + count + " players" + (networked ? ", networked" : "") + ", day " + World.Day);
        }

        private void SetTeam(int player, int team)
        {
            if (GameMap.tilemapSize > 0) World.Player(player).Team = team;
            else _pendingTeams[player] = team;
            Print("team " + player + " = " + team);
        }

        /// <summary>`day [K]`: runs frames until K more days have passed (stops while the game is paused).</summary>
        private void AdvanceDays(int days)
        {
            int target = World.Day + days;
            while (World.Day < target && !Quit)
            {
                if (World.Paused)
                {
                    Print("day " + World.Day + " (paused)");
                    return;
                }
                RunFrames(1);
            }
            Print("day " + World.Day);
        }

        private static string Stock(int player)
        {
            var parts = new List<string> { "gold=" + World.GoodAmount(player, World.GoldGood) };
            foreach (eGoods good in Enum.GetValues(typeof(eGoods)))
                if (good != eGoods.kNone && good != eGoods.Gold && World.GoodAmount(player, (int)good) != 0)
                    parts.Add(good + "=" + World.GoodAmount(player, (int)good));
            return "stock " + player + ": " + string.Join(" ", parts);
        }

        private static int Good(string name)
        {
            int id;
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return id;
            return (int)(eGoods)Enum.Parse(typeof(eGoods), name, true);
        }

        /// <summary>`give P GOOD AMOUNT`: the game adds (or with a negative amount takes) goods.</summary>
        private void Give(string[] args)
        {
            int player = Number(args, 0, 0), good = Good(args[1]), amount = Number(args, 2, 0);
            if (amount >= 0) World.AddGood(player, good, amount);
            else World.RemoveGood(player, good, -amount);
            Print("give " + player + " " + (eGoods)good + " " + amount + ": now " + World.GoodAmount(player, good));
        }

        private void PlaceUnit(string[] args)
        {
            int owner = Number(args, 0, 0);
            int id;
            int type = int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : (int)(eChimps)Enum.Parse(typeof(eChimps), args[1], true);
            Unit unit = World.AddUnit(owner, type, Number(args, 2, 0), Number(args, 3, 0),
                GameUnitManagerAPI.Instance.GetDefaultHealth((eChimps)type));
            Print("unit " + unit.Id + " (tribe " + unit.Tribe + "): player " + owner + " " + (eChimps)type + " at " + args[2] + "," + args[3]);
        }

        private void PlaceBuilding(string[] args)
        {
            int owner = Number(args, 0, 0);
            int id;
            int type = int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : (int)(eStructs)Enum.Parse(typeof(eStructs), args[1], true);
            Building building = Engine.PlaceBuilding(owner, type, Number(args, 2, 0), Number(args, 3, 0));
            Print("building " + building.Id + ": player " + owner + " type " + type + " at " + args[2] + "," + args[3]);
        }

        /// <summary>A combat event between two units; the action returns null when the plug-in stopped it, NoTarget when
        /// the game found no target.</summary>
        private void Combat(string name, string[] args, Func<Unit, Unit, string> action)
        {
            Unit source = LiveUnit(Number(args, 0, 0)), target = LiveUnit(Number(args, 1, 0));
            if (source == null || target == null)
            {
                Print(name + ": no such unit");
                return;
            }
            string detail = action(source, target), what = name + " " + source.Id + " -> " + target.Id;
            Print(detail == NoTarget ? what + detail : Outcome(what + (detail ?? ""), detail != null));
        }

        private static Unit LiveUnit(int id)
        {
            Unit unit;
            return World.Units.TryGetValue(id, out unit) && unit.IsAlive ? unit : null;
        }

        /// <summary>`fire SRC X Y`: unit SRC's owner sets fire at tile X,Y.</summary>
        private void Fire(string[] args)
        {
            Unit source = LiveUnit(Number(args, 0, 0));
            if (source == null) { Print("fire: no such unit"); return; }
            int x = Number(args, 1, 0) * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2;
            int y = Number(args, 2, 0) * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2;
            bool wentOn = Engine.SpawnFire(source.Owner, x, y, 16);
            string burning = string.Join(",", World.Buildings.Values.Where(b => b.OnFireTicks > 0).Select(b => b.Id.ToString(CultureInfo.InvariantCulture)));
            Print(Outcome("fire " + source.Id + " at " + args[1] + "," + args[2] + " (burning: " + (burning.Length == 0 ? "none" : burning) + ")", wentOn));
        }

        /// <summary>`burn SRC BUILDING`: unit SRC's owner sets a building on fire (50 damage).</summary>
        private void Burn(string[] args)
        {
            Unit source = LiveUnit(Number(args, 0, 0));
            Building building;
            if (source == null || !World.Buildings.TryGetValue(Number(args, 1, 0), out building))
            {
                Print("burn: no such unit or building");
                return;
            }
            int damage = Engine.BurnBuilding(source.Owner, building, 50);
            Print(Outcome("burn " + source.Id + " -> building " + building.Id + " (damage " + damage + ")", damage > 0));
        }

        /// <summary>`march AI X Y`: every troop of the AI is ordered to tile X,Y.</summary>
        private void March(string[] args)
        {
            int ai = Number(args, 0, 0), x = Number(args, 1, 0), y = Number(args, 2, 0);
            List<Tribe> tribes = World.Tribes.Values.Where(t => t.Owner == ai && t.IsAlive).ToList();
            if (tribes.Count == 0) Print("march " + ai + ": no troops");
            foreach (Tribe tribe in tribes)
                Print(Outcome("march tribe " + tribe.Id + " of " + ai + " to " + x + "," + y,
                    GameTribeManagerAPI.Instance.IssueMoveHereCommand(tribe.Id, x, y, false, 1, TribeMoveType.Run)));
        }

        /// <summary>`save FILE`: the world and every mod's save slot.</summary>
        private void SaveGame(string file)
        {
            Dictionary<string, byte[]> slots = ModSaveDataAPI.Instance.SaveAll();
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                World.Save(writer);
                writer.Write(slots.Count);
                foreach (KeyValuePair<string, byte[]> slot in slots)
                {
                    writer.Write(slot.Key);
                    writer.Write(slot.Value.Length);
                    writer.Write(slot.Value);
                }
            }
            Print("saved " + file + " (day " + World.Day + ", mod slots: " + string.Join(",", slots.Keys.OrderBy(k => k, StringComparer.Ordinal)) + ")");
        }

        /// <summary>`load FILE`: the running map unloads, then the saved world and mod slots come back with the map events.</summary>
        private void LoadGame(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            if (GameMap.tilemapSize > 0)
                Engine.UnloadMap();
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                var slots = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                Engine.LoadSave(() =>
                {
                    World.Load(reader);
                    for (int n = reader.ReadInt32(); n > 0; n--)
                    {
                        string key = reader.ReadString();
                        slots.Add(key, reader.ReadBytes(reader.ReadInt32()));
                    }
                    CrusaderDE.MainViewModel.Instance.SkirmishModeVisAlly = !World.Networked;
                }, slots);
            }
            Print("loaded " + file + " (day " + World.Day + ")");
        }
    }
}
