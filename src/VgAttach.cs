/*
 * Attaches item models to bones of a VisEquipment by reflecting over its non-public members.
 * Resolve runs once, caching the socket and equipment fields and the first AttachItem overload
 * taking (int, int, Transform or GameObject, ...). SpawnAttached turns a socket name into a
 * Transform through ResolveBone, places an "RPG_Decor" holder at the given local offset, and fills
 * it through AttachOne. AttachOne calls AttachItem and falls back to a stripped BuildDropModel
 * copy when the result has nothing to render, while BuildDecorAttached uses the drop model
 * directly. ResolveBone, BoneNames and AttachOne read the cached members without resolving, so
 * Ready or SpawnAttached must have run first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory
{
    public static class VgAttach
    {
        /// <summary>
        /// The AttachItem overload chosen by Resolve, its parameter list, and whether its third
        /// parameter takes a Transform rather than a GameObject.
        /// </summary>
        private static MethodInfo _attach;
        private static ParameterInfo[] _attachParams;
        private static bool _attachJointIsTransform;
        private static FieldInfo _fBackMelee, _fBackBow, _fBackAtgeir, _fBackShield, _fBackTool;
        private static FieldInfo _fBodyModel;
        private static FieldInfo _fHelmet, _fChest, _fLegs, _fCape, _fUtility, _fRight, _fLeft;
        /// <summary>
        /// Set before the lookups, so a failed resolution is never retried for the session.
        /// </summary>
        private static bool _resolved;

        // Loadout sync: consumers register their current spec provider; LoadoutSync polls
        // them, serialises to a ZDO string on your player, and viewers re-materialise
        // other players' attachments locally with LOD banding.
        public static readonly List<System.Func<List<AttachSpec>>> SpecSources = new();

        /// <summary>
        /// Calling Ready performs the one-time resolution as a side effect.
        /// </summary>
        public static bool Ready() { Resolve(); return _attach != null; }
        // Re-attach one item's variant + model in place; same path SpawnAttached uses.
        internal static GameObject AttachModel(VisEquipment ve, string prefab, int variant, GameObject joint)
            { return AttachOne(ve, prefab, variant, joint); }

        // Named-bone socket: VisEquipment's named transform, an equipment joint, or a
        // skeleton bone by name. "(back)","(backBow)","(backAtgeir)","(backShield)","(backTool)"
        // = the stowed-weapon sockets; "(pelvis)" = the body model's root bone.
        public static UnityEngine.Transform ResolveBone(VisEquipment ve, string name)
        {
            // Each socket case returns null when Resolve could not find its field, or when the
            // field holds no value of the expected type.
            if (ve == null) return null;
            switch (name)
            {
                case "(back)":       return _fBackMelee  != null ? _fBackMelee.GetValue(ve)  as UnityEngine.Transform : null;
                case "(backBow)":    return _fBackBow    != null ? _fBackBow.GetValue(ve)    as UnityEngine.Transform : null;
                case "(backAtgeir)": return _fBackAtgeir != null ? _fBackAtgeir.GetValue(ve) as UnityEngine.Transform : null;
                case "(backShield)": return _fBackShield != null ? _fBackShield.GetValue(ve) as UnityEngine.Transform : null;
                case "(backTool)":   return _fBackTool   != null ? _fBackTool.GetValue(ve)   as UnityEngine.Transform : null;
                case "(pelvis)":
                    // The body model's rootBone serves as the pelvis socket.
                    var hips = _fBodyModel != null ? _fBodyModel.GetValue(ve) as SkinnedMeshRenderer : null;
                    return hips != null ? hips.rootBone : null;
                // Equipment joints: helmet / hand items are single instances; chest, legs,
                // cape and utility use their FIRST worn instance (null when nothing is worn).
                case "(equip:helmet)":    return (_fHelmet    != null ? _fHelmet.GetValue(ve)    as UnityEngine.GameObject : null)?.transform;
                case "(equip:rightHand)": return (_fRight     != null ? _fRight.GetValue(ve)     as UnityEngine.GameObject : null)?.transform;
                case "(equip:leftHand)":  return (_fLeft      != null ? _fLeft.GetValue(ve)      as UnityEngine.GameObject : null)?.transform;
                // Chest, legs, cape and utility are lists of instances, so only the first live
                // element is used.
                case "(equip:chest)":     return FirstInList(_fChest, ve);
                case "(equip:legs)":      return FirstInList(_fLegs, ve);
                case "(equip:cape)":      return FirstInList(_fCape, ve);
                case "(equip:utility)":   return FirstInList(_fUtility, ve);
                default:
                    // Any other name must match a body bone's name exactly (case-sensitive), and
                    // the first match wins; unknown names give null, so the spawn is skipped.
                    var body = _fBodyModel != null ? _fBodyModel.GetValue(ve) as SkinnedMeshRenderer : null;
                    if (body != null && body.bones != null)
                        foreach (Transform b in body.bones)
                            if (b != null && b.name == name) return b;
                    return null;
            }
        }

        private static Transform FirstInList(FieldInfo f, VisEquipment ve)
        {
            // Read as a non-generic IList so any list or array field type works; non-GameObject
            // elements are skipped.
            var list = f != null ? f.GetValue(ve) as System.Collections.IList : null;
            if (list != null)
                foreach (object o in list)
                {
                    var go = o as GameObject;
                    if (go != null) return go.transform;
                }
            return null;
        }

        // Bone picker source: named sockets + useful skeleton bones (helpers/twist/finger/face
        // rejected). Bone NAMES are the saved form.
        public static List<string> BoneNames(VisEquipment ve)
        {
            // The fixed socket names always come first in this order; skeleton bones follow in
            // skeleton order, skipping names already listed.
            var names = new List<string> { "(back)", "(backBow)", "(backAtgeir)", "(backShield)", "(backTool)", "(pelvis)",
                // equipment joints, in slot order
                "(equip:helmet)", "(equip:chest)", "(equip:legs)", "(equip:cape)", "(equip:utility)",
                "(equip:rightHand)", "(equip:leftHand)" };
            var body = ve != null && _fBodyModel != null ? _fBodyModel.GetValue(ve) as SkinnedMeshRenderer : null;
            if (body != null && body.bones != null)
                foreach (Transform b in body.bones)
                {
                    // Each bone passes the same substring filter, so the picker shows only
                    // body-scale joints.
                    if (b == null || !IsUsefulBone(b.name)) continue;
                    if (!names.Contains(b.name)) names.Add(b.name);
                }
            return names;
        }

        /// <summary>
        /// Matched as lowercase substrings of the bone name.
        /// </summary>
        private static readonly string[] BoneInclude = { "hip", "pelvis", "spine", "chest", "neck", "head", "shoulder", "clavicle",
            "arm", "hand", "thigh", "upleg", "leg", "knee", "calf", "shin", "foot", "ankle" };
        private static readonly string[] BoneExclude = { "finger", "thumb", "index", "middle", "ring", "pink", "toe", "eye", "jaw", "tongue",
            "twist", "roll", "ik", "helper", "tail", "metacarp", "proximal", "distal", "intermediate", "tip", "_end", "attach",
            "muzzle", "cloth", "skirt", "cape", "breast", "belly" };
        private static bool IsUsefulBone(string name)
        {
            string n = name.ToLowerInvariant();
            // Exclusions are checked first and win: "LeftHandIndex1" contains "hand" but also
            // "index", so it is rejected, while "Spine1" passes; names matching neither list are
            // rejected.
            foreach (string bad in BoneExclude) if (n.Contains(bad)) return false;
            foreach (string good in BoneInclude) if (n.Contains(good)) return true;
            return false;
        }

        // One add-on item: a spec to materialise on a socket, in parent-space offsets.
        public struct ItemDecor
        {
            public int slot;          // inventory slot index
            public string prefab;     // ZNet prefab name
            public int variant;       // attachment variant passed to AttachItem
            public Vector3 pos;       // local position on the parent
            public Vector3 rot;       // local euler degrees
            public float scale;       // <=0 → 1
        }

        // Build + position one drop model under a parent (local-space only); returns the
        // attach root, or null when no model could be built.
        public static GameObject BuildDecorAttached(Transform parent, string prefab,
            Vector3 pos, Vector3 rot, float scale)
        {
            // Unlike SpawnAttached, this path never calls AttachItem; it builds the drop model
            // directly.
            if (parent == null || string.IsNullOrEmpty(prefab)) return null;
            var root = new GameObject("RPG_Decor");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = pos;
            root.transform.localEulerAngles = rot;
            // The holder stays at unit scale while the model is built, because NormalizeSize
            // measures world-space bounds; the requested scale is applied afterwards on top of the
            // normalised size.
            root.transform.localScale = Vector3.one;
            GameObject go = BuildDropModel(prefab, root.transform);
            // The empty holder is destroyed, so callers never receive a root without a model.
            if (go == null) { UnityEngine.Object.Destroy(root); return null; }
            float s = scale <= 0f ? 1f : scale;
            root.transform.localScale = new Vector3(s, s, s);
            return root;
        }

        // Materialise an attachment on a BONE of `ve` and tune it. Returns the attach ROOT
        // or null. pos/rot/scale are parent-space.
        public static GameObject SpawnAttached(VisEquipment ve, string prefab, int variant,
            string boneName, Vector3 pos, Vector3 rot, float scale)
        {
            try
            {
                Resolve();
                if (_attach == null || ve == null || string.IsNullOrEmpty(prefab)) return null;
                Transform bone = ResolveBone(ve, boneName);
                // A bone this character lacks returns null before any object is created.
                if (bone == null) return null;

                var parent = new GameObject("RPG_Decor");
                parent.transform.SetParent(bone, false);
                parent.transform.localPosition = pos;
                parent.transform.localEulerAngles = rot;
                // Unit scale during AttachOne for the same reason as in BuildDecorAttached: a
                // drop-model fallback normalises against world bounds.
                parent.transform.localScale = Vector3.one;

                GameObject go = AttachOne(ve, prefab, variant, parent);
                // A failed attach destroys the holder, so nothing empty stays parented to the
                // bone.
                if (go == null) { UnityEngine.Object.Destroy(parent); return null; }
                float s = scale <= 0f ? 1f : scale;
                parent.transform.localScale = new Vector3(s, s, s);
                return parent;                                          // the ROOT = attach datum
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[Decor] spawn failed for " + prefab + ": " + e.Message); return null; }
        }

        // Attach through VisEquipment.AttachItem with all bool flags off and defaults for the
        // remaining parameters. When the result has no renderer, a stripped drop model is
        // built on the joint instead.
        public static GameObject AttachOne(VisEquipment ve, string prefabName, int variant, GameObject joint)
        {
            try
            {
                // AttachItem identifies the item by the stable hash of its prefab name.
                int hash = prefabName.GetStableHashCode();
                // Sized to the resolved overload; only hash, variant and joint are meaningful
                // inputs.
                object[] args = new object[_attachParams.Length];
                args[0] = hash;
                args[1] = variant;
                args[2] = _attachJointIsTransform ? (object)joint.transform : joint;
                for (int i = 3; i < _attachParams.Length; i++)      // bools off, defaults for the rest
                {
                    Type pt = _attachParams[i].ParameterType;
                    if (pt == typeof(bool)) args[i] = false;
                    else if (_attachParams[i].HasDefaultValue) args[i] = _attachParams[i].DefaultValue;
                    else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
                var go = _attach.Invoke(ve, args) as GameObject;
                // Counts renderers on inactive children too; a result with none is destroyed and
                // replaced by a drop model under the same joint.
                if (go != null && HasRenderer(go)) return go;
                if (go != null) UnityEngine.Object.Destroy(go);
                // The fallback is parented to the joint itself, so the holder's offset and scale
                // apply to it.
                return BuildDropModel(prefabName, joint.transform);
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[Loadout] attach failed for " + prefabName + ": " + e.Message); return null; }
        }

        private static bool HasRenderer(GameObject go)
        {
            return go != null &&
                go.GetComponentInChildren<Renderer>(true) != null;
        }

        // Instantiates the item prefab under `parent`, stripped of scripts, colliders and
        // rigidbodies, and sized to a fixed length. Null when nothing renders.
        public static GameObject BuildDropModel(string prefabName, Transform parent)
        {
            try
            {
                // No ObjectDB yet, or an unknown prefab name, yields null.
                var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                if (src == null) return null;
                bool wasActive = src.activeSelf;
                src.SetActive(false);                       // never let the prefab visibly flash at the socket
                GameObject copy;
                // Instantiating from an inactive source gives an inactive copy, so its scripts do
                // not start before being stripped; finally restores the prefab's own state even if
                // Instantiate throws.
                try { copy = UnityEngine.Object.Instantiate(src, parent); }
                finally { src.SetActive(wasActive); }
                // Scripts, colliders and rigidbodies are removed so the copy is purely visual,
                // with no gameplay logic or physics.
                foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                foreach (Collider col in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
                foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                // The copy is reset to the parent's origin and orientation; any offset comes only
                // from the parent.
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;
                copy.SetActive(true);
                // An effect- or light-only prefab with nothing to show is returned as null.
                if (!HasRenderer(copy)) return null;        // effect/light-only prefab: nothing to show
                // Every drop model is sized so its longest side is 0.18 m before any caller scale
                // is applied.
                NormalizeSize(copy, 0.18f);
                return copy;
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogWarning("[Loadout] drop-model fallback failed for " + prefabName + ": " + e.Message);
                return null;
            }
        }

        // Cosmetic: scale the model so its longest renderer-bounds dimension == targetMeters.
        private static void NormalizeSize(GameObject go, float targetMeters)
        {
            try
            {
                Bounds b = default;
                bool any = false;
                // Skip particle renderers: their bounds would shrink the model to nothing.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are recognised by their type name.
                    if (r.GetType().Name == "ParticleSystemRenderer") continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                if (!any) return;
                // Example: bounds of 1.2 × 0.1 × 0.3 give ext 1.2, so the local scale becomes 0.18
                // / 1.2 = 0.15; near-zero sizes are left unscaled to avoid dividing by almost
                // nothing.
                float ext = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                if (ext > 0.0001f) go.transform.localScale = Vector3.one * (targetMeters / ext);
            }
            catch { }
        }

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            _fBackMelee = AccessTools.Field(typeof(VisEquipment), "m_backMelee");
            _fBackBow = AccessTools.Field(typeof(VisEquipment), "m_backBow");
            _fBackAtgeir = AccessTools.Field(typeof(VisEquipment), "m_backAtgeir");
            _fBackShield = AccessTools.Field(typeof(VisEquipment), "m_backShield");
            _fBackTool = AccessTools.Field(typeof(VisEquipment), "m_backTool");
            // The body model's bones back both the "(pelvis)" socket and the by-name bone lookup.
            _fBodyModel = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
            _fHelmet = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
            _fChest = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
            _fLegs = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
            _fCape = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
            _fUtility = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
            _fRight = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
            _fLeft = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
            // Scans public and non-public instance methods; the first AttachItem whose first two
            // parameters are int and whose third is Transform or GameObject is used, and any
            // further parameters are filled by AttachOne.
            foreach (MethodInfo mi in typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (mi.Name != "AttachItem") continue;
                ParameterInfo[] p = mi.GetParameters();
                if (p.Length < 3 || p[0].ParameterType != typeof(int) || p[1].ParameterType != typeof(int)) continue;
                if (p[2].ParameterType != typeof(Transform) && p[2].ParameterType != typeof(GameObject)) continue;
                _attach = mi;
                _attachParams = p;
                _attachJointIsTransform = p[2].ParameterType == typeof(Transform);
                break;
            }
            // Without AttachItem, Ready reports false and SpawnAttached always returns null.
            if (_attach == null) CorePlugin.Log?.LogWarning("[Loadout] VisEquipment.AttachItem not found — visible loadout disabled.");
        }
    }
}
