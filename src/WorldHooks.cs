/*
 * Counts world events for the World Pulse ledger by patching game methods with Harmony and passing
 * each classified event to WorldLedger.Count or WorldLedger.Report as a kind, a category byte, an
 * amount, a player id and a player name. Prefixes read state that the original call changes or
 * uses up, such as the item classification, the tamed flag or the biome-known flag, and hand it to
 * postfixes through Harmony's __state. The postfixes then count only when the call succeeded or
 * that state really changed. Ship distance is not hooked: Update samples it and keeps the last
 * position in static fields between calls. Each world save writes the ledger first.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace YggdrasilExchange
{
    // The World Pulse watchers. Every hook is wrapped in try/catch that falls back to nothing:
    // a counter that misses an event is just a small undercount, while a crash inside a hook
    // would stop players dying or picking things up.
    internal static class WorldHooks
    {
        /// <summary>
        /// Accessor for the private m_lastHit field. Both the kill hook and the death hook use it
        /// to find who struck last.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Exact prefab names that count as mining on pickup. Names not in this set are never
        /// counted as mining.
        /// </summary>
        private static readonly HashSet<string> Ores = new HashSet<string>
        {
            "CopperOre", "TinOre", "CopperScrap", "BronzeScrap", "IronScrap",
            "IronOre", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew"
        };

        /// <summary>
        /// Ship sampling state that carries over between Update calls; it is only used by Update.
        /// </summary>
        private static Vector3 _lastShipPos;
        private static bool _hadShip;
        private static float _shipTimer;

        /// <summary>
        /// A null player maps to id 0 instead of throwing, so callers can pass an unchecked cast.
        /// </summary>
        private static long Id(Player p) => p != null ? p.GetPlayerID() : 0L;

        // 1 Hz tick from the mod's own Update. Accumulates ship distance for the local player's
        // controlled vessel; no vessel = skipped.
        internal static void Update(float dt)
        {
            // Time builds up until at least one second has passed, and elapsed keeps the real gap,
            // which can be above 1, so the jump limit below grows with it.
            _shipTimer += dt;
            if (_shipTimer < 1f) return;
            float elapsed = _shipTimer;
            _shipTimer = 0f;

            Player me = Player.m_localPlayer;
            Ship ship = me != null ? me.GetControlledShip() : null;
            // Clearing _hadShip means the first sample after boarding only sets a baseline, so the
            // distance walked while off the ship is never counted as sailing.
            if (ship == null) { _hadShip = false; return; }

            Vector3 pos = ship.transform.position;
            if (_hadShip)
            {
                // Horizontal distance only, since y is ignored. Example: a move from (0,0) to
                // (12,16) in x,z gives d = 20, and with elapsed 1.2 the limit is 48, so 0.2 is
                // counted.
                float d = new Vector2(pos.x - _lastShipPos.x, pos.z - _lastShipPos.z).magnitude;
                // A move from (0,0) to (30,40) in that same 1.2 s gives 50, which is not below 48,
                // so it is dropped, but the position is still updated.
                if (d < 40f * elapsed) // skip big jumps
                    WorldLedger.Count(WKind.Activity, (byte)Act.Sail, d / 100d, Id(me), me.GetPlayerName());
            }
            _lastShipPos = pos;
            _hadShip = true;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class KillPatch
        {
            /// <summary>
            /// Runs before OnDeath, while the last hit recorded on the creature can still be read.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Players, bosses and tamed creatures are never counted as kills.
                    if (__instance == null || __instance is Player || __instance.IsBoss() || __instance.IsTamed()) return;
                    // Only a Player attacker gets credit; creature-on-creature deaths fall out
                    // here.
                    Player killer = LastHit(__instance)?.GetAttacker() as Player;
                    if (killer == null) return;
                    int f = WorldRules.Faction(Utils.GetPrefabName(__instance.gameObject));
                    // Creatures whose prefab has no faction (a negative result) are not counted.
                    if (f >= 0) WorldLedger.Count(WKind.Kills, (byte)f, 1, Id(killer), killer.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse kill hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                try
                {
                    // Only the local player's own death is reported, so each client reports just
                    // itself.
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    Character attacker = LastHit(__instance)?.GetAttacker();
                    byte by;
                    // No attacker means an environmental death, a Player attacker a PvP death, and
                    // a creature its faction, or NoFaction if it has none.
                    if (attacker == null) by = WorldRules.EnvDeath;
                    else if (attacker is Player) by = WorldRules.PvpDeath;
                    else
                    {
                        int f = WorldRules.Faction(Utils.GetPrefabName(attacker.gameObject));
                        by = f >= 0 ? (byte)f : WorldRules.NoFaction;
                    }
                    WorldLedger.Report(WKind.Death, by, 1, Id(__instance), __instance.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse death hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static class PickupPatch
        {
            // Classified in Prefix because going near go afterwards is not reliable once the game starts
            // to destroy the object.
            private static void Prefix(Humanoid __instance, GameObject go, out (int kind, int amount) __state)
            {
                // The default kind of -1 tells Postfix not to count, and it covers every early
                // return.
                __state = (-1, 0);
                try
                {
                    if (__instance == null || __instance != Player.m_localPlayer || go == null) return;
                    ItemDrop d = go.GetComponent<ItemDrop>();
                    if (d == null || d.m_itemData == null) return;
                    string prefab = Utils.GetPrefabName(go);
                    // A stack of 0 or less still counts as 1.
                    int amt = Math.Max(1, d.m_itemData.m_stack);
                    // Fish match when the name is "Fish" followed by a digit. For example, "Fish1"
                    // passes, since prefab[4] is '1', while "FishingRod" fails and "Fish" alone is
                    // too short; the length check also stops prefab[4] from reading past the end.
                    if (Ores.Contains(prefab)) __state = ((int)Act.Mine, amt);
                    else if (prefab.Length > 4 && prefab.StartsWith("Fish") && char.IsDigit(prefab[4])) __state = ((int)Act.Fish, amt);
                }
                catch { __state = (-1, 0); } // hooks never take the game down with them
            }

            private static void Postfix(bool __result, Humanoid __instance, (int kind, int amount) __state)
            {
                try
                {
                    // Pickup's return value (__result) must be true, so failed pickups, such as
                    // with a full inventory, are not counted.
                    if (!__result || __state.kind < 0) return;
                    Player p = __instance as Player;
                    WorldLedger.Count(WKind.Activity, (byte)__state.kind, __state.amount,
                        Id(p), p != null ? p.GetPlayerName() : "");
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse pickup hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class BuildPatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    // Runs after each PlacePiece call on the local player, with no check on the
                    // outcome.
                    if (__instance == Player.m_localPlayer)
                        WorldLedger.Count(WKind.Activity, (byte)Act.Build, 1, Id(__instance), __instance.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse build hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class MeadPatch
        {
            private static void Postfix(bool __result, Player __instance, ItemDrop.ItemData item)
            {
                try
                {
                    // Only successful consumption by the local player counts, and items without a
                    // drop prefab are skipped.
                    if (!__result || __instance != Player.m_localPlayer || item?.m_dropPrefab == null) return;
                    // Base and variant mead all carry "Mead" in the name.
                    if (item.m_dropPrefab.name.IndexOf("Mead", StringComparison.OrdinalIgnoreCase) >= 0)
                        WorldLedger.Count(WKind.Activity, (byte)Act.Mead, 1, Id(__instance), __instance.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse mead hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Trader), nameof(Trader.OnBought))]
        private static class TradePatch
        {
            private static void Postfix(Trader __instance, Trader.TradeItem item)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // The amount counted is the item price, so free or negative-priced items are
                    // ignored.
                    if (p == null || item == null || item.m_price <= 0) return;
                    string prefab = Utils.GetPrefabName(__instance.gameObject);
                    // Hildir is checked before Witch, and any other trader name falls back to
                    // Haldor.
                    Act m = prefab.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) >= 0 ? Act.TradeHildir
                           : prefab.IndexOf("Witch", StringComparison.OrdinalIgnoreCase) >= 0 ? Act.TradeWitch
                           : Act.TradeHaldor;
                    WorldLedger.Count(WKind.Activity, (byte)m, item.m_price, Id(p), p.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse trade hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
        private static class TamePatch
        {
            private static void Prefix(Tameable __instance, out bool __state)
            {
                // Setting true before the read means an exception leaves the state as "already
                // tamed", so Postfix does nothing.
                __state = true; // default "already tamed" so a bad read never counts
                try { __state = __instance == null || __instance.IsTamed(); } catch { }
            }
            private static void Postfix(Tameable __instance, bool __state)
            {
                try
                {
                    // Counts only the change from untamed before the call to tamed after it, so
                    // taming an animal that is already tame adds nothing.
                    if (__state || __instance == null || !__instance.IsTamed()) return;
                    string prefab = Utils.GetPrefabName(__instance.gameObject);
                    // The order of checks decides the index when a name matches more than one
                    // word; names matching none get 4.
                    byte fauna = prefab.Contains("Lox") ? (byte)0 : prefab.Contains("Asksvin") ? (byte)1 : prefab.Contains("Wolf") ? (byte)2 : prefab.Contains("Boar") ? (byte)3 : (byte)4;
                    // Credit goes to the nearest player within 30 units of the animal, who need
                    // not be the local player; with nobody nearby nothing is reported.
                    Player p = Player.GetClosestPlayer(__instance.transform.position, 30f);
                    if (p != null) WorldLedger.Report(WKind.Tame, fauna, 1, Id(p), p.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse tame hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome))]
        private static class BiomePatch
        {
            private static void Prefix(Player __instance, BiomeSector biome, out bool __state)
            {
                __state = false;
                // True only for the local player and a biome not known before the call, so biomes
                // already known are never reported again.
                try { __state = __instance == Player.m_localPlayer && biome != null && !__instance.IsBiomeKnown(biome); } catch { }
            }
            private static void Postfix(Player __instance, BiomeSector biome, bool __state)
            {
                try
                {
                    if (!__state) return;
                    int i = WorldRules.BiomeIndex((int)biome.Biome);
                    // Index 0 and negative results are not reported.
                    if (i > 0) WorldLedger.Report(WKind.Discovery, (byte)i, 1, Id(__instance), __instance.GetPlayerName());
                }
                catch (Exception ex) { Plugin.Verbose($"World Pulse biome hook: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Save))]
        private static class SavePatch
        {
            private static void Prefix()
            {
                // The ledger is written in the Prefix, before ZNet.Save itself runs.
                try { WorldLedger.SaveNow(); } catch (Exception ex) { Plugin.Verbose($"World Pulse save hook: {ex.Message}"); }
            }
        }
    }
}
