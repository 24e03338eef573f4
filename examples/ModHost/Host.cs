// The host example: plays the loader's (BepInEx) and the game's part for the Encore plug-in, over
// the stand-ins in stubs/, and answers one text command at a time.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Gods_Of_Pharloom;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace ModHost
{
    public static class Host
    {
        /// <summary>The room the hero stands in at start; it has the back_entry gate.</summary>
        public const string StartRoom = "Hall_Of_Gods";
        public const string Bench = "Boss_Bench";

        static TextWriter output = Console.Out;

        // The plug-ins' log lines go to the writer of the command being run.
        sealed class Lines : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => output.WriteLine(e.ToString());
            public void Dispose() { }
        }

        public static HeroController Hero { get; private set; }

        /// <summary>
        /// Sets BepInEx's folders under root, builds the world, loads both plug-ins and runs one frame
        /// (Start). Once a process: a second call only changes where the log goes.
        /// </summary>
        public static void Start(string root, TextWriter log = null)
        {
            output = log ?? Console.Out;
            if (Hero != null) return;
            Paths.SetRoot(Path.GetFullPath(root));
            BepInEx.Logging.Logger.Listeners.Clear();
            BepInEx.Logging.Logger.Listeners.Add(new Lines());
            Loop.SceneBuilt += Build;

            // The game: a save, the hero, the game manager, crests and tools.
            PlayerData.instance = new PlayerData
            {
                maxHealth = 5, maxHealthBase = 5, health = 5, silkMax = 9, nailUpgrades = 1,
                hasDash = true, hasWalljump = true, hasNeedolin = true, hasChargeSlash = true, hasDoubleJump = true,
            };
            PlayerDataMod.instance = new PlayerDataMod();
            new GameObject("_GameManager", typeof(GameManager));
            Hero = new GameObject("Hero_Hornet", typeof(HeroController)).GetComponent<HeroController>();
            GlobalSettings.Gameplay.HunterCrest = Crest("Hunter", true);
            GlobalSettings.Gameplay.HunterCrest2 = Crest("Hunter_v2", false);
            GlobalSettings.Gameplay.HunterCrest3 = Crest("Hunter_v3", false);
            GlobalSettings.Gameplay.CursedCrest = Crest("Cursed", false);
            GlobalSettings.Gameplay.CloaklessCrest = Crest("Cloakless", false);
            Crest("Reaper", true);
            PlayerData.instance.CurrentCrestID = "Hunter";
            Tool("Straight Pin", ToolItemType.Red);
            Tool("Compass", ToolItemType.Blue);

            // The other mod's catalog: a few boss rooms, a bench, and the health table of one boss.
            Boss("Moss Mother", "Boss_Moss_Mother").ascendedVersion = Room("Boss_Moss_Mother_Weave");
            Boss("Skull Tyrant", "Boss_Skull_Tyrant");
            Boss("Bell Beast", "Boss_Bell_Beast");
            Boss("Savage Beastfly in Chapel of The Beast", "Boss_Beastfly");
            Boss("Lace in Deep Docks", "Boss_Lace");
            BossScene.bosses["RestScene"] = new BossScene { sceneName = Bench, sceneType = BossScene.SceneType.PantheonNormal };
            var bell = new EnemyHp { phases = new[] { new EnemyHp.Phase(), new EnemyHp.Phase(), new EnemyHp.Phase() } };
            foreach (var (diff, i) in new[] { ("Attuned", 1), ("Ascended", 2), ("Radiant", 3) })
            {
                for (int p = 0; p < 3; p++) bell.phases[p].hpDict[diff] = 200 * i;
                bell.hpFullDict[diff] = 600 * i;
            }
            EnemyHp.enemies["Bell Beast"] = bell;

            Chainloader.Load(typeof(GodsOfPharloomMod));
            Chainloader.Load(typeof(Encore.Plugin));
            Loop.LoadScene(StartRoom);
            Loop.Frame();
        }

        static ToolCrest Crest(string name, bool unlocked)
        {
            var c = ScriptableObject.CreateInstance<ToolCrest>();
            c.name = c.DisplayName = name;
            c.IsUnlocked = unlocked;
            c.Slots = new[] { new ToolCrest.SlotInfo { Type = ToolItemType.Red }, new ToolCrest.SlotInfo { Type = ToolItemType.Blue } };
            ToolItemManager.Crests.Add(c);
            return c;
        }

        static void Tool(string name, ToolItemType type)
        {
            var t = ScriptableObject.CreateInstance<ToolItem>();
            t.name = t.DisplayName = name;
            t.Type = type;
            t.IsUnlocked = true;
            ToolItemManager.Tools.Add(t);
        }

        static BossScene Room(string scene)
        {
            var b = new BossScene { sceneName = scene, sceneType = BossScene.SceneType.Boss };
            GodsOfPharloomMod.customScenes.Add(b);
            return b;
        }

        static BossScene Boss(string name, string scene) => BossScene.bosses[name] = Room(scene);

        // A room's objects: the start room has its gates, a boss room its boss (health from the other mod's table).
        static void Build(Scene scene)
        {
            if (scene.name == StartRoom)
            {
                new GameObject("back_entry", typeof(TransitionPoint)).transform.position = new Vector3(-10f, 0f, 0f);
                new GameObject("left1", typeof(TransitionPoint));
                return;
            }
            var entry = BossScene.bosses.FirstOrDefault(kv => kv.Value.sceneName == scene.name
                || kv.Value.ascendedVersion?.sceneName == scene.name);
            if (entry.Key == null || scene.name == Bench) return;
            new GameObject(entry.Key, typeof(HealthManager), typeof(Spawn)).GetComponent<HealthManager>().hp = 300;
        }

        // The other mod gives a boss its health from its table when the boss appears (its first frame).
        sealed class Spawn : MonoBehaviour
        {
            void Start()
            {
                if (EnemyHp.enemies.TryGetValue(name, out EnemyHp table))
                    table.Give(GetComponent<HealthManager>(), BossSequence.currentDifficultMode ?? "Attuned");
            }
        }

        /// <summary>Runs one command (all but frames, draw and quit run one frame); false on quit. Log lines and answers go to output.</summary>
        public static bool Run(string command, TextWriter output)
        {
            Host.output = output;
            string line = command.Trim();
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1);
            switch (verb)
            {
                case "": break;
                case "frames": Loop.Frames(int.Parse(arg)); break;
                case "key":
                    Keys.Tap((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                    Loop.Frame();
                    break;
                case "click":
                    // "click @X,Y" clicks a screen point (as draw prints them), for texts drawn more than once.
                    string[] xy = arg.StartsWith("@") ? arg.Substring(1).Split(',') : null;
                    if (xy != null) Gui.Click(new Vector2(float.Parse(xy[0]), float.Parse(xy[1])));
                    else if (Gui.Click(arg) == null) { output.WriteLine("no control \"" + arg + "\" was drawn"); break; }
                    Loop.Frame();
                    break;
                case "type":
                    Gui.Type(arg);
                    Loop.Frame();
                    break;
                case "draw":
                    foreach (Gui.Item item in Gui.Drawn.Where(i => i.Text.Length > 0 || i.Kind == "field")) output.WriteLine(item);
                    break;
                case "hit": Hurt(1); Loop.Frame(); break;
                case "die": Hurt(PlayerData.instance.health); Loop.Frame(); break;
                case "win":
                    foreach (HealthManager h in UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsSortMode.None))
                    {
                        output.WriteLine(h.name + " beaten with " + h.hp + " health left");
                        h.Die();
                    }
                    BossSequence.NextBoss();
                    Loop.Frame();
                    break;
                case "quit": return false;
                default: output.WriteLine("unknown command: " + verb); break;
            }
            return true;
        }

        // The game takes the hero's health; the other mod counts the hit and, on death, ends its sequence.
        static void Hurt(int amount)
        {
            bool inRun = BossSequence.isInSequence;
            if (inRun) BossSequence.hitCounter++;
            Hero.TakeDamage(Hero.gameObject, 0, amount, 0, 0);
            // A hit leaves less than full health; a death stands the hero up again at full health.
            bool dies = PlayerData.instance.health == PlayerData.instance.maxHealth;
            output.WriteLine(dies ? "hero died" : "hero health " + PlayerData.instance.health + "/" + PlayerData.instance.maxHealth);
            if (dies && inRun) { BossSequence.isHeroDead = true; BossSequence.EndSequence(); }
        }
    }
}
