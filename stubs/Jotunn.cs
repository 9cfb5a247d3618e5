// Stand-in for the Jotunn modding library (Jotunn.Main, .Managers, .Entities, .Configs, .Utils,
// .Extensions). The real library cannot be had here; this is plain code written from what the plug-in
// calls. The managers keep what is registered with them and hand it to the game stand-ins: prefabs go
// into ZNetScene.m_prefabs, status effects into ObjectDB.m_StatusEffects (now, or when that object
// wakes), translations into Localization, skill definitions into Skills.
// CustomRPC.SendPackage delivers in this process: a package sent to the server peer (or, on the server,
// to its own uid) runs the server handler, any other target runs the client handler; the handler gets a
// fresh copy of the package and the sender's uid (ZNet.instance.GetUID()), and its IEnumerator is run to
// the end right away (nested IEnumerators too). Exceptions in handlers are logged, as a coroutine's are.
//
// Host-only members:
//   PrefabManager.Instance.RaiseVanillaPrefabsAvailable()  fires PrefabManager.OnVanillaPrefabsAvailable.
//   PieceManager.Instance.GetPieces()                      all pieces added (PieceTable, Category on each).
//   NetworkManager.Instance.GetRPC(name)
//   CustomRPC.ReceiveAsServer/ReceiveAsClient(sender, pkg).
//   GUIManager.CreateCustomGUIFront() makes CustomGUIFront (null until then),
//   GUIManager.IsInputBlocked / InputBlockCount (BlockInput counts true up and false down).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2
    }

    public enum VersionStrictness { Minor = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, whereas Jotunn reads the attribute to check,
        /// when peers connect, that they have the mod at a matching version.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Extensions
{
    // The plug-in imports this namespace but calls none of its extensions.
    public static class GameObjectExtensions { }
}

namespace Jotunn.Configs
{
    public static class PieceCategories
    {
        public static string Misc => "Misc";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, bool recover)
        {
            // The recover argument is dropped in this stub, whereas Jotunn keeps it as the
            // requirement's Recover flag.
            Item = item; Amount = amount;
        }
        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public string CraftingStation { get; set; } = "";
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig != null) Requirements = Requirements.Concat(new[] { requirementConfig }).ToArray();
        }

        // Writes the set values onto the prefab's Piece.
        internal void Apply(Piece piece)
        {
            // Only the name, description and icon reach the Piece in this stub. Requirements,
            // crafting station and the other settings are never written onto it, though Jotunn
            // sets these up on the piece as well.
            if (piece == null) return;
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
        }
    }

    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        public Sprite Icon { get; set; }
        public Skills.SkillType UID => string.IsNullOrEmpty(Identifier) ? Skills.SkillType.None : (Skills.SkillType)Identifier.GetStableHashCode();
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub, whereas in Jotunn it asks for mock references on
        /// the prefab to be resolved to the game's real assets.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here as well, whereas Jotunn uses it to resolve mock references
        /// on the status effect.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }

    public class CustomPiece
    {
        // A copy of the base prefab (found through PrefabManager.Cache) named name; PiecePrefab stays null
        // when the base is not found.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig ?? new PieceConfig();
            PiecePrefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Setup();
        }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            Config = pieceConfig ?? new PieceConfig();
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            Setup();
        }

        private void Setup()
        {
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) Piece = PiecePrefab.AddComponent<Piece>();
            Config.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; private set; }
        public bool FixReference { get; set; }
        public PieceConfig Config { get; }
        public string PieceTable => Config.PieceTable;
        public string Category => Config.Category;
        public string Name => PiecePrefab != null ? PiecePrefab.name : null;
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_map = new Dictionary<string, Dictionary<string, string>>();
        internal bool Registered;

        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language) || tokenValue == null) return;
            if (!m_map.TryGetValue(language, out var words)) m_map[language] = words = new Dictionary<string, string>();
            foreach (var kv in tokenValue) words[kv.Key.TrimStart('$')] = kv.Value;
            if (Registered) Localization.AddWords(language, tokenValue);
        }

        internal void PushAll()
        {
            foreach (var kv in m_map) Localization.AddWords(kv.Key, kv.Value);
        }
    }

    public class CustomRPC
    {
        private readonly Jotunn.Managers.NetworkManager.CoroutineHandler m_server, m_client;

        internal CustomRPC(string name, Jotunn.Managers.NetworkManager.CoroutineHandler serverReceive, Jotunn.Managers.NetworkManager.CoroutineHandler clientReceive)
        {
            Name = name; m_server = serverReceive; m_client = clientReceive;
        }

        public string Name { get; }

        public void SendPackage(long target, ZPackage package)
        {
            var net = ZNet.instance;
            if (net == null || package == null) return;
            byte[] data = package.GetArray();
            // A peer in another process gets it over the wire and runs the handler there.
            if (target != net.GetUID() && net.SendRPC(target, Name, data)) return;
            var server = net.GetServerPeer();
            bool toServer = net.IsServer() ? target == net.GetUID() : server != null && target == server.m_uid;
            Run(toServer ? m_server : m_client, net.GetUID(), new ZPackage(data));
        }

        public void SendPackage(ZNetPeer peer, ZPackage package)
        {
            if (peer != null) SendPackage(peer.m_uid, package);
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            if (peers == null) return;
            foreach (var p in peers.ToList()) SendPackage(p, package);
        }

        public void ReceiveAsServer(long sender, ZPackage package) => Run(m_server, sender, new ZPackage(package.GetArray()));
        public void ReceiveAsClient(long sender, ZPackage package) => Run(m_client, sender, new ZPackage(package.GetArray()));

        private void Run(Jotunn.Managers.NetworkManager.CoroutineHandler handler, long sender, ZPackage package)
        {
            if (handler == null) return;
            try { Drain(handler(sender, package)); }
            catch (Exception e) { Main.Log.LogError("RPC " + Name + ": " + e); }
        }

        private static void Drain(IEnumerator e)
        {
            if (e == null) return;
            while (e.MoveNext())
                if (e.Current is IEnumerator inner) Drain(inner);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> m_prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject m_container;

        private PrefabManager()
        {
            ZNetScene.Awoken += scene => { foreach (var p in m_prefabs.Values) AddToScene(scene, p.Prefab); };
        }

        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // An inactive holder keeps prefabs from waking (no ZDOs); copies made by Instantiate come out active.
        internal Transform Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabContainer");
                    m_container.SetActive(false);
                }
                return m_container.transform;
            }
        }

        // A new prefab with a cube's renderer, filter and collider, and a ZNetView when asked.
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var go = new GameObject(name);
            go.transform.SetParent(Container, false);
            // The filter gets no mesh and the renderer no material in this stub, whereas Jotunn's
            // empty prefab starts from a cube primitive that already carries both.
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, Cache.GetPrefab<GameObject>(baseName));

        public GameObject CreateClonedPrefab(string name, GameObject prefabOriginal)
        {
            if (string.IsNullOrEmpty(name) || prefabOriginal == null) return null;
            // Made straight under the inactive holder, so nothing on the copy wakes (no ZDO).
            GameObject go = UnityEngine.Object.Instantiate(prefabOriginal, Container, false);
            go.name = name;
            return go;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null) return;
            string name = customPrefab.Prefab.name;
            if (m_prefabs.ContainsKey(name)) { Main.Log.LogWarning("Prefab " + name + " already added"); return; }
            m_prefabs[name] = customPrefab;
            if (ZNetScene.instance != null) AddToScene(ZNetScene.instance, customPrefab.Prefab);
        }

        private static void AddToScene(ZNetScene scene, GameObject prefab)
        {
            if (prefab != null && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        internal GameObject GetRegistered(string name) => m_prefabs.TryGetValue(name, out var p) ? p.Prefab : null;

        public static class Cache
        {
            // Registered prefabs first, then ZNetScene.m_prefabs, ObjectDB.m_items and status effects.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                {
                    var go = Instance.GetRegistered(name);
                    if (go != null) return go as T;
                    if (ZNetScene.instance != null) { go = ZNetScene.instance.GetPrefab(name); if (go != null) return go as T; }
                    if (ObjectDB.instance != null) { go = ObjectDB.instance.GetItemPrefab(name); if (go != null) return go as T; }
                }
                if (ObjectDB.instance != null)
                    foreach (var se in ObjectDB.instance.m_StatusEffects)
                        if (se != null && se.name == name && se is T t) return t;
                return null;
            }
        }
    }

    public class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance => s_instance ??= new PieceManager();
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        // Keeps the piece (under its PieceTable and Category) and registers its prefab.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null) { Main.Log.LogError("AddPiece: no prefab"); return false; }
            if (m_pieces.Any(p => p.Name == customPiece.Name)) { Main.Log.LogWarning("Piece " + customPiece.Name + " already added"); return false; }
            // The piece is only kept in this list and its prefab registered. It is never put into
            // a PieceTable's piece list here, which Jotunn does once the game's piece tables are
            // loaded.
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => m_pieces.FirstOrDefault(p => p.Name == pieceName);
        public IEnumerable<CustomPiece> GetPieces() => m_pieces;
    }

    public class NetworkManager
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private static NetworkManager s_instance;
        public static NetworkManager Instance => s_instance ??= new NetworkManager();
        private readonly Dictionary<string, CustomRPC> m_rpcs = new Dictionary<string, CustomRPC>();

        private NetworkManager()
        {
            // An RPC from another process runs the server handler on the host, the client one elsewhere.
            ZNet.RpcReceived = (name, sender, pkg) =>
            {
                var rpc = GetRPC(name);
                if (rpc == null) return;
                if (ZNet.instance != null && ZNet.instance.IsServer()) rpc.ReceiveAsServer(sender, pkg);
                else rpc.ReceiveAsClient(sender, pkg);
            };
        }

        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_rpcs.TryGetValue(name, out var have)) { Main.Log.LogWarning("RPC " + name + " already added"); return have; }
            return m_rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        }

        public CustomRPC GetRPC(string name) => m_rpcs.TryGetValue(name, out var r) ? r : null;
    }

    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();
        private readonly List<CustomLocalization> m_localizations = new List<CustomLocalization>();
        private CustomLocalization m_default;

        // The plug-in's own localization (already registered).
        public CustomLocalization GetLocalization()
        {
            if (m_default == null) { m_default = new CustomLocalization(); AddLocalization(m_default); }
            return m_default;
        }

        public void AddLocalization(CustomLocalization customLocalization)
        {
            if (customLocalization == null || m_localizations.Contains(customLocalization)) return;
            m_localizations.Add(customLocalization);
            customLocalization.Registered = true;
            customLocalization.PushAll();
        }
    }

    public class SkillManager
    {
        private static SkillManager s_instance;
        public static SkillManager Instance => s_instance ??= new SkillManager();
        private readonly Dictionary<string, SkillConfig> m_skills = new Dictionary<string, SkillConfig>();

        // Registers the skill with the game; its id is the identifier's stable hash. None when invalid.
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier)) return Skills.SkillType.None;
            var id = skillConfig.UID;
            if (m_skills.ContainsKey(skillConfig.Identifier)) { Main.Log.LogWarning("Skill " + skillConfig.Identifier + " already added"); return id; }
            m_skills[skillConfig.Identifier] = skillConfig;
            Skills.s_defs[id] = new Skills.SkillDef
            {
                m_skill = id, m_increaseStep = skillConfig.IncreaseStep
            };
            return id;
        }
    }

    public class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ??= new ItemManager();
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        private ItemManager()
        {
            ObjectDB.Awoken += db => { foreach (var se in m_statusEffects) AddToDB(db, se.StatusEffect); };
        }

        // Kept here and put into ObjectDB (now if it exists, else when it wakes).
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            int hash = customStatusEffect.StatusEffect.NameHash();
            if (m_statusEffects.Any(s => s.StatusEffect.NameHash() == hash)) { Main.Log.LogWarning("Status effect " + customStatusEffect.StatusEffect.name + " already added"); return false; }
            m_statusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) AddToDB(ObjectDB.instance, customStatusEffect.StatusEffect);
            return true;
        }

        private static void AddToDB(ObjectDB db, StatusEffect se)
        {
            if (se != null && db.GetStatusEffect(se.NameHash()) == null) db.m_StatusEffects.Add(se);
        }
    }

    public class GUIManager
    {
        private static GUIManager s_instance;
        public static GUIManager Instance => s_instance ??= new GUIManager();

        public static GameObject CustomGUIFront { get; private set; }
        public static int InputBlockCount { get; private set; }
        public static bool IsInputBlocked => InputBlockCount > 0;

        private Font m_averiaSerifBold, m_norseBold;
        public Font AveriaSerifBold => m_averiaSerifBold ??= MakeFont("AveriaSerifLibre-Bold");
        public Font NorseBold => m_norseBold ??= MakeFont("Norsebold");

        /// <summary>
        /// A new, empty Font that only carries the name, whereas Jotunn looks up the game's already
        /// loaded font of that name.
        /// </summary>
        private static Font MakeFont(string name) => new Font(name);

        public static GameObject CreateCustomGUIFront()
        {
            if (CustomGUIFront == null)
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            return CustomGUIFront;
        }

        public static void BlockInput(bool block)
        {
            if (block) InputBlockCount++;
            else if (InputBlockCount > 0) InputBlockCount--;
        }

        private static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            // draggable is ignored and the panel is a flat brown Image in this stub, whereas
            // Jotunn's panel uses the game's wood sprite and gets a drag handler when draggable is
            // true.
            go.GetComponent<Image>().color = new Color(0.35f, 0.25f, 0.15f, 1f);
            return go;
        }

        // A Button (with its Image as target graphic) and a child Text holding the label.
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            var label = MakeText(go.transform, "Text", text, AveriaSerifBold, 16);
            label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        // An InputField with a child Text for the typed value and a child Text placeholder.
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var text = MakeText(go.transform, "Text", "", AveriaSerifBold, fontSize);
            var placeholder = MakeText(go.transform, "Placeholder", placeholderText ?? "", AveriaSerifBold, fontSize);
            placeholder.fontStyle = FontStyle.Italic;
            var field = go.GetComponent<InputField>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        private static Text MakeText(Transform parent, string name, string value, Font font, int size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.text = value;
            return t;
        }
    }
}
