/*
 * Spawns hostile creatures around an overdue debtor. Send derives a count, star level and prefab
 * from days overdue, calls Spawn once per creature, and announces the debt only if at least one
 * creature appeared. Spawn searches for dry ground in a ring around the player, places the
 * creature facing him, renames it and switches its AI to hunting.
 */
using HarmonyLib;
using UnityEngine;

namespace YggdrasilExchange
{
    // Aggressive guards dispatched when a debt goes overdue. Spawned from ZNetScene prefabs,
    // then given SetLevel, SetHuntPlayer and SetAlerted so they actively hunt.
    internal static class Collectors
    {
        internal static void Send(Player p, int daysOverdue, long owed)
        {
            // Without both scene systems nothing spawns and nothing is logged.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return;

            // Count is days overdue plus one, times the configured strength, clamped to 1..7; for
            // example, 3 days at strength 1.0 gives 4.
            var count = Mathf.Clamp(Mathf.RoundToInt((1 + daysOverdue) * Plugin.CollectorStrength.Value), 1, 7);
            // Integer division: up to 2 days gives 0 stars, 3-4 days gives 1, and 5 or more gives
            // 2.
            var stars = Mathf.Clamp((daysOverdue - 1) / 2, 0, 2);
            var basePrefab = daysOverdue <= 1 ? "Draugr" : "Draugr_Elite";

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // From day 5 on, the first creature is a GoblinBrute.
                var prefabName = daysOverdue >= 5 && i == 0 ? "GoblinBrute" : basePrefab;
                if (Spawn(p, prefabName, stars)) ++spawned;
            }
            if (spawned > 0)
                Engine.Notify(Texts.T("Коллекторы Хальдора пришли за долгом в " + Texts.Coins(owed) + " монет!",
                                      "Haldor's collectors have come for your " + Texts.Coins(owed) + " coin debt!"), true, true);
            Plugin.Verbose($"Collectors: requested {count}, spawned {spawned}, overdue {daysOverdue}");
        }

        private static bool Spawn(Player p, string prefabName, int stars)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) prefab = ZNetScene.instance.GetPrefab("Draugr");
            if (prefab == null) return false;

            // Ten random points 18-28 units away are tried; the spawn fails if none has ground at
            // least 0.5 above water level.
            for (int tries = 0; tries < 10; tries++)
            {
                var rand = Random.insideUnitCircle.normalized;
                var dist = Random.Range(18f, 28f);
                var pos = p.transform.position + new Vector3(rand.x, 0, rand.y) * dist;
                if (ZoneSystem.instance.GetGroundHeight(pos, out var gh) && !(gh < ZoneSystem.instance.m_waterLevel + 0.5f))
                {
                    pos.y = gh + 0.5f;
                    // Facing is the reverse of the offset, so the creature looks toward the
                    // player.
                    var obj = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-new Vector3(rand.x, 0, rand.y)));
                    var character = obj.GetComponent<Character>();
                    // Level 1 is unstarred, so the level is stars plus one.
                    if (character != null && stars > 0) character.SetLevel(stars + 1);
                    var znv = obj.GetComponent<ZNetView>();
                    if (znv != null && znv.GetZDO() != null)
                        znv.GetZDO().Set(ZDOVars.s_overrideHoverName, Texts.T("Коллектор Хальдора", "Haldor's Collector"));
                    var ai = obj.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        ai.SetHuntPlayer(true);
                        // SetAlerted is reached by reflection, and any error is ignored.
                        try { AccessTools.Method(typeof(BaseAI), "SetAlerted")?.Invoke(ai, new object[] { true }); } catch { }
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
