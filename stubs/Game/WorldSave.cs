// Stand-in for the game's save game (Assembly-CSharp), which can't be had here: the world state (clock, players,
// units, buildings, tribes, projectiles, the lords' orders and requests) written to and read from a stream.
using System.IO;

namespace StandIn
{
    public static partial class World
    {
        private const string SaveMagic = "STANDIN-WORLD-1";

        public static void Save(BinaryWriter writer)
        {
            GameData data = GameData.Instance;
            writer.Write(SaveMagic);
            writer.Write(data == null ? "" : data.currentMapName ?? "");
            writer.Write(Networked); writer.Write(LocalPlayer); writer.Write(Day); writer.Write(SimulationTick);
            writer.Write(LastGlobalId); writer.Write(NextId);
            for (int id = 1; id <= MaxPlayers; id++)
            {
                PlayerState p = Players[id];
                writer.Write(p.InGame); writer.Write(p.Human); writer.Write(p.Alive); writer.Write(p.Team);
                writer.Write(p.Gold); writer.Write(p.Lord); writer.Write(p.KeepX); writer.Write(p.KeepY); writer.Write(p.SiegeTarget);
                writer.Write(p.Order); writer.Write(p.OrderTarget); writer.Write(p.RequestGood); writer.Write(p.RequestAmount);
                foreach (int amount in p.Goods) writer.Write(amount);
            }
            writer.Write(Units.Count);
            foreach (Unit u in Units.Values)
            {
                WriteRecord(writer, u);
                writer.Write(u.Type); writer.Write(u.X); writer.Write(u.Y); writer.Write(u.Health); writer.Write(u.MaxHealth);
                writer.Write(u.Tribe); writer.Write(u.SelectedBy);
            }
            writer.Write(Buildings.Count);
            foreach (Building b in Buildings.Values)
            {
                WriteRecord(writer, b);
                writer.Write(b.Type); writer.Write(b.X); writer.Write(b.Y); writer.Write(b.Health); writer.Write(b.Sleeping);
                writer.Write(b.OnFireTicks); writer.Write(b.FireCausedBy);
            }
            writer.Write(Tribes.Count);
            foreach (Tribe t in Tribes.Values)
            {
                WriteRecord(writer, t);
                writer.Write(t.Stance); writer.Write(t.AttackNearest); writer.Write(t.LeaderUnit); writer.Write(t.MoveX); writer.Write(t.MoveY);
                writer.Write(t.AttackTargetOwner); writer.Write(t.AttackTargetUnit);
            }
            writer.Write(Projectiles.Count);
            foreach (Projectile p in Projectiles.Values)
            {
                WriteRecord(writer, p);
                writer.Write(p.SourceUnit); writer.Write(p.TargetUnit); writer.Write(p.TargetX); writer.Write(p.TargetY); writer.Write(p.Type);
            }
        }

        /// <summary>Replaces the world with a saved one and sets up the session for it.</summary>
        public static void Load(BinaryReader reader)
        {
            if (reader.ReadString() != SaveMagic)
                throw new InvalidDataException("not a saved game");
            string mapName = reader.ReadString();
            Reset();
            Networked = reader.ReadBoolean(); LocalPlayer = reader.ReadInt32(); Day = reader.ReadInt32(); SimulationTick = reader.ReadInt32();
            uint lastGlobalId = reader.ReadUInt32(); int nextId = reader.ReadInt32();
            for (int id = 1; id <= MaxPlayers; id++)
            {
                PlayerState p = Players[id];
                p.InGame = reader.ReadBoolean(); p.Human = reader.ReadBoolean(); p.Alive = reader.ReadBoolean(); p.Team = reader.ReadInt32();
                p.Gold = reader.ReadInt32(); p.Lord = reader.ReadInt32();
                int keepX = reader.ReadInt32(), keepY = reader.ReadInt32();
                p.SiegeTarget = reader.ReadInt32();
                p.Order = reader.ReadInt32(); p.OrderTarget = reader.ReadInt32(); p.RequestGood = reader.ReadInt32(); p.RequestAmount = reader.ReadInt32();
                for (int good = 0; good < GoodCount; good++) p.Goods[good] = reader.ReadInt32();
                if (p.InGame) PlaceKeep(id, keepX, keepY);
            }
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                var u = new Unit(reader.ReadInt32());
                ReadRecord(reader, u);
                u.Type = reader.ReadInt32(); u.X = reader.ReadInt32(); u.Y = reader.ReadInt32(); u.Health = reader.ReadInt32(); u.MaxHealth = reader.ReadInt32();
                u.Tribe = reader.ReadInt32(); u.SelectedBy = reader.ReadInt32();
                Units.Add(u.Id, u);
            }
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                var b = new Building(reader.ReadInt32());
                ReadRecord(reader, b);
                b.Type = reader.ReadInt32(); b.X = reader.ReadInt32(); b.Y = reader.ReadInt32(); b.Health = reader.ReadInt32(); b.Sleeping = reader.ReadBoolean();
                b.OnFireTicks = reader.ReadInt32(); b.FireCausedBy = reader.ReadInt32();
                Buildings.Add(b.Id, b);
                TileBuilding[b.Y * MapSize + b.X] = b.Id;
            }
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                var t = new Tribe(reader.ReadInt32());
                ReadRecord(reader, t);
                t.Stance = reader.ReadInt32(); t.AttackNearest = reader.ReadBoolean(); t.LeaderUnit = reader.ReadInt32();
                t.MoveX = reader.ReadInt32(); t.MoveY = reader.ReadInt32();
                t.AttackTargetOwner = reader.ReadUInt32(); t.AttackTargetUnit = reader.ReadUInt16();
                Tribes.Add(t.Id, t);
            }
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                var p = new Projectile(reader.ReadInt32());
                ReadRecord(reader, p);
                p.SourceUnit = reader.ReadInt32(); p.TargetUnit = reader.ReadInt32(); p.TargetX = reader.ReadInt32(); p.TargetY = reader.ReadInt32(); p.Type = reader.ReadInt32();
                Projectiles.Add(p.Id, p);
            }
            LastGlobalId = lastGlobalId; NextId = nextId;
            Session.Start(mapName, Networked);
        }

        private static void WriteRecord(BinaryWriter writer, NativeRecord record)
        {
            writer.Write(record.Id); writer.Write(record.IsAlive); writer.Write(record.Owner); writer.Write(record.GlobalId);
        }

        private static void ReadRecord(BinaryReader reader, NativeRecord record)
        {
            record.IsAlive = reader.ReadBoolean(); record.Owner = reader.ReadInt32(); record.GlobalId = reader.ReadUInt32();
        }
    }
}
