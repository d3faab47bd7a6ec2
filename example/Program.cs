// The start: does BepInEx's part (config folder, console logger, creating the plug-ins, frames,
// unloading) and the game's (a world, a local player), then plays the player's actions read from
// standard input, one a line, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed whenever Program.Act returns false, which is for an unknown verb and also for a
        /// known verb whose guard fails, such as a wrong token count or an unknown prefab.
        /// </summary>
        private const string Usage = "actions: place <prefab> x y z [yaw] | give <item> <n> | walk x y z | look x y z | press <Key+Key> | click left|right | open | close | put <item> <n> | take <item> <n> | equip <item> | build <prefab> | craft <item> [n] | sign <text> | join <name> | as <name> | chest | pack | smelter | wait <frames> | unload";
        /// <summary>
        /// Names match case-insensitively, so "join bob" followed by "as Bob" finds the same
        /// player; the Session constructor clears the table for each run.
        /// </summary>
        private static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);
        private static TextWriter output;
        private static GameObject host;

        /// <summary>
        /// The using block makes the session's Dispose run once standard input ends, which unloads
        /// the plug-ins if they are still loaded and deletes the config folder.
        /// </summary>
        public static void Main(string[] args)
        {
            using Session session = new Session(Console.Out, args);
            string line;
            while ((line = Console.In.ReadLine()) != null) session.Act(line);
        }

        /// <summary>
        /// One run of the host. Options: --no-vplus starts without ValheimPlus; --client joins an
        /// in-process server.
        /// </summary>
        public sealed class Session : IDisposable
        {
            /// <summary>
            /// A new GUID per session gives every run its own config folder; Dispose deletes it
            /// recursively.
            /// </summary>
            private readonly string config = Path.Combine(Path.GetTempPath(), "cofferforge-example-" + Guid.NewGuid().ToString("N"));

            /// <summary>
            /// The log and message handlers are hooked before any plug-in is created, so anything
            /// written during a plug-in's Awake is printed too. ValheimPlus is listed and created
            /// before Cofferforge, so its entry is already in Chainloader.PluginInfos when
            /// Cofferforge starts.
            /// </summary>
            public Session(TextWriter writer, params string[] args)
            {
                output = writer;
                UnityHost.Reset();
                Players.Clear();
                Directory.CreateDirectory(config);
                Paths.ConfigPath = config;
                ManualLogSource.LogWritten += Log;
                Debug.LogWritten += DebugLog;
                MessageHud.Shown += Shown;
                Chat.Shown += Said;
                Chainloader.PluginInfos.Clear();
                host = new GameObject("BepInEx_Manager");
                if (!args.Contains("--no-vplus")) Load(typeof(ValheimPlus.ValheimPlusPlugin));
                Load(typeof(Cofferforge.Plugin));
                output.WriteLine("Config folder: " + config);
                // The prefabs are built and the scene is started only after the plug-ins exist.
                World.Build();
                // Spawn derives player IDs from the session ID: Alice gets 1000 + 1 = 1001, or
                // 1002 with --client, where the ID becomes 2 before she spawns.
                ZDOMan.SetSessionID(1L);
                ZNet net = World.Start();
                if (args.Contains("--client"))
                {
                    ZNet server = new GameObject("Server ZNet").AddComponent<ZNet>();
                    net.ConnectTo(server, 2L, 1L);
                    // After the server ZNet is created, ZNet.instance is set back to the first
                    // ZNet, so the local side is the client.
                    ZNet.instance = net;
                    ZDOMan.SetSessionID(2L);
                }
                Player.m_localPlayer = Spawn("Alice", Vector3.zero);
                // One frame runs before the first action line is read.
                UnityHost.Frame();
            }

            /// <summary>Plays one action line and runs a frame; a bad line prints the usage.</summary>
            public void Act(string line)
            {
                // The line is echoed before its effects, so the output reads as a transcript.
                output.WriteLine("> " + line);
                // Splitting drops empty entries, so repeated spaces yield no empty tokens. A blank
                // line gives zero tokens, which Act rejects, so the usage is printed.
                if (!Program.Act(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))) output.WriteLine(Usage);
                // A frame runs after every line, whether it was accepted or not.
                UnityHost.Frame();
            }

            public void Dispose()
            {
                // If an earlier "unload" already destroyed host, this is skipped; otherwise the
                // unload runs as if typed.
                if (host) Act("unload");
                ManualLogSource.LogWritten -= Log;
                Debug.LogWritten -= DebugLog;
                MessageHud.Shown -= Shown;
                Chat.Shown -= Said;
                // The handlers are static, so without these removals the next Session would add
                // them again and print every line twice.
                UnityHost.Reset();
                Directory.Delete(config, true);
            }
        }

        private static void Log(LogLevel level, string source, string message) => output.WriteLine("[" + level + ":" + source + "] " + message);
        private static void DebugLog(string message) => output.WriteLine("[Log] " + message);
        private static void Shown(MessageHud.MessageType type, string text) => output.WriteLine("[" + type + "] " + text);
        private static void Said(GameObject talker, string topic, string text) => output.WriteLine("[Chat] " + topic + ": " + text);

        /// <summary>As BepInEx's chainloader does: the plug-in is listed, then created so its Awake runs.</summary>
        private static void Load(Type type)
        {
            // The GUID becomes the PluginInfos key, and the entry is listed before AddComponent,
            // so the plug-in's Awake already finds itself listed.
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            PluginInfo info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)host.AddComponent(type);
        }

        private static Player Spawn(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            // For example, "join Bob" on a server where only Alice exists uses session ID 2, so
            // Bob's ID is 1002.
            player.m_playerID = 1000L + ZDOMan.GetSessionID();
            Players[name] = player;
            return player;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same under any locale.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        private static Vector3 At(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        /// <summary>
        /// A missing count means 1, so "give Wood" adds one Wood.
        /// </summary>
        private static int N(string[] a, int i) => a.Length > i ? int.Parse(a[i]) : 1;

        /// <summary>
        /// Returns false to ask for the usage. Cases with a failed when-guard fall through to
        /// default. The open container and the hovered object are read before the switch, so they
        /// reflect the state after the previous frame.
        /// </summary>
        private static bool Act(string[] a)
        {
            if (a.Length == 0) return false;
            Player me = Player.m_localPlayer;
            Container open = InventoryGui.instance.GetContainer();
            GameObject hover = me.GetHoverObject();
            switch (a[0].ToLowerInvariant())
            {
                // Four tokens must follow "place"; an optional sixth token is a yaw in degrees, as
                // in "place sign 1 0 2 90".
                case "place" when a.Length >= 5 && ZNetScene.instance.GetPrefab(a[1]):
                    GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(a[1]), At(a, 2), Quaternion.Euler(0f, a.Length > 5 ? F(a[5]) : 0f, 0f));
                    // The creator is the local player, and VPlusLocks.Actor treats a machine's
                    // creator as its actor.
                    placed.GetComponent<Piece>()?.SetCreator(me.GetPlayerID());
                    return true;
                case "give" when a.Length >= 2 && World.Items.ContainsKey(a[1]):
                    me.GetInventory().AddItem(World.Items[a[1]], N(a, 2));
                    return true;
                case "walk" when a.Length == 4:
                    me.transform.position = At(a, 1);
                    return true;
                case "look" when a.Length == 4:
                    me.m_lookDir = (At(a, 1) - me.GetEyePoint()).normalized;
                    // Two frames: the player finds what it hovers, then the hud shows it.
                    UnityHost.Frame();
                    UnityHost.Frame();
                    // Newlines are flattened into " | " so the hover text stays on one output
                    // line.
                    output.WriteLine("Hover: " + Hud.instance.HoverText.Replace("\n", " | "));
                    return true;
                case "press" when a.Length == 2:
                    // Key names are case-insensitive and joined by "+", as in "press LeftShift+E".
                    Input.Press(a[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray());
                    return true;
                case "click" when a.Length == 2 && (a[1] == "left" || a[1] == "right"):
                    // Pieces are snapshotted before the click, and after one frame only the new
                    // ones are reported, since a placement appears only after that frame.
                    List<Piece> before = Piece.GetAllPieces().ToList();
                    Input.ClickMouse(a[1] == "left" ? 0 : 1);
                    UnityHost.Frame();
                    foreach (Piece made in Piece.GetAllPieces().Except(before)) output.WriteLine("Placed " + made.name.Replace("(Clone)", "") + " at " + made.transform.position);
                    return true;
                case "open":
                    Input.Press(KeyCode.E);
                    return true;
                case "close":
                    InventoryGui.instance.Hide();
                    return true;
                case "put" when a.Length >= 2 && open:
                    return Move(me.GetInventory(), open.GetInventory(), a[1], N(a, 2));
                case "take" when a.Length >= 2 && open:
                    return Move(open.GetInventory(), me.GetInventory(), a[1], N(a, 2));
                case "equip" when a.Length == 2:
                    // If nothing carried has a matching prefab name, tool is null; the message
                    // shown follows EquipItem's result.
                    ItemDrop.ItemData tool = me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == a[1]);
                    output.WriteLine(me.EquipItem(tool) ? "Equipped " + a[1] : "Not carried: " + a[1]);
                    return true;
                case "build" when a.Length == 2 && ZNetScene.instance.GetPrefab(a[1]):
                    output.WriteLine(me.SetSelectedPiece(ZNetScene.instance.GetPrefab(a[1])) ? "Building " + a[1] : "Not in the tool's pieces: " + a[1]);
                    return true;
                case "craft" when a.Length >= 2 && ObjectDB.instance.GetRecipe(a[1]):
                    InventoryGui.instance.Craft(ObjectDB.instance.GetRecipe(a[1]), N(a, 2));
                    return true;
                case "sign" when a.Length >= 2 && hover && hover.GetComponentInParent<Sign>():
                    // Tokens are joined again with single spaces, so runs of spaces in the text
                    // collapse.
                    hover.GetComponentInParent<Sign>().SetText(string.Join(" ", a.Skip(1)));
                    return true;
                case "join" when a.Length == 2 && !Players.ContainsKey(a[1]):
                    // The current session ID is saved and restored around Spawn, so the new player
                    // gets a fresh ID while the local side keeps its own. The new ID is the player
                    // count + 1, plus 1 on a client: a client with only Alice uses 1 + 1 + 1 = 3,
                    // so the new player gets 1003.
                    long session = ZDOMan.GetSessionID();
                    ZDOMan.SetSessionID(Players.Count + 1L + (ZNet.instance.IsServer() ? 0L : 1L));
                    Spawn(a[1], me.transform.position + Vector3.right);
                    ZDOMan.SetSessionID(session);
                    output.WriteLine(a[1] + " joined");
                    return true;
                case "as" when a.Length == 2 && Players.ContainsKey(a[1]):
                    Player.m_localPlayer = Players[a[1]];
                    // The session ID becomes the owner recorded on that player's ZDO.
                    ZDOMan.SetSessionID(Players[a[1]].GetComponent<ZNetView>().GetZDO().GetOwner());
                    return true;
                case "chest":
                    // A hovered chest wins; otherwise the open container is used.
                    Container chest = hover ? hover.GetComponentInParent<Container>() : open;
                    output.WriteLine(chest ? "Chest: " + Contents(chest.GetInventory()) : "No chest in view");
                    return true;
                case "pack":
                    output.WriteLine(me.name + " carries: " + Contents(me.GetInventory()));
                    return true;
                case "smelter" when hover && hover.GetComponentInParent<Smelter>():
                    Smelter smelter = hover.GetComponentInParent<Smelter>();
                    output.WriteLine("Smelter: ore " + smelter.GetQueueSize() + ", fuel " + smelter.GetFuel() + ", output " + string.Join(", ", smelter.m_output.Select(i => i.m_shared.m_name + " x" + i.m_stack)));
                    return true;
                case "wait" when a.Length == 2:
                    // The loop starts at 1, and Session.Act runs one more frame afterwards, so
                    // "wait 5" runs 4 + 1 = 5 frames.
                    for (int i = 1; i < N(a, 1); i++) UnityHost.Frame();
                    return true;
                // The plug-in components are destroyed before their host object. A second "unload"
                // fails the guard and prints the usage.
                case "unload" when host:
                    foreach (BaseUnityPlugin plugin in host.GetComponents<BaseUnityPlugin>()) UnityEngine.Object.Destroy(plugin);
                    UnityEngine.Object.Destroy(host);
                    output.WriteLine("Plug-ins unloaded");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Nothing changes in either inventory when the item is unknown or the source holds fewer
        /// than the requested amount. Otherwise that amount is removed by name and new items are
        /// added from the prefab.
        /// </summary>
        private static bool Move(Inventory from, Inventory to, string item, int amount)
        {
            GameObject prefab = World.Items.TryGetValue(item, out GameObject found) ? found : null;
            if (!prefab || from.CountItems(item) < amount) return false;
            from.RemoveItem(item, amount);
            to.AddItem(prefab, amount);
            return true;
        }

        private static string Contents(Inventory inventory)
            => inventory.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack));
    }
}
