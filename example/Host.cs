/*
 * Runs the plug-in without the game's own loop. LoadPlugin builds the game prefabs once per
 * process and creates the Plugin component, and every Frame then calls its private Update by
 * reflection. A Host either creates or loads a world from its folder (Enter) or connects to
 * another process's world (Join). Both paths end in Begin, which makes the player local and runs a
 * first frame. Every object the Host makes goes into _scene so that Quit can save and then destroy
 * it. Text commands come in through Do, which maps each verb to a method that calls the game's
 * objects or presses the uGUI under Jotunn's custom GUI front, usually followed by one frame so
 * the plug-in sees the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace YggdrasilExchange
{
    /// <summary>
    /// The game's part and no more, on the stand-ins: loads the plug-in as BepInEx would, keeps a
    /// world and a character in a folder, and turns a player's actions into the game's calls.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Game seconds per frame; Wait and Sail step in this size, so Wait(1) runs four frames.
        /// </summary>
        public const float FrameSeconds = 0.25f;
        /// <summary>
        /// Place only finds a piece under this name, and only in the Hammer table's Misc category.
        /// </summary>
        private const string Desk = "piece_yggx_desk";

        /// <summary>
        /// Static, so every Host in the process drives the same plug-in instance.
        /// </summary>
        private static Plugin _plugin;
        private static MethodInfo _update;
        /// <summary>
        /// Written by the OnLog handler and by Frame's catch, so every access locks it; TakeLog
        /// drains it.
        /// </summary>
        private static readonly List<string> _log = new List<string>();

        /// <summary>
        /// With the defaults these are &lt;root&gt;/worlds/Midgard.db and
        /// &lt;root&gt;/characters/Ragnar.fch.
        /// </summary>
        private readonly string _worldFile, _charFile, _worldName, _charName;
        /// <summary>
        /// Everything Make creates is kept here so Quit can destroy the whole scene.
        /// </summary>
        private readonly List<GameObject> _scene = new List<GameObject>();
        private long _worldUid;
        /// <summary>
        /// Set by Join; Save then skips SaveWorld, because the world belongs to the other process.
        /// </summary>
        private bool _client;
        /// <summary>
        /// Read from the world file, or for a new world the stable hash of its name, so the same
        /// name always gives the same seed.
        /// </summary>
        private int _seed;
        public Player Me { get; private set; }
        public bool Running { get; private set; }

        // ------------------------------------------------------------ start

        /// Once per process: the game's prefabs, then the plug-in as BepInEx loads it.
        public static void LoadPlugin(string root)
        {
            // A second call keeps the first call's config path, log hook and plug-in.
            if (_plugin != null) return;
            // Must be set before the Plugin component exists, because BaseUnityPlugin's
            // constructor opens <ConfigPath>/<GUID>.cfg.
            Paths.ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Every line from any ManualLogSource lands in _log as "Level: text"; the source name
            // is dropped.
            BepInEx.Logging.ManualLogSource.OnLog += (level, source, text) => { lock (_log) _log.Add(level + ": " + text); };
            // Localization comes before Prefabs.Make, which adds a word for each item token to
            // Localization.instance.
            Localization.Initialize("English");
            Prefabs.Make();
            // AddComponent constructs the plug-in, which reads its [BepInPlugin] and opens its
            // config.
            _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // If Plugin has no instance non-public Update, _update is null and every Frame fails
            // at Invoke.
            _update = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
            // Raised last, once ObjectDB and ZNetScene already hold the prefabs, so anything
            // waiting on this event finds them in place.
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        }

        /// <summary>
        /// Only fixes the paths and makes the folders; no world or player exists until Enter or
        /// Join.
        /// </summary>
        public Host(string root, string world = "Midgard", string character = "Ragnar")
        {
            LoadPlugin(root);
            _worldName = world; _charName = character;
            Directory.CreateDirectory(Path.Combine(root, "worlds"));
            Directory.CreateDirectory(Path.Combine(root, "characters"));
            _worldFile = Path.Combine(root, "worlds", world + ".db");
            _charFile = Path.Combine(root, "characters", character + ".fch");
        }

        /// Loads or creates the world and the character and puts the player in it.
        public void Enter()
        {
            // Each Make also adds its object to _scene.
            var znet = Make<ZNet>("_NetScene");
            byte[] save = null;
            var keys = new List<string>();
            if (File.Exists(_worldFile))
            {
                // World file layout, written in the same order by SaveWorld: uid, seed, key count,
                // the keys, then the game's own save bytes.
                var p = new ZPackage(File.ReadAllBytes(_worldFile));
                _worldUid = p.ReadLong(); _seed = p.ReadInt();
                for (int n = p.ReadInt(), i = 0; i < n; i++) keys.Add(p.ReadString());
                save = p.ReadByteArray();
            }
            else { _worldUid = NewId(); _seed = _worldName.GetStableHashCode(); }
            znet.SetWorld(_worldName, _worldUid);
            WorldGenerator.Initialize(_seed);
            // A new world starts on day 1 at 06:00.
            znet.SetNetTime(Make<EnvMan>("_EnvMan").m_dayLengthSec * 1.25);
            Make<ZoneSystem>("_ZoneSystem");
            Make<RandEventSystem>("_RandEventSystem");
            // Keys are set once the ZoneSystem exists and before the saved world is loaded.
            foreach (var k in keys) ZoneSystem.instance.SetGlobalKey(k);
            // Only a world read from its file has save bytes; a new world starts empty.
            if (save != null) znet.LoadWorld(save);
            ZNetScene.instance.CreateObjects();
            MakePlayer();
            Begin();
        }

        /// Joins the world of a host in another process instead: its world, seed, time and global keys.
        public bool Join(string address, int port)
        {
            var znet = Make<ZNet>("_NetScene");
            // Set first, so no Save in this session ever writes this process's world file.
            _client = true;
            MakePlayer();
            // The host's global keys come right after its welcome.
            Make<ZoneSystem>("_ZoneSystem");
            // MakePlayer ran earlier, so the character's saved id is the one sent. On failure
            // Begin never runs and Running stays false.
            if (!znet.Connect(address, port, _charName, Me.GetPlayerID())) return false;
            Make<EnvMan>("_EnvMan");
            Make<RandEventSystem>("_RandEventSystem");
            Begin();
            return true;
        }

        /// <summary>
        /// The player exists before LoadCharacter, which fills its id, position, items and skills.
        /// </summary>
        private void MakePlayer()
        {
            Me = Make<Player>("Player");
            LoadCharacter();
        }

        private void Begin()
        {
            // Jotunn's GUI front comes with the game's scene and goes with it at Quit.
            GUIManager.CreateCustomGUIFront();
            Me.SetLocalPlayer();
            Running = true;
            // The first frame runs the plug-in's Update with the player already local.
            Frame();
        }

        private T Make<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            _scene.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// A random non-negative id: the first eight bytes of a new Guid, with the sign bit cleared
        /// by the mask.
        /// </summary>
        private static long NewId() => BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;

        // ------------------------------------------------------------ saving

        public void Save()
        {
            // A client writes only its character.
            if (!_client) SaveWorld();
            var c = new ZPackage();
            c.Write(Me.GetPlayerID()); c.Write(Me.transform.position);
            var items = Me.GetInventory().GetAllItems();
            c.Write(items.Count);
            foreach (var it in items)
            {
                // An item without a drop prefab is written with an empty name, and a null crafter
                // name as "", because the package holds strings.
                c.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
                c.Write(it.m_stack); c.Write(it.m_quality); c.Write(it.m_variant); c.Write(it.m_durability);
                c.Write(it.m_crafterID); c.Write(it.m_crafterName ?? ""); c.Write(it.m_worldLevel); c.Write(it.m_equipped);
                c.Write(it.m_customData.Count);
                foreach (var kv in it.m_customData) { c.Write(kv.Key); c.Write(kv.Value); }
            }
            var skills = Me.GetSkills().GetSkillList();
            c.Write(skills.Count);
            foreach (var s in skills) { c.Write((int)s.m_info.m_skill); c.Write(s.m_level); c.Write(s.m_accumulator); }
            File.WriteAllBytes(_charFile, c.GetArray());
        }

        private void SaveWorld()
        {
            // The game's save runs first and leaves its bytes in LastWorldSave, which goes last in
            // the file.
            ZNet.instance.Save(true);
            var w = new ZPackage();
            w.Write(_worldUid); w.Write(_seed);
            var keys = ZoneSystem.instance.GetGlobalKeys();
            w.Write(keys.Count);
            foreach (var k in keys) w.Write(k);
            w.Write(ZNet.instance.LastWorldSave);
            File.WriteAllBytes(_worldFile, w.GetArray());
        }

        private void LoadCharacter()
        {
            // No file gives a new character that has only a fresh random id.
            if (!File.Exists(_charFile)) { Me.SetPlayerID(NewId(), _charName); return; }
            var c = new ZPackage(File.ReadAllBytes(_charFile));
            Me.SetPlayerID(c.ReadLong(), _charName);
            Me.transform.position = c.ReadVector3();
            for (int n = c.ReadInt(), i = 0; i < n; i++)
            {
                string prefab = c.ReadString();
                int stack = c.ReadInt(), quality = c.ReadInt(), variant = c.ReadInt();
                float durability = c.ReadSingle();
                long crafter = c.ReadLong(); string crafterName = c.ReadString();
                int worldLevel = c.ReadInt(); bool equipped = c.ReadBool();
                var custom = new Dictionary<string, string>();
                for (int m = c.ReadInt(), j = 0; j < m; j++) custom[c.ReadString()] = c.ReadString();
                // AddItem takes the prefab, stack, quality, variant and crafter; the remaining
                // fields are set on the item it returns.
                var it = Me.GetInventory().AddItem(prefab, stack, quality, variant, crafter, crafterName);
                // A null item is dropped, but all of its fields were already read, so the next
                // record still lines up.
                if (it == null) continue;
                it.m_durability = durability; it.m_worldLevel = worldLevel; it.m_equipped = equipped;
                foreach (var kv in custom) it.m_customData[kv.Key] = kv.Value;
            }
            for (int n = c.ReadInt(), i = 0; i < n; i++)
            {
                var type = (Skills.SkillType)c.ReadInt();
                float level = c.ReadSingle(), acc = c.ReadSingle();
                Me.GetSkills().SetSkillLevel(type, level);
                Me.GetSkills().GetSkill(type).m_accumulator = acc;
            }
        }

        /// Saves and leaves the world, as quitting to the menu does.
        public void Quit()
        {
            // Quitting twice, or before entering, does nothing.
            if (!Running) return;
            // Save runs before anything is destroyed, because it reads Me and the world.
            Save();
            foreach (var go in _scene) Object.Destroy(go);
            // Objects made during play, such as placed pieces and spawned creatures, are not in
            // _scene, so every ZNetView's object is destroyed as well.
            foreach (var v in Object.FindObjectsOfType<ZNetView>()) Object.Destroy(v.gameObject);
            Object.Destroy(GUIManager.CustomGUIFront);
            _scene.Clear();
            WorldGenerator.Deinitialize();
            Running = false;
            Me = null;
            // One more frame, so the plug-in's Update runs with Me gone.
            Frame();
        }

        // ------------------------------------------------------------ time

        /// One frame: world time moves, then the plug-in's Update runs.
        public void Frame(float dt = FrameSeconds)
        {
            Time.Advance(dt);
            // Only the host moves world time; a client takes the host's.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + dt);
            ZNet.instance?.Poll();
            if (Me != null) Me.GetSEMan().Update(dt);
            // An exception in the plug-in's Update is logged as an Error line and does not stop
            // the frame; EndFrame still runs.
            try { _update.Invoke(_plugin, null); }
            catch (TargetInvocationException e) { lock (_log) _log.Add("Error: " + e.InnerException); }
            ZInput.EndFrame();
        }

        public void Wait(double seconds)
        {
            // The 1e-6 keeps float error from adding a frame: Wait(0.5) runs 2 frames, Wait(0.6)
            // runs 3, and Wait(0) runs none.
            for (double t = 0; t < seconds - 1e-6; t += FrameSeconds) Frame();
        }

        // ------------------------------------------------------------ what the player sees

        public static string Plain(string s) => s == null ? "" : Regex.Replace(s, "<[^>]*>", "").Trim();

        /// <summary>
        /// Collapses runs of whitespace to one space, so a label split over lines still matches a
        /// typed label in Click.
        /// </summary>
        private static string Words(string s) => Regex.Replace(s, @"\s+", " ");

        /// <summary>
        /// Requires the object to be active in the whole hierarchy; a destroyed component compares
        /// equal to null in Unity and so counts as not visible.
        /// </summary>
        private static bool Visible(Component c) => c != null && c.gameObject.activeInHierarchy;

        /// <summary>
        /// For example, a button holding the texts Deposit and 10 reads "Deposit | 10".
        /// </summary>
        private static string Texts(Transform t) =>
            string.Join(" | ", t.GetComponentsInChildren<Text>().Where(x => x.enabled && Plain(x.text) != "").Select(x => Plain(x.text)));

        /// The window, the world cards and the messages shown since the last look.
        public string Show()
        {
            // The GUI tree as Walk prints it, followed by one "* " line per message.
            var sb = new StringBuilder();
            var front = GUIManager.CustomGUIFront;
            if (front != null) Walk(front.transform, sb);
            foreach (var m in Player.TakeMessages()) sb.Append("* ").AppendLine(Plain(m));
            return sb.ToString();
        }

        /// <summary>
        /// Walks the tree depth-first. An input field prints as &lt;placeholder: text&gt; and a
        /// button as [its texts], and neither is entered further, so their inner texts are not
        /// printed twice.
        /// </summary>
        private static void Walk(Transform t, StringBuilder sb)
        {
            // activeSelf is enough here, because the walk never descends below an inactive parent.
            if (!t.gameObject.activeSelf) return;
            var field = t.GetComponent<InputField>();
            if (field != null)
            {
                sb.Append('<').Append(Plain((field.placeholder as Text)?.text)).Append(": ").Append(field.text).AppendLine(">");
                return;
            }
            if (t.GetComponent<Button>() != null)
            {
                sb.Append('[').Append(Texts(t)).AppendLine("]");
                return;
            }
            var text = t.GetComponent<Text>();
            if (text != null && text.enabled && Plain(text.text) != "") sb.AppendLine(Plain(text.text));
            foreach (Transform c in t) Walk(c, sb);
        }

        /// Presses the n-th visible button with this label: an exact label first, then one that begins with it.
        public string Click(string label, int n = 1)
        {
            // Candidates are buttons that are visible and interactable, in the order
            // GetComponentsInChildren returns them.
            var all = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Where(b => Visible(b) && b.interactable).ToList();
            var hits = all.Where(b => string.Equals(Words(Texts(b.transform)), label, StringComparison.OrdinalIgnoreCase)).ToList();
            // A prefix match is tried only when nothing matches exactly: "dep" finds Deposit, but
            // if a button reads exactly "Dep", only that one counts.
            if (hits.Count == 0) hits = all.Where(b => Words(Texts(b.transform)).StartsWith(label, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count < n) return "no button " + label;
            hits[n - 1].onClick.Invoke();
            // One frame follows the click, so the plug-in reacts before the next command.
            Frame();
            return "";
        }

        /// Types into the visible field with this placeholder; "amount#2" is the second such field.
        public string Type(string field, string text)
        {
            // "amount#2" splits into the field "amount" and n = 2; a name with no #, or with #
            // first, keeps n at 1.
            int n = 1, hash = field.LastIndexOf('#');
            if (hash > 0 && int.TryParse(field.Substring(hash + 1), out n)) field = field.Substring(0, hash);
            var hits = GUIManager.CustomGUIFront.GetComponentsInChildren<InputField>()
                .Where(f => Visible(f) && string.Equals(Plain((f.placeholder as Text)?.text), field, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count < n) return "no field " + field;
            hits[n - 1].text = text;
            // onEndEdit is raised by hand, as finishing an edit would, so listeners that act on
            // the end of an edit see the new text.
            hits[n - 1].onEndEdit.Invoke(hits[n - 1].text);
            Frame();
            return "";
        }

        public string Key(string name)
        {
            // Key names are Unity KeyCode names with case ignored, such as "escape" or "F1".
            if (!Enum.TryParse(name, true, out KeyCode key)) return "no key " + name;
            // The key is down for exactly one frame: pressed, one Frame, then released.
            ZInput.Press(key);
            Frame();
            ZInput.Release(key);
            return "";
        }

        // ------------------------------------------------------------ the desk

        private BankCounter NearestDesk() => Object.FindObjectsOfType<BankCounter>()
            .Where(d => Visible(d) && Vector3.Distance(d.transform.position, Me.transform.position) < 3f)
            .OrderBy(d => Vector3.Distance(d.transform.position, Me.transform.position)).FirstOrDefault();

        /// Builds the desk two metres ahead from the hammer's Misc tab, paying its requirements.
        public string Place()
        {
            // Searches Jotunn's registered pieces by name, table and category, so a desk
            // registered under another tab is not found.
            var piece = PieceManager.Instance.GetPieces().FirstOrDefault(p => p.Name == Desk && p.PieceTable == "Hammer" && p.Category == "Misc");
            if (piece == null) return "no desk in the hammer's Misc tab";
            var inv = Me.GetInventory();
            // Each requirement's prefab name becomes that item's shared name token, because the
            // inventory counts and removes items by token.
            var needs = piece.Config.Requirements
                .Select(r => (item: ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, r.Amount)).ToList();
            foreach (var (item, amount) in needs)
                if (inv.CountItems(item) < amount) return Localization.instance.Localize("Missing: " + item + " x" + amount);
            foreach (var (item, amount) in needs) inv.RemoveItem(item, amount);
            // The spot is two metres along the player's facing, with no rotation.
            var at = Me.transform.position + Me.transform.forward * 2f;
            return Me.PlacePiece(piece.Piece, at, Quaternion.identity, true) ? "" : "can't build here";
        }

        /// <summary>
        /// Only a visible desk within 3 m of the player counts, and the nearest one wins; with no
        /// player, NearestDesk cannot run.
        /// </summary>
        public string Hover() { var d = NearestDesk(); return d == null ? "nothing here" : Plain(d.GetHoverText()); }

        public string Use()
        {
            var d = NearestDesk();
            if (d == null) return "nothing here";
            d.Interact(Me, false, false);
            // One frame, so the plug-in reacts to the interaction.
            Frame();
            return "";
        }

        // ------------------------------------------------------------ deeds

        public string Give(string item, int count)
        {
            // The item is looked up by prefab name, such as Coins, not by its $item token.
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) return "no item " + item;
            return Me.GetInventory().AddItem(prefab, count) != null ? "" : "no room";
        }

        private GameObject Spawn(string prefab, float ahead = 3f)
        {
            // An unknown name gives null, which each caller reports in its own words.
            var p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            // The clone is placed ahead metres along the player's facing.
            var go = Object.Instantiate(p, Me.transform.position + Me.transform.forward * ahead, Quaternion.identity);
            go.SetActive(true);
            return go;
        }

        public string Kill(string creature)
        {
            var go = Spawn(creature);
            if (go == null) return "no creature " + creature;
            // Huge damage, with the player as attacker, so the creature dies at the player's hand.
            var hit = new HitData { m_damage = 1e6f };
            hit.SetAttacker(Me);
            go.GetComponent<Character>().Damage(hit);
            return "";
        }

        /// Dies, to a creature or to the world; the game respawns the player where he stood.
        public string Die(string creature)
        {
            // With no creature the hit has no attacker, which is a death to the world.
            var hit = new HitData { m_damage = 1e6f };
            if (creature != null)
            {
                var go = Spawn(creature);
                if (go == null) return "no creature " + creature;
                hit.SetAttacker(go.GetComponent<Character>());
            }
            Me.Damage(hit);
            Frame();
            // After one frame the player is set alive again with 100 health, at the same spot.
            Me.m_dead = false; Me.m_health = 100f;
            return "You died.";
        }

        public string Pickup(string item, int count)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) return "no item " + item;
            var go = Object.Instantiate(prefab, Me.transform.position, Quaternion.identity);
            go.SetActive(true);
            // The clone, not the prefab, gets the stack size before Me.Pickup takes it.
            go.GetComponent<ItemDrop>().m_itemData.m_stack = count;
            return Me.Pickup(go) ? "" : "no room";
        }

        public string Drink(string mead)
        {
            // Matches by drop prefab name, such as MeadHealthMinor, and uses the first such item.
            var item = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == mead);
            if (item == null) return "you have no " + mead;
            Me.ConsumeItem(Me.GetInventory(), item);
            return "";
        }

        /// Buys something for price coins from the trader.
        public string Trade(string trader, int price)
        {
            var go = Spawn(trader);
            if (go == null) return "no trader " + trader;
            var inv = Me.GetInventory();
            // The trader exists only for this call and is destroyed on both paths; coins are
            // counted and removed by the $item_coins token.
            if (inv.CountItems("$item_coins") < price) { Object.Destroy(go); return "not enough coins"; }
            inv.RemoveItem("$item_coins", price);
            // OnBought gets a TradeItem with only m_price set.
            go.GetComponent<Trader>().OnBought(new Trader.TradeItem { m_price = price });
            Object.Destroy(go);
            return "";
        }

        public string Tame(string creature)
        {
            var go = Spawn(creature);
            // An unknown name and a creature without Tameable give the same answer; among Prefabs
            // only Boar, Wolf and Lox have Tameable.
            var t = go != null ? go.GetComponent<Tameable>() : null;
            if (t == null) return "can't tame " + creature;
            t.Tame();
            return "";
        }

        public string Biome(string name)
        {
            // Biome names from Heightmap.Biome, with case ignored.
            if (!Enum.TryParse(name, true, out Heightmap.Biome b)) return "no biome " + name;
            Me.AddKnownBiome(new BiomeSector(b));
            return "";
        }

        /// Sails a ship at 8 m/s for the distance, then steps ashore.
        public string Sail(float metres)
        {
            var ship = new GameObject("Karve").AddComponent<Ship>();
            ship.transform.position = Me.transform.position;
            Me.m_controlledShip = ship;
            // Ship and player move 8 m/s × 0.25 s = 2 m per frame, so 100 m takes 50 frames, while
            // 5 m takes 3 frames and covers 6 m.
            for (float done = 0; done < metres; done += 8f * FrameSeconds)
            {
                ship.transform.position += Me.transform.forward * (8f * FrameSeconds);
                Me.transform.position = ship.transform.position;
                Frame();
            }
            // Six more frames aboard after arriving; then control ends and the temporary ship is
            // destroyed.
            Wait(1.5);
            Me.m_controlledShip = null;
            Object.Destroy(ship.gameObject);
            return "";
        }

        /// <summary>
        /// Hands back a copy and empties the shared log, so each line is taken once.
        /// </summary>
        public static List<string> TakeLog() { lock (_log) { var l = new List<string>(_log); _log.Clear(); return l; } }

        // ------------------------------------------------------------ commands

        /// One line of the player's input; returns what the game would show.
        public string Do(string line)
        {
            // Splits on any whitespace and drops empty entries; only the verb in a[0] is
            // lowercased.
            var a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string Arg(int i) => a.Length > i ? a[i] : null;
            string Rest(int i) => string.Join(" ", a.Skip(i));
            // A missing or non-numeric argument falls back to dflt: "give Coins x" gives one coin.
            int Num(int i, int dflt) => int.TryParse(Arg(i), out var v) ? v : dflt;
            switch (a[0].ToLowerInvariant())
            {
                // Invariant culture, so "1.5" always means one and a half seconds; the default is
                // 1.
                case "wait": Wait(double.Parse(Arg(1) ?? "1", System.Globalization.CultureInfo.InvariantCulture)); return "";
                case "place": return Place();
                case "hover": return Hover();
                case "use": return Use();
                case "show": return Show();
                case "click":
                    // "click Deposit 2" presses the second Deposit; a trailing number counts as an
                    // index only after at least one word, so "click 10" looks for a button
                    // labelled 10.
                    return a.Length > 2 && int.TryParse(a[a.Length - 1], out var n) ? Click(string.Join(" ", a.Skip(1).Take(a.Length - 2)), n) : Click(Rest(1));
                // Everything after the field name is the text, spaces included.
                case "type": return Type(Arg(1) ?? "", Rest(2));
                case "key": return Key(Arg(1) ?? "");
                // Moves the player N whole metres along the facing (default 1) by setting the
                // position directly.
                case "walk": Me.transform.position += Me.transform.forward * Num(1, 1); Frame(); return "";
                case "give": return Give(Arg(1) ?? "", Num(2, 1));
                case "lang": Localization.instance.SetLanguage(Arg(1) ?? "English"); return "";
                case "kill": return Kill(Arg(1) ?? "");
                case "die": return Die(Arg(1));
                case "pickup": return Pickup(Arg(1) ?? "", Num(2, 1));
                case "drink": return Drink(Arg(1) ?? "");
                case "trade": return Trade(Arg(1) ?? "", Num(2, 1));
                case "tame": return Tame(Arg(1) ?? "");
                case "biome": return Biome(Arg(1) ?? "");
                // The distance defaults to 100 m.
                case "sail": return Sail(Num(1, 100));
                case "boss": ZoneSystem.instance.SetGlobalKey(Arg(1)); return "";
                case "raid":
                    // "raid" alone, or "raid end", stops the current event; any other word starts
                    // the event with that name.
                    if (Arg(1) == null || Arg(1) == "end") RandEventSystem.instance.ResetRandomEvent();
                    else RandEventSystem.instance.StartRandomEvent(Arg(1));
                    return "";
                case "save": Save(); return "";
                case "quit": Quit(); return "";
                default: return "unknown: " + a[0];
            }
        }
    }
}
