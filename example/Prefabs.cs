/*
 * Builds, once, the hidden template objects that ObjectDB and ZNetScene hand out: items, building
 * pieces, creatures and traders. Each sits under one inactive holder. Local helpers add the
 * components each kind needs and register it; items go into both ObjectDB and ZNetScene,
 * everything else only into ZNetScene. Localization must already exist, because each item adds a
 * word for its token.
 */
using UnityEngine;

namespace YggdrasilExchange
{
    /// <summary>
    /// The few game prefabs the plug-in asks for: the cartography table and chairs the desk is
    /// made from, items, the creatures of the collectors and the world hooks, and the traders.
    /// </summary>
    internal static class Prefabs
    {
        /// <summary>
        /// The parent of every template; Make sets it before New is first used.
        /// </summary>
        private static Transform _holder;

        internal static void Make()
        {
            // Prefabs sit under an inactive holder, so none of them wakes as a live object.
            var holder = new GameObject("_prefabs");
            holder.SetActive(false);
            _holder = holder.transform;
            // The two registries are created outside the holder, so their objects are not under
            // the inactive parent.
            var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();

            // The word key drops the token's leading $, so "$item_coins" gets the word Coins under
            // item_coins.
            void Item(string name, string token, int stack, float weight, int value, bool durable = false)
            {
                var go = New(name);
                var d = go.AddComponent<ItemDrop>().m_itemData;
                d.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = token, m_maxStackSize = stack, m_weight = weight, m_value = value, m_useDurability = durable
                };
                // The template points back at itself; Host saves an item by the name of this
                // object.
                d.m_dropPrefab = go;
                db.m_items.Add(go);
                scene.m_prefabs.Add(go);
                Localization.instance.AddWord(token.Substring(1), name);
            }
            Item("Coins", "$item_coins", 999, 0.1f, 0);
            Item("FineWood", "$item_finewood", 50, 2f, 0);
            Item("Wood", "$item_wood", 50, 2f, 0);
            Item("Stone", "$item_stone", 50, 2f, 0);
            Item("CopperOre", "$item_copperore", 30, 10f, 0);
            Item("TinOre", "$item_tinore", 30, 10f, 0);
            Item("IronScrap", "$item_ironscrap", 30, 10f, 0);
            Item("Fish1", "$item_fish1", 50, 2f, 0);
            Item("Amber", "$item_amber", 20, 0.1f, 5);
            Item("Ruby", "$item_ruby", 20, 0.1f, 20);
            Item("SilverNecklace", "$item_silvernecklace", 30, 0.1f, 30);
            Item("TrophyDeer", "$item_trophy_deer", 20, 2f, 0);
            // Only the sword uses durability, and it does not stack beyond one.
            Item("SwordBronze", "$item_sword_bronze", 1, 0.8f, 0, true);
            Item("MeadHealthMinor", "$item_mead_hp_minor", 10, 1f, 0);
            Item("MeadStaminaMinor", "$item_mead_stamina_minor", 10, 1f, 0);

            void Piece(string name, params System.Type[] parts)
            {
                var go = New(name);
                // Pieces are persistent networked objects with a mesh and a collider, plus the
                // extra component types given, such as MapTable and Switch on the cartography
                // table.
                go.AddComponent<ZNetView>().m_persistent = true;
                go.AddComponent<Piece>().m_name = "$" + name;
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                go.AddComponent<BoxCollider>();
                foreach (var t in parts) go.AddComponent(t);
                scene.m_prefabs.Add(go);
            }
            Piece("piece_cartographytable", typeof(MapTable), typeof(Switch));
            Piece("piece_workbench");
            Piece("piece_chair");
            Piece("piece_chair02");

            void Creature(string name, bool tameable = false)
            {
                var go = New(name);
                go.AddComponent<ZNetView>();
                // The name token is the prefab name in lower case: Draugr_Elite gives
                // $enemy_draugr_elite.
                go.AddComponent<Humanoid>().m_name = "$enemy_" + name.ToLowerInvariant();
                go.AddComponent<BaseAI>();
                if (tameable) go.AddComponent<Tameable>();
                scene.m_prefabs.Add(go);
            }
            foreach (var c in new[] { "Draugr", "Draugr_Elite", "GoblinBrute", "Greyling", "Greydwarf", "Troll", "Skeleton", "Neck", "Deer", "Serpent" })
                Creature(c);
            // Only these three get a Tameable component.
            foreach (var c in new[] { "Boar", "Wolf", "Lox" }) Creature(c, true);

            foreach (var t in new[] { "Haldor", "Hildir", "BogWitch" })
            {
                var go = New(t);
                // A trader's m_name is its plain prefab name, not a $ token.
                go.AddComponent<Trader>().m_name = t;
                scene.m_prefabs.Add(go);
            }
        }

        private static GameObject New(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_holder, false);
            return go;
        }
    }
}
