// The host example: plays the loader's (BepInEx) and the game's part for the Encore plug-in, over
// the stand-ins in stubs/, and answers one text command at a time.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Gods_Of_Pharloom;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using HutongGames.PlayMaker.StandIn;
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
            Events.Raised += Told;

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

        // A room's objects: the start room has its gates, a boss room its boss (health from the other mod's
        // table). Bell Beast and Moss Mother (two of her in the Weave room) fight through their "Control" FSMs.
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
            if (entry.Key == "Bell Beast") BoneBeast(Foe(entry.Key, "Bone Beast"));
            else if (entry.Key == "Moss Mother")
                foreach (string name in scene.name == entry.Value.sceneName ? new[] { "Mossbone Mother" } : new[] { "Mossbone Mother 1", "Mossbone Mother 2" })
                    MossMother(Foe(entry.Key, name));
            else Foe(entry.Key, entry.Key);
        }

        static GameObject Foe(string boss, string name)
        {
            var go = new GameObject(name, typeof(HealthManager), typeof(Spawn));
            go.GetComponent<HealthManager>().hp = 300;
            go.GetComponent<Spawn>().Boss = boss;
            return go;
        }

        // The other mod gives a boss its health from its table when the boss appears (its first frame).
        sealed class Spawn : MonoBehaviour
        {
            internal string Boss;

            void Start()
            {
                if (EnemyHp.enemies.TryGetValue(Boss, out EnemyHp table))
                    table.Give(GetComponent<HealthManager>(), BossSequence.currentDifficultMode ?? "Attuned");
            }
        }

        // After its entrance, Bell Beast picks one of three attacks, each ending back at the choice.
        static void BoneBeast(GameObject boss) => Control(boss,
            State("Intro", "FINISHED>Attack Choice", Pause(1f)),
            State("Attack Choice", "LEAP>Leap,CHARGE>Charge,BURST>Burst", Choice("LEAP", "CHARGE", "BURST")),
            State("Leap", "FINISHED>Attack Choice", Pause(0.5f)),
            State("Charge", "FINISHED>Attack Choice", Pause(0.5f)),
            State("Burst", "FINISHED>Attack Choice", Pause(0.5f)));

        // Moss Mother drops by turns what two choices pick: a crawler (SPAWN) or a rock (FALL). The first choice
        // takes a rock while she has more than half of her 300 health.
        static void MossMother(GameObject boss)
        {
            FsmInt hp = new FsmInt { Name = "HP" }, half = new FsmInt { Name = "HP Half", Value = 150 };
            FsmBool spawned = new FsmBool { Name = "Spawned" };
            PlayMakerFSM fsm = Control(boss,
                State("Intro", "FINISHED>Drop Type", Pause(1f)),
                State("Drop Type", "CRAWLER>Crawler,ROCK>Rock", new ReadHp { Store = hp },
                    new IntCompare { integer1 = hp, integer2 = half, greaterThan = FsmEvent.GetFsmEvent("ROCK") }, Choice("CRAWLER", "ROCK")),
                State("Crawler", "FINISHED>Drop Type 2", Send("SPAWN"), new SetBoolValue { boolVariable = spawned, boolValue = new FsmBool { Value = true } }, Pause(0.5f)),
                State("Rock", "FINISHED>Drop Type 2", Send("FALL"), Pause(0.5f)),
                State("Drop Type 2", "CRAWLER>2nd Crawler,ROCK>Rock - DB", Choice("CRAWLER", "ROCK")),
                State("2nd Crawler", "FINISHED>Drop Type", Send("SPAWN"), Pause(0.5f)),
                State("Rock - DB", "FINISHED>Drop Type", Send("FALL"), Pause(0.5f)));
            fsm.FsmVariables.IntVariables = new[] { hp, half };
            fsm.FsmVariables.BoolVariables = new[] { spawned };
        }

        // The boss's "Control" FSM, starting in its first state; Unity starts it on the boss's first frame.
        static PlayMakerFSM Control(GameObject boss, params FsmState[] states)
        {
            var fsm = boss.AddComponent<PlayMakerFSM>();
            fsm.FsmName = "Control";
            fsm.Fsm.States = states;
            return fsm;
        }

        // exits: "EVENT>State" pairs, comma-separated.
        static FsmState State(string name, string exits, params FsmStateAction[] actions) => new FsmState(name)
        {
            Actions = actions,
            Transitions = exits.Split(',').Select(e => e.Split('>'))
                .Select(e => new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(e[0]), ToState = e[1] }).ToArray(),
        };

        static Wait Pause(float seconds) => new Wait { time = new FsmFloat { Value = seconds } };

        static SendEventByName Send(string eventName) => new SendEventByName { sendEvent = new FsmString { Value = eventName } };

        // Even odds; an event comes at most twice in a row, and surely once it has missed four times.
        static SendRandomEventV3 Choice(params string[] events) => new SendRandomEventV3
        {
            events = events.Select(FsmEvent.GetFsmEvent).ToArray(),
            weights = events.Select(e => new FsmFloat { Value = 1f }).ToArray(),
            eventMax = events.Select(e => new FsmInt { Value = 2 }).ToArray(),
            missedMax = events.Select(e => new FsmInt { Value = 4 }).ToArray(),
        };

        // The FSM reads its boss's health.
        sealed class ReadHp : FsmStateAction
        {
            internal FsmInt Store;

            public override void OnEnter()
            {
                Store.Value = Owner.GetComponent<HealthManager>().hp;
                Finish();
            }
        }

        // One line when a boss's FSM picks an attack or a drop, or sends SPAWN or FALL.
        static void Told(Fsm fsm, string eventName)
        {
            if (eventName != "FINISHED" && fsm.GameObject.GetComponent<HealthManager>() != null)
                output.WriteLine(fsm.GameObject.name + ": " + eventName + " (" + fsm.ActiveStateName + ")");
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
                case "strike":
                    // The hero's hit lands on the first boss of the room still alive.
                    HealthManager boss = UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsSortMode.None).FirstOrDefault(h => !h.isDead);
                    if (boss == null) { output.WriteLine("no boss to strike"); break; }
                    boss.TakeDamage(new HitInstance { DamageDealt = int.Parse(arg) });
                    output.WriteLine(boss.name + " health " + boss.hp + (boss.isDead ? ", beaten" : ""));
                    Loop.Frame();
                    break;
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
