using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// The missions and mechs that the game's test modes name, added to the sample archive:
    /// BET1, BET2 and BET3, the story missions (see <see cref="StoryFoes"/>), LUT4 (the final
    /// step's, see <see cref="CityBlocks"/>), SIG2 (see <see cref="ScriptedStar"/>) and TRA2 fly
    /// the sample mission's scene under their own names, BET3's foes holding
    /// their own NAV 1500 m off (inside the player's 1750 m selection range, too far to fight
    /// while the self-test's systems capture waits three seconds of wall clock); TRA1 flies the same
    /// ground with a table of orders that holds one archived source for each order kind the
    /// mission behaviour checks look up (a goto bound to a NAV and one bound to none, a leave, a
    /// destroy, protect and recon order bound to units and to structures) and the shape their
    /// full-table cases play (a five-NAV route that wins, and a failure group that leaving the
    /// area, losing the player or destroying the depot sets off); COMMANDO and
    /// CMD00STD are the sample player's mech and loadout under the names the self-test builds;
    /// DUMMY is a point model (one vertex, no surface), TL1CBLOK a flat street block, and
    /// ATLAS a mech of four levels of detail with nothing but a right arm box in the first
    /// (AT1_RARM) and the fourth (AT4_RARM): the models whose meshes and bounds the self-test
    /// reads.
    /// </summary>
    public static class SampleTestModes
    {
        /// <summary>The test modes' mission prefixes; each has a line in SKYGND.PAR.</summary>
        public static readonly string[] Missions = { "BET1", "BET2", "BET3", "TRA1", "TRA2", "LUT4", "SIG2" };
        /// <summary>The mech and loadout that the self-test and the plan's defaults name.</summary>
        public const string Mech = "COMMANDO", Mek = "CMD00STD";
        /// <summary>TRA1's own files: its world (a second geometry file), the geometry with one
        /// structure bound to protect and recon orders, a unit file bound to destroy and recon
        /// orders, and a NAV that no order of the sample names.</summary>
        public const string TrainingWorld = "TRA1WLD1", TrainingGeometry = "TRA1GEO", TrainingFoe = "TRA1FOE";
        /// <summary>TRA2's own world and its geometry: a parked aircraft, the enemy's structure
        /// "Fighter" (affiliation 1, the enemy's paint; flags 1024) that no order names.</summary>
        public const string AircraftWorld = "TRA2WLD1", AircraftGeometry = "TRA2GEO";
        /// <summary>The target of TRA1's enemy goto order, which no NAV file answers.</summary>
        public const string NoNav = "TRA1NONE";
        /// <summary>TRA1's boundary: one hidden NAV (type 0, off the map) at the start, of radius
        /// 1500 m, that holds the whole route; leaving it fails the training.</summary>
        public const string TrainingArea = "TRA1AREA";
        /// <summary>TRA1's time limit in seconds: long enough to walk the route.</summary>
        public const int TrainingTimeLimit = 400;
        /// <summary>TRA1's route: five public NAVs of the player's team, radius 100 m, 500 m
        /// and more apart and from the start (which lies in none of them), flown in this order;
        /// the first leg goes east, so no leg crosses the sample's wall north of the start.</summary>
        public static readonly (string File, string Name, int XCm, int ZCm)[] Route =
        {
            ("TRA1NVA", "Alpha", 50000, 0),
            ("TRA1NVB", "Beta", 50000, 50000),
            ("TRA1NVC", "Gamma", 0, 50000),
            ("TRA1NVD", "Delta", -50000, 0),
            ("TRA1NVE", "Echo", 0, -50000),
        };

        /// <summary>BET3's enemy start: 1500 m north of the player's.</summary>
        public const string BetEnemyNav = "BET3NVF";

        /// <summary>
        /// The story missions' files: the contract area (a hidden NAV of radius 1500 m at the
        /// start, which leaving fails the contract), the public NAVs Alpha (500 m east) and Beta
        /// (500 m south), the governor's car and an allied lance (team 0, bound to protect
        /// orders); and four enemy lances (team 1, one foe each, bound to destroy and recon
        /// orders). Each story mission's team 0 starts at the sample start and has 120 s.
        /// </summary>
        public const string StoryArea = "BETAREA", StoryAlpha = "BETNVA", StoryBeta = "BETNVB", Car = "BETCAR", Ally = "BETALLY";
        public static readonly string[] StoryFoes = { "BETFOEA", "BETFOEB", "BETFOEC", "BETFOED" };
        public const int StoryTimeLimit = 120;

        /// <summary>LUT4's world and its geometry: 46 city blocks (huts, objective mask 0x4)
        /// that its mandatory protect order names, more than the 40 an order binds.</summary>
        public const string CityWorld = "LUT4WLD1", CityGeometry = "LUT4GEO";
        public const int CityBlocks = 46;
        /// <summary>SIG2's player spawn file and the vehicle it authors for the player, another
        /// mech than the career's: PEGASUS with loadout PEG00STD.</summary>
        public const string ScriptedStar = "SIG2STAR", ScriptedModel = "PEGASUS", ScriptedMek = "PEG00STD";

        /// <summary>COMMANDO's geometry: the sample mech's, with the eye at the origin's height.</summary>
        public const string MechGeometry = "CMDGEO";

        const int FirstId = 7000;

        /// <summary>Adds the missions and the mech to the archive.</summary>
        public static void Add(PrjWriter prj)
        {
            int id = FirstId;
            prj.Add("BWD", "BET1SCN1", id++, SampleMission.SceneBwd(BankOrders(), null, 0x4 | 0x8,
                StoryArea, StoryBeta, Ally, StoryFoes[0], StoryFoes[1], StoryFoes[2], StoryFoes[3]));
            prj.Add("BWD", "BET2SCN1", id++, SampleMission.SceneBwd(EscortOrders(), null, 0x4 | 0x8,
                StoryArea, StoryAlpha, StoryBeta, Car, Ally, StoryFoes[0], StoryFoes[1]));
            prj.Add("BWD", "BET3SCN1", id++, SampleMission.SceneBwd(RebelOrders(), SampleMission.Orders(1, 0,
                SampleMission.Order(0x100, false, false, BetEnemyNav, "Enemy start")), 0x4 | 0x8,
                BetEnemyNav, StoryArea, StoryAlpha, StoryBeta, StoryFoes[0], StoryFoes[1], StoryFoes[2], StoryFoes[3]));
            prj.Add("BWD", "LUT4SCN1", id++, SampleMission.SceneBwd(CityOrders(), null, 0x4 | 0x8, CityWorld));
            prj.Add("BWD", CityWorld, id++, new BwdWriter().Add("INCL", SampleMission.Incl(CityGeometry)).ToBytes());
            prj.Add("BWD", CityGeometry, id++, CityGeometryBwd());
            prj.Add("BWD", "SIG2SCN1", id++, SampleMission.SceneBwd(null, null, ScriptedStar));
            prj.Add("BWD", ScriptedStar, id++, new BwdWriter()
                .Add("GPS", SampleMission.Spawn(0, true, true, ScriptedModel, ScriptedMek, "Pegasus", 0x8)).ToBytes());
            prj.Add("BWD", ScriptedModel, id++, SampleMission.MechBwd("SMPLGEO"));
            prj.Add("MEK", ScriptedMek, id++, SampleMission.MekBytes(35, 5, 0, 10, "Sample pegasus"));
            prj.Add("BWD", StoryArea, id++, AreaBwd("Contract area"));
            prj.Add("BWD", StoryAlpha, id++, SampleMission.NavBwd(50000, 0, 0, 0, "Alpha", 0));
            prj.Add("BWD", StoryBeta, id++, SampleMission.NavBwd(0, 0, -50000, 0, "Beta", 0));
            prj.Add("BWD", Car, id++, Unit(0, SampleMission.PlayerMech, SampleMission.PlayerMek, "Governor's car", 0x4));
            prj.Add("BWD", Ally, id++, Unit(0, SampleMission.PlayerMech, SampleMission.PlayerMek, "Allied lance", 0x4));
            foreach (string foe in StoryFoes)
                prj.Add("BWD", foe, id++, Unit(1, SampleMission.EnemyMech, SampleMission.EnemyMek, "Enemy " + foe.Substring(6), 0x2 | 0x8));
            prj.Add("BWD", BetEnemyNav, id++, SampleMission.NavBwd(0, 0, 150000, 180, "Far", 1));
            prj.Add("BWD", "TRA2SCN1", id++, SampleMission.SceneBwd(null, null, AircraftWorld));
            prj.Add("BWD", AircraftWorld, id++, new BwdWriter().Add("INCL", SampleMission.Incl(AircraftGeometry)).ToBytes());
            prj.Add("BWD", AircraftGeometry, id++, AircraftGeometryBwd());
            prj.Add("BWD", "TRA1SCN1", id++, TrainingScene());
            for (int i = 0; i < Route.Length; i++)
                prj.Add("BWD", Route[i].File, id++, SampleMission.NavBwd(Route[i].XCm, 0, Route[i].ZCm, 0, Route[i].Name, 0));
            prj.Add("BWD", TrainingArea, id++, AreaBwd("Training area"));
            prj.Add("BWD", TrainingWorld, id++, new BwdWriter().Add("INCL", SampleMission.Incl(TrainingGeometry)).ToBytes());
            prj.Add("BWD", TrainingGeometry, id++, TrainingGeometryBwd());
            prj.Add("BWD", TrainingFoe, id++, Unit(1, SampleMission.EnemyMech, SampleMission.EnemyMek, "Training foe", 0x2 | 0x8));
            prj.Add("BWD", Mech, id++, SampleMission.MechBwd(MechGeometry));
            prj.Add("MGEO", MechGeometry, id++, MechGeometryBytes());
            prj.Add("MEK", Mek, id++, SampleMission.MekBytes(35, 5, 0, 10, "Sample commando"));
            prj.Add("POLY", "DUMMY", id++, PolyWriter.Point("DUMMY", 0x2010));
            int arm = id++, farArm = id++;
            prj.Add("POLY", "AT1_RARM", arm, PolyWriter.Write(new PolyWriter.Box { Name = "AT1_RARM", Y = -100, SizeX = 100, SizeY = 300, SizeZ = 100, Material = 0x20A0 }));
            prj.Add("POLY", "AT4_RARM", farArm, PolyWriter.Write(new PolyWriter.Box { Name = "AT4_RARM", Y = -100, SizeX = 120, SizeY = 300, SizeZ = 120, Material = 0x20A0 }));
            prj.Add("BWD", "ATLAS", id++, new BwdWriter()
                .Add("GP", SampleMission.Concat(SampleMission.S16(0), SampleMission.S16(1)))
                .Add("REPR", new byte[0]).Add("OBJ", SampleMission.Obj(0, -1, 0, 0, 0, 0, 0, 0, arm))
                .Add("REPR", new byte[0]).Add("REPR", new byte[0])
                .Add("REPR", new byte[0]).Add("OBJ", SampleMission.Obj(0, -1, 0, 0, 0, 0, 0, 0, farArm))
                .ToBytes());
            prj.Add("POLY", "TL1CBLOK", id++, PolyWriter.Write(new PolyWriter.Box { Name = "TL1CBLOK", SizeX = 4000, SizeY = 20, SizeZ = 4000, Material = 0x2020 }));
        }

        /// <summary>
        /// The weapon records the self-test mounts, written into mercsw.dll before the sample
        /// mission's own: type 0 only a speed of 100 units a tick and a lifetime (the lead check
        /// matches a target moving at exactly that speed); type 53 a projectile weapon like the
        /// sample laser (projectile type 1, impact effect 1).
        /// </summary>
        public static void PatchMercsw(byte[] d)
        {
            int first = SampleMission.FileOffset(d, SampleMission.WeaponTableVa);
            SampleMission.PutF(d, first + 60, 100f);
            SampleMission.Put32(d, first + 92, 500);
            int o = SampleMission.FileOffset(d, SampleMission.WeaponTableVa + 53 * SampleMission.WeaponRecordSize);
            SampleMission.Put32(d, o + 4, unchecked((int)SampleMission.ProjectileFireHook));
            SampleMission.Put32(d, o + 16, 1);              // projectile (shot model) type
            SampleMission.Put32(d, o + 20, 1);              // impact effect
            SampleMission.Put32(d, o + 44, 1);              // burst
            SampleMission.PutF(d, o + 60, 60f);             // speed, units per tick
            SampleMission.PutF(d, o + 64, 5f);              // damage
            SampleMission.PutF(d, o + 80, 45000f);          // range in cm
            SampleMission.Put32(d, o + 84, 90);             // recycle ticks
            SampleMission.Put32(d, o + 92, 500);            // lifetime ticks
            byte[] name = Encoding.ASCII.GetBytes("SMSHOT53");
            System.Buffer.BlockCopy(name, 0, d, o + 96, name.Length);
        }

        /// <summary>An MGEO record: origin height 0, eye offset 0 (the eye level with the
        /// origin, as the self-test's aim-ray fixture puts a 1 m cube there), torso twist limit
        /// 90 degrees, unit radius 4 m.</summary>
        static byte[] MechGeometryBytes()
        {
            var d = new byte[28];
            SampleMission.Put32(d, 20, 90 * 65536);
            SampleMission.Put32(d, 24, 400);
            return d;
        }

        /// <summary>
        /// TRA1's scene: the sample scene with TRA1's orders and files (world, foe, route and
        /// area NAVs), its player's spawn the loose userstar's (the career's unit at a career
        /// launch, else the sample's file, objective mask 0x4 | 0x8, so that the player's own
        /// protect order binds it as well as the enemy's destroy order).
        /// </summary>
        static byte[] TrainingScene()
        {
            var includes = new List<string> { "userstar", TrainingWorld, TrainingFoe, TrainingArea };
            foreach (var nav in Route) includes.Add(nav.File);
            return SampleMission.SceneBwd(TrainingOrders(), EnemyOrders(), -1, includes.ToArray());
        }

        /// <summary>A unit file: one spawn of the team (not a leader), the mech and loadout, its
        /// name and objective mask.</summary>
        static byte[] Unit(int team, string mech, string mek, string name, int mask)
            => new BwdWriter().Add("GPS", SampleMission.Spawn(team, false, false, mech, mek, name, mask)).ToBytes();

        /// <summary>An area's NAV file: the sample's NAV at the start, made type 0 (hidden) with
        /// a 1500 m radius.</summary>
        static byte[] AreaBwd(string name)
        {
            byte[] d = SampleMission.NavBwd(0, 0, 0, 0, name, 0);
            // The NAVP body follows the 12-byte file header and the 8-byte chunk header.
            SampleMission.Put16(d, 20 + 16, 0);
            SampleMission.Put16(d, 20 + 24, 1500);
            return d;
        }

        /// <summary>
        /// TRA1's player orders. 0: do nothing at the sample start (the team's start point).
        /// 1-5: the route, visible and mandatory, each NAV after the one before has succeeded;
        /// visiting all five wins. 6: leave the area (hidden). 7: protect the player (hidden).
        /// 8: destroy the depot, a structure the training forbids (hidden). 9-12: the optional
        /// training tasks: destroy the foe, protect the shed, identify the foe and the shed.
        /// 13: the failure group (team vitality change that fails team 0), hidden, run when any
        /// one of 6 succeeds, 7 fails or 8 succeeds; it comes after them, so it fails the mission
        /// in the same pass.
        /// </summary>
        static byte[] TrainingOrders()
        {
            var orders = new List<byte[]> { SampleMission.Order(0x10, false, false, SampleMission.NavStart, "Start") };
            for (int i = 0; i < Route.Length; i++)
            {
                byte[] visit = SampleMission.Order(0x100, true, true, Route[i].File, "Nav " + Route[i].Name);
                orders.Add(i == 0 ? visit : Conditions(visit, true, ('S', 0, i)));
            }
            orders.Add(SampleMission.Order(0x2000, false, false, TrainingArea, "Stay in the training area"));
            orders.Add(SampleMission.Order(0x4, false, false, "userstar", "Stay alive"));
            orders.Add(SampleMission.Order(0x2, false, false, SampleMission.Geometry, "Depot destroyed"));
            orders.Add(SampleMission.Order(0x2, false, false, TrainingFoe, "Destroy the training foe"));
            orders.Add(SampleMission.Order(0x4, false, false, TrainingGeometry, "Protect the shed"));
            orders.Add(SampleMission.Order(0x8, false, false, TrainingFoe, "Identify the training foe"));
            orders.Add(SampleMission.Order(0x8, false, false, TrainingGeometry, "Identify the shed"));
            orders.Add(Group(0x20000, -1, "Training failed", false, ('S', 0, 6), ('F', 0, 7), ('S', 0, 8)));
            return SampleMission.Orders(0, TrainingTimeLimit, orders.ToArray());
        }

        /// <summary>An order on team 0 (a team vitality change) or on its order of the index (a
        /// state change), hidden, run when all or any one of its conditions hold.</summary>
        static byte[] Group(uint mask, int order, string text, bool all, params (char Type, int Team, int Order)[] conditions)
        {
            byte[] group = SampleMission.Order(mask, false, false, "", text);
            SampleMission.Put16(group, 83, 0);
            SampleMission.Put16(group, 85, order);
            return Conditions(group, all, conditions);
        }

        /// <summary>
        /// BET1's player orders, the bank raid. 0: do nothing at the sample start. 1: leave the
        /// area (hidden). 2: destroy the bank floor (the sample's depot), visible and mandatory,
        /// active from the start; 3: return to Nav Beta once it has succeeded. 4: protect the
        /// allied lance, visible and optional. 5: the bonus for the enemy lances, visible and
        /// optional, waiting with no limit; 6-9: destroy each enemy lance (hidden). 10 completes 5
        /// once 6-9 have all succeeded, and 11 completes 4 once 3 has (a state change, which
        /// leaves a failed order failed). 12: the failure group, run when 1 succeeds; it comes
        /// after 1, so leaving fails the mission in the same pass.
        /// </summary>
        static byte[] BankOrders()
        {
            var orders = new List<byte[]>
            {
                SampleMission.Order(0x10, false, false, SampleMission.NavStart, "Start"),
                SampleMission.Order(0x2000, false, false, StoryArea, "Stay in the area"),
                SampleMission.Order(0x2, true, true, SampleMission.Geometry, "Destroy the bank floor"),
                Conditions(SampleMission.Order(0x100, true, true, StoryBeta, "Return to Nav Beta"), true, ('S', 0, 2)),
                SampleMission.Order(0x4, true, false, Ally, "Protect the allied lance"),
                SampleMission.Order(0x0, true, false, "", "Destroy the enemy lances"),
            };
            foreach (string foe in StoryFoes) orders.Add(SampleMission.Order(0x2, false, false, foe, "Enemy lance"));
            orders.Add(Group(0x100000, 5, "Enemy lances destroyed", true, ('S', 0, 6), ('S', 0, 7), ('S', 0, 8), ('S', 0, 9)));
            orders.Add(Group(0x100000, 4, "Allies home", true, ('S', 0, 3)));
            orders.Add(Group(0x20000, -1, "Contract failed", false, ('S', 0, 1)));
            return SampleMission.Orders(0, StoryTimeLimit, orders.ToArray());
        }

        /// <summary>
        /// BET2's player orders, the escort. 0: do nothing at the sample start. 1: protect the
        /// governor's car, visible and mandatory, and 2 the allied lance, visible and optional:
        /// a loss fails them. 3: destroy the raiders' depot, visible and mandatory. 4 and 6:
        /// destroy the first two enemy lances, 5 and 7 identify them (hidden). 8 and 9 complete 1
        /// and 3 once 4 and 6 have succeeded. 10: protect the player; 11: leave the area; 12: the
        /// failure group, run when 11 succeeds or 10 fails. 13-15: the car's route (hidden): Nav
        /// Alpha, passing it, Nav Beta.
        /// </summary>
        static byte[] EscortOrders()
        {
            return SampleMission.Orders(0, StoryTimeLimit,
                SampleMission.Order(0x10, false, false, SampleMission.NavStart, "Start"),
                SampleMission.Order(0x4, true, true, Car, "Escort the governor's car"),
                SampleMission.Order(0x4, true, false, Ally, "Protect the allied lance"),
                SampleMission.Order(0x2, true, true, SampleMission.Geometry, "Destroy the raiders' depot"),
                SampleMission.Order(0x2, false, false, StoryFoes[0], "First raider lance"),
                SampleMission.Order(0x8, false, false, StoryFoes[0], "Identify the first raiders"),
                SampleMission.Order(0x2, false, false, StoryFoes[1], "Second raider lance"),
                SampleMission.Order(0x8, false, false, StoryFoes[1], "Identify the second raiders"),
                Group(0x100000, 1, "Car safe", true, ('S', 0, 4), ('S', 0, 6)),
                Group(0x100000, 3, "Raiders beaten", true, ('S', 0, 4), ('S', 0, 6)),
                SampleMission.Order(0x4, false, false, "userstar", "Stay alive"),
                SampleMission.Order(0x2000, false, false, StoryArea, "Stay in the area"),
                Group(0x20000, -1, "Contract failed", false, ('S', 0, 11), ('F', 0, 10)),
                SampleMission.Order(0x100, false, false, StoryAlpha, "Nav Alpha"),
                Conditions(SampleMission.Order(0x10, false, false, "", "The car passes Alpha"), true, ('S', 0, 13)),
                SampleMission.Order(0x100, false, false, StoryBeta, "Nav Beta"));
        }

        /// <summary>
        /// BET3's player orders, the rebels. 0: reach the sample start. 1: Nav Alpha, the rebel
        /// camp, visible and mandatory; 5 completes it once 2 and 3, destroying the two leaders'
        /// lances (mandatory, hidden), have succeeded. 4: the other rebel forces, visible and
        /// mandatory, an order that succeeds once every other mandatory order has: 6 and 16, the
        /// other two lances (mandatory, hidden). 7, 8, 13 and 14 identify the lances (hidden).
        /// 9: protect the player; 10: leave the area; 11: the failure group. 12: destroy the
        /// depot, visible and optional. 15: Nav Beta once 4 has succeeded (hidden).
        /// </summary>
        static byte[] RebelOrders()
        {
            return SampleMission.Orders(0, StoryTimeLimit,
                SampleMission.Order(0x100, false, false, SampleMission.NavStart, "Start"),
                SampleMission.Order(0x100, true, true, StoryAlpha, "Nav Alpha, the rebel camp"),
                SampleMission.Order(0x2, false, true, StoryFoes[0], "First rebel leader"),
                SampleMission.Order(0x2, false, true, StoryFoes[1], "Second rebel leader"),
                SampleMission.Order(0x20, true, true, "", "Destroy the other rebel forces"),
                Group(0x100000, 1, "Leaders destroyed", true, ('S', 0, 2), ('S', 0, 3)),
                SampleMission.Order(0x2, false, true, StoryFoes[2], "First rebel force"),
                SampleMission.Order(0x8, false, false, StoryFoes[0], "Identify the first leader"),
                SampleMission.Order(0x8, false, false, StoryFoes[1], "Identify the second leader"),
                SampleMission.Order(0x4, false, false, "userstar", "Stay alive"),
                SampleMission.Order(0x2000, false, false, StoryArea, "Stay in the area"),
                Group(0x20000, -1, "Contract failed", false, ('S', 0, 10), ('F', 0, 9)),
                SampleMission.Order(0x1, true, false, SampleMission.Geometry, "Destroy the depot"),
                SampleMission.Order(0x8, false, false, StoryFoes[2], "Identify the first force"),
                SampleMission.Order(0x8, false, false, StoryFoes[3], "Identify the second force"),
                Conditions(SampleMission.Order(0x100, false, false, StoryBeta, "Nav Beta"), true, ('S', 0, 4)),
                SampleMission.Order(0x2, false, true, StoryFoes[3], "Second rebel force"));
        }

        /// <summary>Sets an order's condition list: all of them or any one, each a type ('S'
        /// succeeded, 'F' failed, 'C' finished), a team and an order of that team.</summary>
        static byte[] Conditions(byte[] order, bool all, params (char Type, int Team, int Order)[] conditions)
        {
            order[6] = all ? (byte)1 : (byte)0;
            for (int i = 0; i < conditions.Length; i++)
            {
                order[10 + i * 4] = (byte)conditions[i].Type;
                order[11 + i * 4] = (byte)conditions[i].Team;
                order[12 + i * 4] = (byte)conditions[i].Order;
            }
            return order;
        }

        /// <summary>TRA1's enemy orders: goto its start, goto a NAV that no file holds, hunt.</summary>
        static byte[] EnemyOrders()
        {
            return SampleMission.Orders(1, 0,
                SampleMission.Order(0x100, false, false, SampleMission.NavEnemy, "Enemy start"),
                SampleMission.Order(0x100, false, false, NoNav, "Nowhere"),
                SampleMission.Order(0x8, false, false, "userstar", "Destroy the intruder"));
        }

        /// <summary>LUT4's player orders: 0 reach the sample start, 1 destroy the depot (visible,
        /// mandatory), 2 identify the defenders, 3 protect the player, 4 the failure group when 3
        /// fails, 5 protect the city blocks (visible, mandatory).</summary>
        static byte[] CityOrders()
        {
            return SampleMission.Orders(0, StoryTimeLimit,
                SampleMission.Order(0x100, false, false, SampleMission.NavStart, "Start"),
                SampleMission.Order(0x1, true, true, SampleMission.Geometry, "Destroy the depot"),
                SampleMission.Order(0x8, false, false, "LUT4SCN1", "Identify the defenders"),
                SampleMission.Order(0x4, false, false, "userstar", "Stay alive"),
                Group(0x20000, -1, "Contract failed", false, ('F', 0, 3)),
                SampleMission.Order(0x4, true, true, CityGeometry, "Protect the city"));
        }

        /// <summary>The city: a row of huts (nodes 0 to 45, no rubble) 300 m south of the start,
        /// 10 m apart, each a GT of strength 10 and objective mask 0x4.</summary>
        static byte[] CityGeometryBwd()
        {
            var w = new BwdWriter();
            for (int i = 0; i < CityBlocks; i++)
                w.Add("OBJ", SampleMission.Obj(i, -1, 1, (i - CityBlocks / 2) * 1000, 0, -30000, 0, 0, SampleMission.PolyHut));
            for (int i = 0; i < CityBlocks; i++)
                w.Add("GT", SampleMission.Gt(i, -1, 10, 0x4, 0, "Block " + i));
            return w.ToBytes();
        }

        /// <summary>TRA2's parked aircraft (node 0) and its wreck (node 1), strength 10, objective
        /// mask 0x2 (a destroy binding), after AFFL 1.</summary>
        static byte[] AircraftGeometryBwd()
        {
            var w = new BwdWriter();
            w.Add("OBJ", SampleMission.Obj(0, -1, 1, 4000, 0, 2000, 0, 0, SampleMission.PolyHut));
            w.Add("OBJ", SampleMission.Obj(1, -1, 3, 4000, 0, 2000, 0, 0, SampleMission.PolyRubble));
            w.Add("AFFL", new byte[] { 1, 0, 0, 0 });
            w.Add("GT", SampleMission.Gt(0, 1, 10, 0x2, 1024, "Fighter"));
            return w.ToBytes();
        }

        /// <summary>A shed (node 0) and its rubble (node 1), strength 10, objective mask 0x4 | 0x8.</summary>
        static byte[] TrainingGeometryBwd()
        {
            var w = new BwdWriter();
            w.Add("OBJ", SampleMission.Obj(0, -1, 1, -3000, 0, 8000, 0, 0, SampleMission.PolyHut));
            w.Add("OBJ", SampleMission.Obj(1, -1, 3, -3000, 0, 8000, 0, 0, SampleMission.PolyRubble));
            w.Add("GT", SampleMission.Gt(0, 1, 10, 0x4 | 0x8, 0, "Shed"));
            return w.ToBytes();
        }
    }
}
