/*
 * Registers a hammer-built exchange desk piece through Jotunn. It first tries to clone a
 * cartography-table prefab and, only if that reports failure, assembles a desk from cube blocks
 * plus meshes copied out of vanilla furniture and coin prefabs. Both paths drop or skip the
 * source's own behaviour, add a warm point light 1.7 units above the desk origin and attach
 * BankCounter. BankCounter shows the balance and any debt on hover and opens the bank window on
 * use. In the fallback, AddPart finds a prefab, copies its visible meshes, lights and optionally
 * colliders through CopyRecursive, then measures the copy's bounds to centre, scale and align it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace YggdrasilExchange
{
    /// <summary>
    /// Building for the exchange desk: a cartography table stripped of its map, with a warm light on top.
    /// If no cartography table prefab exists, a desk is assembled from blocks and vanilla furniture.
    /// </summary>
    internal static class BankBuilding
    {
        /// <summary>
        /// Both registration paths use this one prefab name, so the desk is known by the same name
        /// whichever path succeeds.
        /// </summary>
        internal const string PrefabName = "piece_yggx_desk";

        /// <summary>Cartography-table candidates, up-to-date "piece_cartographytable" first, then the legacy one.</summary>
        private static readonly string[] BaseCandidates = { "piece_cartographytable", "piece_maptable" };

        /// <summary>
        /// Used by AddPart to choose which height of the part's scaled bounds lands on the target's
        /// Y: the bottom so the part rests on it, the top so it hangs from it, or the centre.
        /// </summary>
        internal enum Align { Bottom, Top, Center }

        /// <summary>Height (in the desk's local coordinates) of the top of the last added part.</summary>
        private static float _lastHeight;

        internal static void Register()
        {
            // The fallback runs only when the clone path returns false, which also covers an
            // exception caught inside it.
            if (TryRegisterFromCartographyTable()) return;
            Plugin.Log.LogWarning("Exchange desk: the cartography table prefab was not found, using the fallback built from blocks.");
            RegisterFallback();
        }

        /// <summary>
        /// Builds the desk as a clone of the cartography table.
        /// </summary>
        private static bool TryRegisterFromCartographyTable()
        {
            // Candidates are checked in array order and the first cached prefab wins; if none
            // exist, no warning is logged here because Register logs it.
            string baseName = null;
            foreach (string candidate in BaseCandidates)
            {
                if (PrefabManager.Cache.GetPrefab<GameObject>(candidate) != null) { baseName = candidate; break; }
            }
            if (baseName == null) return false;

            // Any exception while cloning, stripping or registering is logged by message only and
            // turned into false, so Register falls back to the block-built desk.
            try
            {
                PieceConfig cfg = DeskConfig();
                CustomPiece piece = new CustomPiece(PrefabName, baseName, cfg);
                GameObject go = piece.PiecePrefab;
                // Without a built prefab nothing can be stripped, so this also hands over to the
                // fallback.
                if (go == null) return false;

                // Strip the table's own behaviour: switches, the map and any fire.
                foreach (Switch sw in go.GetComponentsInChildren<Switch>(true)) Object.DestroyImmediate(sw);
                // In Valheim the map itself is the MapTable component: removing it is what turns the table into a plain desk.
                foreach (MapTable mt in go.GetComponentsInChildren<MapTable>(true)) Object.DestroyImmediate(mt);
                foreach (Fireplace fp in go.GetComponentsInChildren<Fireplace>(true)) Object.DestroyImmediate(fp);

                // The clone carries the table's own Piece values, so the name, description and
                // icon are written onto the component here as well as being given through the
                // config.
                Piece p = go.GetComponent<Piece>();
                if (p != null)
                {
                    p.m_name = "$piece_yggx_desk";
                    p.m_description = "$piece_yggx_desk_desc";
                    p.m_icon = Plugin.PieceIcon;
                }

                // The light sits on its own child object on the desk's layer, 1.7 units up, with
                // range 4, intensity 0.6 and no shadows; the fallback uses a brighter lamp with
                // range 5 and intensity 0.9.
                GameObject lg = new GameObject("yggx_light") { layer = go.layer };
                lg.transform.SetParent(go.transform, false);
                lg.transform.localPosition = new Vector3(0f, 1.7f, 0f);
                Light light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.75f, 0.45f);
                light.range = 4f;
                light.intensity = 0.6f;
                light.shadows = LightShadows.None;

                // Adding the script to the prefab gives every placed desk the hover text and
                // interaction.
                go.AddComponent<BankCounter>();
                PieceManager.Instance.AddPiece(piece);
                Plugin.Log.LogInfo("Exchange desk registered from " + baseName + ".");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Exchange desk from the cartography table failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Recipe shared by the clone path: 10 FineWood and 100 Coins, both flagged recover, on the
        /// Hammer's Misc tab. RegisterFallback repeats the same values inline.
        /// </summary>
        private static PieceConfig DeskConfig()
        {
            PieceConfig cfg = new PieceConfig();
            cfg.Name = "$piece_yggx_desk";
            cfg.Description = "$piece_yggx_desk_desc";
            cfg.PieceTable = "Hammer";
            cfg.Category = PieceCategories.Misc;
            // Built on a regular workbench: the desk does not demand a cartography table nearby.
            cfg.CraftingStation = "piece_workbench";
            cfg.Icon = Plugin.PieceIcon;
            cfg.AddRequirement(new RequirementConfig("FineWood", 10, recover: true));
            cfg.AddRequirement(new RequirementConfig("Coins", 100, recover: true));
            return cfg;
        }

        private static void RegisterFallback()
        {
            // If Jotunn returns no prefab, the method stops silently and no desk is registered.
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (go == null) return;
            // The empty prefab's own cube is not used: the desk is assembled from blocks and parts below.
            Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(go.GetComponent<MeshFilter>());
            Object.DestroyImmediate(go.GetComponent<Collider>());
            // Block and the part wrappers copy this layer from the root, but CopyRecursive then
            // gives each copied node the layer of its vanilla source.
            go.layer = LayerMask.NameToLayer("piece");

            Piece p = go.AddComponent<Piece>();
            p.m_name = "$piece_yggx_desk";
            p.m_description = "$piece_yggx_desk_desc";
            p.m_icon = Plugin.PieceIcon;
            // The fallback piece can be deconstructed, is refused in dungeons and water, and clips
            // into the ground.
            p.m_canBeRemoved = true;
            p.m_allowedInDungeons = false;
            p.m_clipGround = true;
            p.m_noInWater = true;

            // Count tallies AddPart results. A null result means no candidate prefab existed or
            // the prefab had no copyable mesh.
            int ok = 0, missing = 0;
            void Count(GameObject g) { if (g != null) ok++; else missing++; }

            // Take the wood material from the first vanilla furniture prefab that has one.
            Material wood = null;
            // Probes are tried in order, and the first one whose first child MeshRenderer,
            // inactive ones included, has a shared material supplies it by reference.
            string[] woodProbe = { "piece_chair02", "piece_chair", "piece_table_oak", "piece_table" };
            foreach (string probe in woodProbe)
            {
                GameObject pr = PrefabManager.Cache.GetPrefab<GameObject>(probe);
                MeshRenderer mr = pr != null ? pr.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr != null && mr.sharedMaterial != null) { wood = mr.sharedMaterial; break; }
            }
            if (wood == null) Plugin.Log.LogWarning("Exchange desk: no wood material found, the desk will look plain.");

            // Tabletop 1.6 x 0.8, lower shelf, back wall, side panels and the top back board.
            Block(go, wood, new Vector3(0f, 0.85f, 0f), new Vector3(1.6f, 0.10f, 0.8f), true);
            // The tabletop is centred at 0.85 with height 0.10, so it spans 0.80 to 0.90, which is
            // why the coin stacks below are placed at Y 0.90. Only the tabletop and the shelf keep
            // colliders; the back wall, side panels and top board are visual only.
            Block(go, wood, new Vector3(0f, 0.25f, 0.02f), new Vector3(1.4f, 0.06f, 0.7f), true);
            Block(go, wood, new Vector3(0f, 0.50f, 0.36f), new Vector3(1.5f, 0.90f, 0.06f), false);
            Block(go, wood, new Vector3(-0.72f, 0.45f, 0f), new Vector3(0.06f, 0.8f, 0.72f), false);
            Block(go, wood, new Vector3(0.72f, 0.45f, 0f), new Vector3(0.06f, 0.8f, 0.72f), false);
            Block(go, wood, new Vector3(0f, 1.02f, 0.33f), new Vector3(1.5f, 0.24f, 0.06f), false);
            // The six blocks are primitives that need no prefab lookup, so they are counted
            // directly rather than through Count.
            ok += 6;

            // A chair in front of the counter, stacks of coins on the tabletop.
            Count(AddPart(go.transform, new[] { "piece_chair02", "piece_chair" }, new Vector3(0f, 0f, -1f), 0f, 0f, Align.Bottom));
            Count(AddPart(go.transform, new[] { "Coins" }, new Vector3(-0.4f, 0.90f, 0f), 0f, 0f, Align.Bottom, colliders: false));
            // The second coin stack is turned 40 degrees and shrunk to 0.7; neither stack gets
            // colliders, so they do not block placement or movement on the tabletop.
            Count(AddPart(go.transform, new[] { "Coins" }, new Vector3(0.45f, 0.90f, -0.15f), 40f, 0f, Align.Bottom, colliders: false, scale: 0.7f));

            GameObject lampGo = new GameObject("yggx_light") { layer = go.layer };
            lampGo.transform.SetParent(go.transform, false);
            lampGo.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            Light lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.75f, 0.45f);
            lamp.range = 5f;
            lamp.intensity = 0.9f;
            lamp.shadows = LightShadows.None;

            go.AddComponent<BankCounter>();

            PieceConfig cfg = new PieceConfig();
            cfg.Name = "$piece_yggx_desk";
            cfg.Description = "$piece_yggx_desk_desc";
            cfg.PieceTable = "Hammer";
            cfg.Category = PieceCategories.Misc;
            cfg.CraftingStation = "piece_workbench";
            cfg.Icon = Plugin.PieceIcon;
            cfg.AddRequirement(new RequirementConfig("FineWood", 10, recover: true));
            cfg.AddRequirement(new RequirementConfig("Coins", 100, recover: true));
            PieceManager.Instance.AddPiece(new CustomPiece(go, false, cfg));
            // missing counts only AddPart lookups that came back null; the six blocks always add
            // to ok.
            Plugin.Log.LogInfo($"Exchange desk registered: {ok} parts, {missing} missing vanilla prefabs.");
        }

        /// <summary>
        /// A primitive cube is one unit on each side and comes with a collider, so localScale equal
        /// to size gives the full dimensions around center. Non-solid blocks lose that collider,
        /// while solid ones keep it and get a BoxCollider only if none is present.
        /// </summary>
        private static void Block(GameObject root, Material mat, Vector3 center, Vector3 size, bool solid)
        {
            GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = "desk_block";
            b.layer = root.layer;
            b.transform.SetParent(root.transform, false);
            b.transform.localPosition = center;
            b.transform.localScale = size;
            if (mat != null) b.GetComponent<MeshRenderer>().sharedMaterial = mat;
            Collider c = b.GetComponent<Collider>();
            if (!solid) Object.DestroyImmediate(c);
            else if (c == null) b.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Takes the meshes of a vanilla prefab (first editor name that exists), strips it to plain visuals,
        /// scales it so its width is fitWidth (0 = use scale) and places it at target.
        /// The align marker picks which part of the bounds sits at target's height.
        /// </summary>
        private static GameObject AddPart(Transform root, string[] candidates, Vector3 target, float yRot, float fitWidth, Align align, bool colliders = true, float scale = 1f)
        {
            GameObject prefab = null;
            // The first cached candidate is used. When none is found, the lookup is logged through
            // Plugin.Verbose and null is returned, which Count records as missing.
            foreach (string c in candidates) { prefab = PrefabManager.Cache.GetPrefab<GameObject>(c); if (prefab != null) break; }
            if (prefab == null) { Plugin.Verbose("Bank: no prefab among " + string.Join(", ", candidates)); return null; }

            // The wrapper carries the target position and yaw. The inner object carries the scale
            // and the offset that puts the chosen point of the bounds at the wrapper's origin, so
            // the yaw turns the part about its own centre.
            GameObject wrapper = new GameObject("part_" + prefab.name);
            wrapper.layer = root.gameObject.layer;
            wrapper.transform.SetParent(root, false);
            GameObject inner = new GameObject("visual");
            inner.layer = root.gameObject.layer;
            inner.transform.SetParent(wrapper.transform, false);

            // Copy only the first (LOD0) level of each LODGroup.
            HashSet<Renderer> skip = new HashSet<Renderer>();
            foreach (LODGroup lg in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // Starting at index 1 leaves LOD0 out of the skip set. A renderer listed both in
                // LOD0 and in a later level is still skipped.
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers) if (r != null) skip.Add(r);
            }
            // With isRoot set, the prefab root's own position, rotation and scale are not copied,
            // and the root is copied even when it is inactive.
            CopyRecursive(prefab.transform, inner.transform, skip, colliders, isRoot: true);

            // Bounds in wrapper space (LOD meshes were not copied, so they do not bias the bounds).
            Bounds bounds = new Bounds();
            bool have = false;
            foreach (MeshFilter mf in inner.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // The inner object still has an identity transform here, so this matrix maps each
                // mesh's local space through the copied child transforms into wrapper space before
                // any scaling.
                Matrix4x4 m = wrapper.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign per axis; for example i = 5 (binary
                    // 101) gives the corner (+x, -y, +z). Transforming all eight corners yields an
                    // axis-aligned box around meshes that are rotated.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the bounds; growing a default Bounds instead would
                    // always include the origin.
                    if (!have) { bounds = new Bounds(p, Vector3.zero); have = true; }
                    else bounds.Encapsulate(p);
                }
            }
            // A part with no mesh is removed and reported as null.
            if (!have) { Object.DestroyImmediate(wrapper); return null; }

            float vScale = scale;
            // fitWidth overrides scale: a part 0.5 wide with fitWidth 1.0 gets vScale 2. Widths of
            // 0.01 or less keep scale, so near-zero widths do not blow up.
            if (fitWidth > 0f && bounds.size.x > 0.01f) vScale = fitWidth / bounds.size.x;
            inner.transform.localScale = Vector3.one * vScale;
            // Scaling inner about the wrapper origin scales the bounds by the same factor. With
            // Bottom alignment, bounds Y from 0 to 0.3 at scale 0.7 give lowY 0 and highY 0.21, so
            // the base sits exactly at target.y and X and Z are centred.
            Vector3 bc = bounds.center * vScale;
            float lowY = bounds.min.y * vScale;
            float highY = bounds.max.y * vScale;
            float baseY = align == Align.Bottom ? lowY : align == Align.Top ? highY : bc.y;
            inner.transform.localPosition = new Vector3(-bc.x, -baseY, -bc.z);
            // This records the scaled height above target.y whatever the alignment, for example
            // 0.90 + 0.21 = 1.11 for such a coin stack.
            _lastHeight = target.y + (highY - lowY);

            wrapper.transform.localPosition = target;
            // Only yaw is applied, so parts stay upright.
            wrapper.transform.localRotation = Quaternion.Euler(0f, yRot, 0f);
            return wrapper;
        }

        /// <summary>Copies one vanilla prefab: visual meshes, lights, solid colliders.</summary>
        private static void CopyRecursive(Transform src, Transform dst, HashSet<Renderer> skip, bool colliders, bool isRoot)
        {
            // Inactive nodes below the root, and all their descendants, are left out.
            if (!isRoot && !src.gameObject.activeSelf) return;
            GameObject go = dst.gameObject;
            // Non-root nodes take their source's local position, rotation and scale, so the copied
            // hierarchy keeps the prefab's layout under the inner object.
            if (!isRoot)
            {
                go.transform.localPosition = src.localPosition;
                go.transform.localRotation = src.localRotation;
                go.transform.localScale = src.localScale;
            }
            go.layer = src.gameObject.layer;

            MeshRenderer mr = src.GetComponent<MeshRenderer>();
            MeshFilter mf = src.GetComponent<MeshFilter>();
            // A mesh is copied only when its renderer is enabled and not a higher LOD level.
            // Materials are assigned as shared references, together with the shadow settings.
            if (mr != null && mf != null && mf.sharedMesh != null && !skip.Contains(mr) && mr.enabled)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer nr = go.AddComponent<MeshRenderer>();
                nr.sharedMaterials = mr.sharedMaterials;
                nr.shadowCastingMode = mr.shadowCastingMode;
                nr.receiveShadows = mr.receiveShadows;
            }
            SkinnedMeshRenderer smr = src.GetComponent<SkinnedMeshRenderer>();
            // A skinned mesh is shown by a plain MeshRenderer, so it appears without bones or
            // animation.
            if (smr != null && smr.sharedMesh != null && !skip.Contains(smr) && smr.enabled)
            {
                go.AddComponent<MeshFilter>().sharedMesh = smr.sharedMesh;
                MeshRenderer nr = go.AddComponent<MeshRenderer>();
                nr.sharedMaterials = smr.sharedMaterials;
            }
            Light light = src.GetComponent<Light>();
            // Enabled lights keep their type, colour, range, intensity and spot angle, but shadows
            // are always turned off.
            if (light != null && light.enabled)
            {
                Light l2 = go.AddComponent<Light>();
                l2.type = light.type;
                l2.color = light.color;
                l2.range = light.range;
                l2.intensity = light.intensity;
                l2.spotAngle = light.spotAngle;
                l2.shadows = LightShadows.None;
            }
            if (colliders)
            {
                foreach (Collider c in src.GetComponents<Collider>())
                {
                    // Triggers and disabled colliders are skipped, and collider types not matched
                    // below are ignored.
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    switch (c)
                    {
                        case BoxCollider bc:
                        {
                            BoxCollider d = go.AddComponent<BoxCollider>();
                            d.center = bc.center; d.size = bc.size; break;
                        }
                        case MeshCollider mc:
                        {
                            // A mesh collider without a mesh is skipped instead of adding an empty
                            // one.
                            if (mc.sharedMesh == null) break;
                            MeshCollider d = go.AddComponent<MeshCollider>();
                            d.sharedMesh = mc.sharedMesh; d.convex = mc.convex; break;
                        }
                        case SphereCollider sc:
                        {
                            SphereCollider d = go.AddComponent<SphereCollider>();
                            d.center = sc.center; d.radius = sc.radius; break;
                        }
                        case CapsuleCollider cc:
                        {
                            CapsuleCollider d = go.AddComponent<CapsuleCollider>();
                            d.center = cc.center; d.radius = cc.radius; d.height = cc.height; d.direction = cc.direction; break;
                        }
                    }
                }
            }
            // Each active child gets a new object of the same name, parented without keeping its
            // world position, and is then filled recursively.
            foreach (Transform child in src)
            {
                if (!child.gameObject.activeSelf) continue;
                GameObject c2 = new GameObject(child.name);
                c2.transform.SetParent(dst, false);
                CopyRecursive(child, c2.transform, skip, colliders, isRoot: false);
            }
        }
    }

    /// <summary>
    /// Piece script on the prefab. Hovering shows the balance and any debt;
    /// interacting as the local player opens the bank window.
    /// </summary>
    internal class BankCounter : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => Localization.instance.Localize("$piece_yggx_desk");

        /// <summary>
        /// The text is built with $ tokens and localized once at the end, so tokens inside the
        /// added parts are localized as well.
        /// </summary>
        public string GetHoverText()
        {
            string text = "$piece_yggx_desk\n[<color=yellow><b>$KEY_Use</b></color>] $yggx_open";
            AccountData acc = AccountStore.Get();
            Market m = Market.Get();
            // The balance and debt lines appear only when both the account and the market are
            // available; otherwise just the name and the use prompt are shown.
            if (acc != null && m != null)
            {
                text += "\n" + Texts.T("Счёт: ", "Balance: ") + Texts.Coins(acc.balance);
                if (acc.loan.active)
                {
                    // Engine.IsOverdue, checked against the market's NowTick, decides whether the
                    // debt line is red or orange.
                    bool overdue = Engine.IsOverdue(acc, m.NowTick);
                    text += "\n<color=" + (overdue ? "red" : "orange") + ">" + Texts.T("Долг: ", "Debt: ") + Texts.Coins(acc.loan.owed) + "</color>";
                }
            }
            return Localization.instance.Localize(text);
        }

        public float GetHoverOffset() => 0.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored so holding the key does not keep reopening the window, and
            // only the local player can open it.
            if (hold) return false;
            if (user != Player.m_localPlayer) return false;
            BankUI.Open(transform);
            return true;
        }

        /// <summary>
        /// Items can never be used on the desk.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
