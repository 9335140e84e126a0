using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EltaLia.LobbySkinPreviewFix
{
    [BepInPlugin("eltalia.lobbyskinpreviewfix", "LobbySkinPreviewFix", "1.0.1")]
    public class LobbySkinPreviewFix : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the static patch methods reach the plugin's Logger through it.
        /// </summary>
        internal static LobbySkinPreviewFix Inst;
        internal static ConfigEntry<bool> RemoveZeroFirst;
        internal static ConfigEntry<bool> Diagnostics;

        /// <summary>
        /// Slot component instance ID mapped to {mannequin instance ID, skin index} as last seen by
        /// Pre; this is how a skin change on an unchanged mannequin is detected.
        /// </summary>
        static readonly Dictionary<int, int[]> last = new Dictionary<int, int[]>();
        /// <summary>
        /// Warning keys (a body name, or "ry:"/"fc:" plus an exception message) so each warning is
        /// logged once.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Controller instance IDs whose clone replacement has already been logged.
        /// </summary>
        static readonly HashSet<int> fixedLog = new HashSet<int>();
        /// <summary>
        /// SkinDef instance IDs already handled by FixRyoshu, so a matching SkinDef is edited at
        /// most once.
        /// </summary>
        static readonly HashSet<int> ryoshuDone = new HashSet<int>();
        /// <summary>
        /// SkinDef instance IDs already examined by FixRoot, whether or not they were changed.
        /// </summary>
        static readonly HashSet<int> rootDone = new HashSet<int>();
        /// <summary>
        /// "parent|child" name pairs that PrePath has already logged.
        /// </summary>
        static readonly HashSet<string> pathWarned = new HashSet<string>();
        /// <summary>
        /// slotType is assigned only after Pre is patched; until then PreApply returns immediately.
        /// </summary>
        static Type slotType, mscType;
        static MethodInfo applyAsync;
        /// <summary>
        /// Read only by Diag.
        /// </summary>
        static PropertyInfo curIdx;
        /// <summary>
        /// Becomes true after a successful hook or a definitive failure, so the second TryHook call
        /// does nothing. It stays false when the game types are not yet loaded, which lets Start
        /// retry.
        /// </summary>
        bool hooked;
        /// <summary>
        /// Becomes true once removal succeeded, was judged unnecessary, or failed; Update stops
        /// polling at that point.
        /// </summary>
        bool removedDsf;

        void Awake()
        {
            Inst = this;
            RemoveZeroFirst = Config.Bind("General", "RemoveDynamicSkinsFixZeroFirst", true,
                "Lepas hook 'ApplyZeroFirst' DynamicSkinsFix (penyebab tabrakan skin di lobby). Tidak diperlukan lagi karena mannequin dibuat ulang tiap ganti skin.");
            Diagnostics = Config.Bind("Debug", "LogDiagnostics", false, "Tulis info skin mannequin ke log setiap ganti skin (untuk debugging).");
            // At Awake the RoR2 types may not be loaded yet, in which case FindType returns null
            // and TryHook returns without setting hooked.
            TryHook();
        }

        void Start()
        {
            // This is the retry for the case where Awake ran before the target assemblies were
            // loaded.
            TryHook();
            TryRemoveDsf();
        }

        void Update()
        {
            // Polls every 120 frames (frames 120, 240, … 19920), because TryRemoveDsf leaves
            // removedDsf false while the hook event type is still absent.
            if (!removedDsf && Time.frameCount % 120 == 0 && Time.frameCount < 20000)
                TryRemoveDsf();
        }

        /// <summary>
        /// Searches every loaded assembly in load order and returns the first match. Lookup
        /// exceptions are swallowed, and the result is null when no assembly defines the type.
        /// </summary>
        static Type FindType(string full)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType(full, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        void TryHook()
        {
            if (hooked) return;
            try
            {
                Type slot = FindType("RoR2.SurvivorMannequins.SurvivorMannequinSlotController");
                mscType = FindType("RoR2.ModelSkinController");
                // Returns without setting hooked, so a later call can try again once the types
                // exist.
                if (slot == null || mscType == null) return;
                MethodInfo apply = slot.GetMethod("ApplyLoadoutToMannequinInstance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Among the ApplySkinAsync overloads that return an IEnumerator, keeps the one
                // with the most parameters. On a tie, the first one seen is kept.
                foreach (var m in mscType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (m.Name == "ApplySkinAsync" && typeof(IEnumerator).IsAssignableFrom(m.ReturnType) &&
                        (applyAsync == null || m.GetParameters().Length > applyAsync.GetParameters().Length))
                        applyAsync = m;
                curIdx = mscType.GetProperty("currentSkinIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Missing targets count as final: hooked is set, so no retry happens.
                if (apply == null || applyAsync == null)
                {
                    Logger.LogError("Method lobby/skin tidak ditemukan, mod tidak aktif.");
                    hooked = true;
                    return;
                }
                applyLoadout = apply;
                // Only the parameterless overload is accepted; Pre invokes it with no arguments.
                rebuild = slot.GetMethod("RebuildMannequinInstance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                instField = slot.GetField("mannequinInstanceTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Fallback: takes the first Transform field whose name contains "instance",
                // ignoring case.
                if (instField == null)
                    foreach (var f in slot.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (f.FieldType == typeof(Transform) && f.Name.ToLower().Contains("instance")) { instField = f; break; }
                // Dumps every field type and name and every declared method name of the slot type,
                // as a lookup aid when members are missing.
                if (rebuild == null || instField == null)
                {
                    string info = "";
                    foreach (var f in slot.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        info += f.FieldType.Name + " " + f.Name + "; ";
                    foreach (var m in slot.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        info += m.Name + "(); ";
                    Logger.LogWarning("Info slot: " + info);
                }
                // Pre still runs without these: its rebuild branch requires rebuild, and
                // MannequinId returns 0 when instField is null.
                if (rebuild == null || instField == null)
                    Logger.LogWarning("RebuildMannequinInstance/mannequinInstanceTransform tidak ketemu: rebuild=" + (rebuild != null) + " field=" + (instField != null));
                new Harmony("eltalia.lobbyskinpreviewfix").Patch(apply,
                    prefix: new HarmonyMethod(typeof(LobbySkinPreviewFix).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic)));
                // Assigned only after Pre is in place, because PreApply treats a null slotType as
                // "not hooked yet".
                slotType = slot;
                {
                    var applyHarmony = new Harmony("eltalia.lobbyskinpreviewfix.apply");
                    applyHarmony.Patch(applyAsync, prefix: new HarmonyMethod(typeof(LobbySkinPreviewFix).GetMethod("PreApply", BindingFlags.Static | BindingFlags.NonPublic)));
                    try
                    {
                        // Picks the first public static BuildPrefabTransformPath whose first two
                        // parameters are Transforms and which returns a string. A failure here
                        // only logs; the two earlier patches stay installed.
                        Type u = FindType("RoR2.Util");
                        MethodInfo bp = null;
                        if (u != null)
                            foreach (var m in u.GetMethods(BindingFlags.Public | BindingFlags.Static))
                            {
                                var ps = m.GetParameters();
                                if (m.Name == "BuildPrefabTransformPath" && ps.Length >= 2 && ps[0].ParameterType == typeof(Transform) && ps[1].ParameterType == typeof(Transform) && m.ReturnType == typeof(string)) { bp = m; break; }
                            }
                        if (bp != null) applyHarmony.Patch(bp, prefix: new HarmonyMethod(typeof(LobbySkinPreviewFix).GetMethod("PrePath", BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                    catch (Exception e) { Logger.LogWarning("Patch BuildPrefabTransformPath gagal: " + e.Message); }
                    hooked = true;
                    Logger.LogInfo("Hook preview skin lobby terpasang.");
                }
            }
            catch (Exception e)
            {
                // Any exception marks the hook as done, so there is no retry; patches applied
                // before the exception remain active.
                Logger.LogError("Gagal hook: " + e);
                hooked = true;
            }
        }

        void TryRemoveDsf()
        {
            // When the config option is off, this is marked done without removing anything.
            if (removedDsf || !RemoveZeroFirst.Value) { removedDsf = true; return; }
            try
            {
                Type dsf = FindType("DynamicSkinsFix.DynamicSkinsFix");
                Type hookType = FindType("On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController");
                if (dsf == null)
                {
                    removedDsf = true;   // DSF tidak terpasang, tidak ada yang dilepas
                    return;
                }
                // The generated hook type is not loaded yet, so this returns without marking done
                // and Update retries.
                if (hookType == null) return;
                MethodInfo zeroFirst = dsf.GetMethod("ApplyZeroFirst", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                EventInfo evt = hookType.GetEvent("ApplyLoadoutToMannequinInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (zeroFirst == null || evt == null)
                {
                    Logger.LogWarning("ApplyZeroFirst tidak ditemukan; hanya pakai pemasangan ulang.");
                    removedDsf = true;
                    return;
                }
                // A fresh delegate to the same static method compares equal to the one already
                // subscribed, so the event's remove accessor can detach it.
                var handler = Delegate.CreateDelegate(evt.EventHandlerType, zeroFirst);
                // Passing true fetches the accessor even if it is non-public; static event, so the
                // target is null.
                evt.GetRemoveMethod(true).Invoke(null, new object[] { handler });
                removedDsf = true;
                Logger.LogInfo("Hook ApplyZeroFirst DynamicSkinsFix dilepas (model dibuat ulang tiap ganti skin).");
            }
            catch (Exception e)
            {
                // Any failure is final; no further attempts are made.
                Logger.LogWarning("Gagal lepas ApplyZeroFirst: " + e.Message);
                removedDsf = true;
            }
        }

        /// <summary>
        /// Unity instance ID of the slot's current mannequin Transform. It is 0 when the field is
        /// unknown or the object is missing or destroyed; Unity's overloaded null check treats
        /// destroyed objects as null, and Pre reads 0 as "no mannequin".
        /// </summary>
        static int MannequinId(object slot)
        {
            if (instField == null) return 0;
            var inst = instField.GetValue(slot) as UnityEngine.Object;
            return inst != null ? inst.GetInstanceID() : 0;
        }

        static MethodInfo rebuild, applyLoadout;
        static FieldInfo instField;
        /// <summary>
        /// rebuilding is a re-entrancy guard that is true while Pre itself invokes rebuild or
        /// applyLoadout. enteredDuringRebuild records whether such a nested call re-entered Pre.
        /// </summary>
        static bool rebuilding, enteredDuringRebuild;
        /// <summary>
        /// Both are resolved lazily on first use.
        /// </summary>
        static Type locatorType, charModelType;

        /// <summary>
        /// Harmony prefix: returning false skips the original ApplyLoadoutToMannequinInstance.
        /// </summary>
        static bool Pre(object __instance)
        {
            try
            {
                int cid = ((Component)__instance).GetInstanceID();
                int mid = MannequinId(__instance);
                int skin = LoadoutSkin(__instance);
                // Nested call caused by our own rebuild or apply: the new mannequin ID and skin
                // are recorded and the original runs normally.
                if (rebuilding)
                {
                    enteredDuringRebuild = true;
                    last[cid] = new[] { mid, skin };
                    return true;
                }
                int[] prev;
                // Example: last[cid] = {1234, 0} and now mid = 1234, skin = 2, so the same
                // mannequin is being asked for another skin and is rebuilt. An unreadable skin
                // (-1) or no mannequin (0) never triggers a rebuild.
                if (rebuild != null && mid != 0 && skin >= 0
                    && last.TryGetValue(cid, out prev) && prev[0] == mid && prev[1] != skin)
                {
                    rebuilding = true;
                    enteredDuringRebuild = false;
                    // If the rebuild already re-entered ApplyLoadoutToMannequinInstance, the
                    // loadout is not applied a second time. Either nested call goes through the
                    // branch above and stores the new mannequin ID in last.
                    try { rebuild.Invoke(__instance, null); if (!enteredDuringRebuild) applyLoadout.Invoke(__instance, null); }
                    finally { rebuilding = false; }
                    if (Inst != null)
                        Inst.Logger.LogInfo("Skin lobby ganti " + prev[1] + " -> " + skin + ": mannequin dibuat ulang.");
                    if (Diagnostics.Value) ((MonoBehaviour)__instance).StartCoroutine(Diag(__instance, skin));
                    // The nested call already applied the loadout to the rebuilt mannequin, so the
                    // original is skipped here.
                    return false;
                }
                // True on the first sighting of this slot or when its mannequin instance changed;
                // used only to trigger diagnostics.
                bool changed = !last.TryGetValue(cid, out prev) || prev[0] != mid;
                last[cid] = new[] { mid, skin };
                if (changed && mid != 0 && Diagnostics.Value)
                    ((MonoBehaviour)__instance).StartCoroutine(Diag(__instance, skin));
            }
            catch (Exception e)
            {
                // Clears the guard again and falls through to true so the original still runs.
                rebuilding = false;
                if (Inst != null) Inst.Logger.LogWarning("Pre: " + e);
            }
            return true;
        }

        /// <summary>
        /// Returns the first non-null instance field, then property, whose declared type's full
        /// name equals typeName exactly, so derived types do not match. Indexers and throwing
        /// getters are skipped, and the result is null when nothing matches.
        /// </summary>
        static object Member(object o, string typeName)
        {
            Type t = o.GetType();
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.FieldType.FullName == typeName) { var v = f.GetValue(o); if (v != null) return v; }
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (p.PropertyType.FullName == typeName && p.GetIndexParameters().Length == 0)
                    try { var v = p.GetValue(o, null); if (v != null) return v; } catch { }
            return null;
        }

        /// <summary>
        /// Chains SurvivorDef.bodyPrefab → BodyCatalog.FindBodyIndex →
        /// Loadout.bodyLoadoutManager.GetSkinIndex. Any missing member, null step or exception
        /// yields -1.
        /// </summary>
        static int LoadoutSkin(object slot)
        {
            try
            {
                var loadout = Member(slot, "RoR2.Loadout");
                var def = Member(slot, "RoR2.SurvivorDef");
                if (loadout == null || def == null) return -1;
                var body = def.GetType().GetField("bodyPrefab").GetValue(def) as GameObject;
                if (body == null) return -1;
                Type catalog = FindType("RoR2.BodyCatalog");
                object bi = catalog.GetMethod("FindBodyIndex", new Type[] { typeof(GameObject) }).Invoke(null, new object[] { body });
                object b = loadout.GetType().GetField("bodyLoadoutManager").GetValue(loadout);
                var gsi = b.GetType().GetMethod("GetSkinIndex");
                // Convert.ToInt32 accepts whatever integer type is returned; a value above
                // int.MaxValue throws and becomes -1.
                return Convert.ToInt32(gsi.Invoke(b, new object[] { bi }));
            }
            catch { return -1; }
        }

        static IEnumerator Diag(object slot, int want)
        {
            // Waits 1.5 real-time seconds, unaffected by timeScale, so the asynchronous skin
            // application has time to finish before the state is logged.
            yield return new WaitForSecondsRealtime(1.5f);
            // The cast applies Unity's null overload, so a slot destroyed during the wait ends the
            // coroutine.
            if (slot == null || (UnityEngine.Object)slot == null) yield break;
            try
            {
                // Without the includeInactive flag, only an active ModelSkinController is found;
                // the slot object itself is searched too.
                var msc = ((Component)slot).GetComponentInChildren(mscType);
                if (msc == null) { Inst.Logger.LogInfo("[Diag] tidak ada ModelSkinController di mannequin"); yield break; }
                var skinsArr = mscType.GetField("skins").GetValue(msc) as Array;
                string names = "";
                if (skinsArr != null)
                    for (int i = 0; i < skinsArr.Length; i++)
                    {
                        var s = skinsArr.GetValue(i) as UnityEngine.Object;
                        names += i + ":" + (s != null ? s.name : "null") + " ";
                    }
                string comps = "";
                foreach (var mb in msc.GetComponents<MonoBehaviour>())
                    if (mb != null) comps += mb.GetType().Name + " ";
                int current = curIdx != null ? (int)curIdx.GetValue(msc, null) : -1;
                string rend = "";
                // Includes inactive renderers. Each entry shows the path relative to the
                // controller, on/off (enabled and active in hierarchy), shared mesh name and
                // shared material name.
                foreach (var r in msc.GetComponentsInChildren<Renderer>(true))
                {
                    string mesh = "-";
                    var smr = r as SkinnedMeshRenderer;
                    if (smr != null) mesh = smr.sharedMesh ? smr.sharedMesh.name : "null";
                    else { var mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh ? mf.sharedMesh.name : "null"; }
                    rend += RelPath(r.transform, msc.transform) + "{" + (r.enabled && r.gameObject.activeInHierarchy ? "on" : "off") + ",mesh=" + mesh + ",mat=" + (r.sharedMaterial != null ? r.sharedMaterial.name : "null") + "} ";
                }
                string targets = "";
                // Target listing is done only when the current index points inside the skins
                // array.
                if (skinsArr != null && current >= 0 && current < skinsArr.Length)
                {
                    var list = new List<UnityEngine.Object>(); var sdx = skinsArr.GetValue(current); Collect(sdx, list, 0);
                    var root = sdx.GetType().GetField("rootObject").GetValue(sdx) as GameObject;
                    foreach (var o in list)
                    {
                        // Collect adds only Renderer or GameObject values, so each entry is one or
                        // the other.
                        var t = o is Component ? ((Component)o).transform : ((GameObject)o).transform;
                        targets += (root != null ? RelPath(t, root.transform) : t.name) + " ";
                    }
                    targets = ((UnityEngine.Object)sdx).name + " root=" + (root != null ? root.name : "null") + " target=[" + targets + "]";
                }
                Inst.Logger.LogInfo("[Diag] renderer " + msc.name + ": " + rend);
                Inst.Logger.LogInfo("[Diag] skin aktif: " + targets);
                Inst.Logger.LogInfo("[Diag] model=" + msc.name + " mau=" + want + " current=" + current + " skins(" + (skinsArr != null ? skinsArr.Length : 0) + ")=[" + names + "] komponen=[" + comps + "]");
            }
            catch (Exception e) { Inst.Logger.LogWarning("[Diag] " + e.Message); }
        }

        /// <summary>Kumpulkan Renderer/GameObject yang jadi target skin di semua cabang skinDef.</summary>
        static void Collect(object skinDef, List<UnityEngine.Object> outList, int depth)
        {
            // The depth cap of 4 bounds recursion through parameter objects and baseSkins chains,
            // including a chain that loops back to itself.
            if (skinDef == null || depth > 4) return;
            foreach (var f in skinDef.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // ScriptableObject fields whose name contains "param" are treated as nested skin
                // data and searched too.
                if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType) && f.Name.ToLower().Contains("param"))
                { Collect(f.GetValue(skinDef), outList, depth + 1); continue; }
                if (!f.FieldType.IsArray) continue;
                var arr = f.GetValue(skinDef) as Array;
                if (arr == null) continue;
                var elT = f.FieldType.GetElementType();
                // Checked before the element-type filter below, because baseSkins elements are
                // Unity objects and would otherwise be skipped.
                if (f.Name == "baseSkins")
                { foreach (var s in arr) Collect(s, outList, depth + 1); continue; }
                // Only arrays of plain struct or class entries are scanned; only their public
                // fields are read.
                if (typeof(UnityEngine.Object).IsAssignableFrom(elT) || elT.IsPrimitive || elT == typeof(string)) continue;
                var flds = elT.GetFields(BindingFlags.Public | BindingFlags.Instance);
                foreach (var el in arr)
                {
                    if (el == null) continue;
                    foreach (var fr in flds)
                    {
                        // Keeps renderer references and GameObject references, which are the
                        // values a skin entry points at.
                        if (!typeof(Renderer).IsAssignableFrom(fr.FieldType) && fr.FieldType != typeof(GameObject)) continue;
                        var o = fr.GetValue(el) as UnityEngine.Object;
                        if (o != null) outList.Add(o);
                    }
                }
            }
        }

        /// <summary>Jalur transform dari root sampai target, dipisah '/'.</summary>
        static string RelPath(Transform t, Transform root)
        {
            // Walks upward, prepending names. Example: t = C under root/A/B/C gives "A/B/C".
            string p = null;
            while (t != null && t != root)
            {
                p = p == null ? t.name : t.name + "/" + p;
                t = t.parent;
            }
            // Returns null when root is not an ancestor of t, and also when t is root itself,
            // since p is still null then.
            return t == root ? p : null;
        }

        /// <summary>
        /// Jika array skins mannequin berisi SkinDef salinan "(Clone)", ganti dengan SkinDef asli
        /// dari model tubuh (menurut indeks yang sama atau nama), lalu simpan array baru di controller.
        /// </summary>
        static Array FixClones(Component ctrl, Array skins)
        {
            bool hasClone = false;
            // Fast exit: nothing is resolved unless at least one entry is named with "(Clone)".
            foreach (var s in skins)
            {
                var u = s as UnityEngine.Object;
                if (u != null && u.name.EndsWith("(Clone)")) { hasClone = true; break; }
            }
            if (!hasClone) return skins;
            // The lookup chain is slot → SurvivorDef.bodyPrefab → ModelLocator → model Transform →
            // its ModelSkinController.skins. Any missing step returns the input array unchanged.
            var slotSelf = ctrl.GetComponentInParent(slotType);
            if (slotSelf == null) return skins;
            var sd = Member(slotSelf, "RoR2.SurvivorDef");
            if (sd == null) return skins;
            var body = sd.GetType().GetField("bodyPrefab").GetValue(sd) as GameObject;
            if (body == null) return skins;
            if (locatorType == null) locatorType = FindType("RoR2.ModelLocator");
            var loc = body.GetComponent(locatorType);
            if (loc == null) return skins;
            Transform bodyModel = null;
            // Tries a modelTransform property first, then a field named modelTransform or
            // _modelTransform.
            var mp = locatorType.GetProperty("modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (mp != null) bodyModel = mp.GetValue(loc, null) as Transform;
            if (bodyModel == null) { var mf = locatorType.GetField("modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? locatorType.GetField("_modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (mf != null) bodyModel = mf.GetValue(loc) as Transform; }
            if (bodyModel == null) return skins;
            var bodyCtrl = bodyModel.GetComponent(mscType);
            if (bodyCtrl == null) return skins;
            var bodySkins = mscType.GetField("skins").GetValue(bodyCtrl) as Array;
            if (bodySkins == null) return skins;
            // index SkinDef tubuh per nama
            var byName = new Dictionary<string, object>();
            foreach (var b in bodySkins)
            {
                var u = b as UnityEngine.Object;
                // When names are duplicated, the first SkinDef with that name wins.
                if (u != null && !byName.ContainsKey(u.name)) byName[u.name] = b;
            }
            // Array.Clone makes a shallow copy, so the array read from the controller is not
            // edited in place.
            var fixedSkins = (Array)skins.Clone();
            int changed = 0;
            for (int i = 0; i < fixedSkins.Length; i++)
            {
                var o = fixedSkins.GetValue(i) as UnityEngine.Object;
                if (o == null || !o.name.EndsWith("(Clone)")) continue;
                // Strips the seven characters of "(Clone)", e.g. "SkinX(Clone)" becomes "SkinX".
                string baseName = o.name.Substring(0, o.name.Length - 7);
                // The same index is preferred only when both arrays have equal length and the
                // names match; otherwise the name lookup is used, and an entry with no match is
                // left as the clone.
                var donor = bodySkins.Length == fixedSkins.Length ? bodySkins.GetValue(i) as UnityEngine.Object : null;
                if (donor != null && donor.name == baseName) { fixedSkins.SetValue(donor, i); changed++; continue; }
                object repl;
                if (byName.TryGetValue(baseName, out repl)) { fixedSkins.SetValue(repl, i); changed++; continue; }
            }
            // Nothing was replaced: warns once per body name and keeps the original array.
            if (changed == 0)
            {
                if (Inst != null && warned.Add(body.name))
                    Inst.Logger.LogWarning("Lobby: SkinDef asli untuk " + body.name + " tidak ketemu (skin tubuh: " + bodySkins.Length + ").");
                return skins;
            }
            if (Inst != null && fixedLog.Add(ctrl.GetInstanceID()))
                Inst.Logger.LogInfo("Lobby: " + changed + " skin salinan di " + ctrl.name + " diganti ke SkinDef asli.");
            // The controller now holds the fixed array; the caller also continues with the
            // returned copy.
            mscType.GetField("skins").SetValue(ctrl, fixedSkins);
            return fixedSkins;
        }

        /// <summary>
        /// Untuk skin dengan nameToken "XION_SKIN_SKINDEF_NAME": target renderer yang bukan
        /// SkinnedMeshRenderer/MeshRenderer diarahkan ke renderer "MercMesh" di bawah rootObject,
        /// lalu data runtime skin yang tersimpan direset.
        /// </summary>
        static void FixRyoshu(object sd)
        {
            var u = sd as UnityEngine.Object;
            // The instance ID is recorded only after the nameToken matches, so SkinDefs that do
            // not match are checked again on every call.
            if (u == null || ryoshuDone.Contains(u.GetInstanceID())) return;
            var fN = sd.GetType().GetField("nameToken");
            if (fN == null || fN.GetValue(sd) as string != "XION_SKIN_SKINDEF_NAME") return;
            ryoshuDone.Add(u.GetInstanceID());
            var root = sd.GetType().GetField("rootObject").GetValue(sd) as GameObject;
            if (root == null) return;
            // Transform.Find with a plain name looks only among direct children of rootObject.
            var orig = root.transform.Find("MercMesh");
            var good = orig != null ? orig.GetComponent<Renderer>() : null;
            if (good == null) { Inst.Logger.LogWarning("Ryoshu: MercMesh tidak ketemu."); return; }
            int n = Retarget(sd, good, 0);
            foreach (var fo in sd.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (fo.FieldType.Name.Contains("RuntimeSkin"))
                { try { fo.SetValue(sd, fo.FieldType.IsValueType ? Activator.CreateInstance(fo.FieldType) : null); } catch { } }
                else if (fo.FieldType == typeof(bool) && fo.Name.ToLower().Contains("bak"))
                { try { fo.SetValue(sd, false); } catch { } }
            }
            Inst.Logger.LogInfo("Ryoshu: " + n + " target dipindah dari partikel ke MercMesh.");
        }

        /// <summary>Cari berulang target renderer yang bukan mesh renderer, ganti ke good.</summary>
        static int Retarget(object obj, Renderer good, int depth)
        {
            // Depth is capped at 2: the SkinDef and up to two levels of "param" ScriptableObjects.
            if (obj == null || depth > 2) return 0;
            int n = 0;
            var bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (var fo in obj.GetType().GetFields(bf))
            {
                var ft = fo.FieldType;
                // parameter ScriptableObject di dalam skin
                if (typeof(ScriptableObject).IsAssignableFrom(ft) && fo.Name.ToLower().Contains("param"))
                { n += Retarget(fo.GetValue(obj), good, depth + 1); continue; }
                if (!ft.IsArray) continue;
                var elT = ft.GetElementType();
                // Uses the same element filter as Collect, but also reads non-public fields of
                // each entry.
                if (typeof(UnityEngine.Object).IsAssignableFrom(elT) || elT.IsPrimitive || elT == typeof(string)) continue;
                var arr = fo.GetValue(obj) as Array;
                if (arr == null) continue;
                var flds = elT.GetFields(bf);
                for (int i = 0; i < arr.Length; i++)
                {
                    var el = arr.GetValue(i);
                    if (el == null) continue;
                    bool hit = false;
                    foreach (var fr in flds)
                    {
                        if (!typeof(Renderer).IsAssignableFrom(fr.FieldType)) continue;
                        var r = fr.GetValue(el) as Renderer;
                        // Any renderer that is neither a SkinnedMeshRenderer nor a MeshRenderer,
                        // for example a particle renderer, is replaced with good.
                        if (r != null && !(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) { fr.SetValue(el, good); hit = true; }
                    }
                    // For struct element types, el is a boxed copy, so the edited value must be
                    // written back into the array. n counts changed entries, not fields.
                    if (hit) { arr.SetValue(el, i); n++; }
                }
            }
            return n;
        }

        /// <summary>
        /// Jika ada target skin di luar rootObject, pindahkan rootObject ke leluhur terdekat
        /// yang memuat seluruh target dan memiliki CharacterModel.
        /// </summary>
        static void FixRoot(object sd)
        {
            var u = sd as UnityEngine.Object;
            if (u == null || rootDone.Contains(u.GetInstanceID())) return;
            // Marked before any check, so each SkinDef is examined only once even when nothing
            // changes.
            rootDone.Add(u.GetInstanceID());
            var fR = sd.GetType().GetField("rootObject");
            var root = fR != null ? fR.GetValue(sd) as GameObject : null;
            if (root == null) return;
            var list = new List<UnityEngine.Object>();
            Collect(sd, list, 0);
            var targets = new List<Transform>();
            foreach (var o in list)
            {
                var t = o is Component ? ((Component)o).transform : o is GameObject ? ((GameObject)o).transform : null;
                // Only targets that are not under the current rootObject matter; IsChildOf also
                // counts root itself.
                if (t != null && !t.IsChildOf(root.transform)) targets.Add(t);
            }
            if (targets.Count == 0) return;
            if (charModelType == null) charModelType = FindType("RoR2.CharacterModel");
            // Walks upward from the root's parent to the first ancestor that contains every
            // outside target and carries a CharacterModel. Example: root Model/Armature with
            // target Model/Extra/Mesh moves to Model if Model has a CharacterModel.
            Transform cand = root.transform.parent;
            for (; cand != null; cand = cand.parent)
            {
                bool ok = true;
                foreach (var tg in targets) if (!tg.IsChildOf(cand)) { ok = false; break; }
                if (!ok) continue;
                if (charModelType != null && cand.GetComponent(charModelType) != null) break;
            }
            // cand is null when no such ancestor exists, including when the CharacterModel type
            // was not found.
            if (cand == null) return;
            // This writes to the SkinDef asset itself, so every user of that SkinDef sees the new
            // rootObject.
            fR.SetValue(sd, cand.gameObject);
            Inst.Logger.LogInfo("Skin '" + u.name + "': rootObject " + root.name + " -> " + cand.name + " (" + targets.Count + " bagian berada di luar rootObject lama).");
        }

        /// <summary>
        /// Jika bagian tidak berada di bawah transform induk, kembalikan nama bagian itu saja
        /// sebagai jalur, supaya skin tetap bisa dipasang.
        /// </summary>
        static bool PrePath(Transform __0, Transform __1, ref string __result)
        {
            // The original runs for null arguments or when __1 is under __0 (or is __0). Otherwise
            // the part's own name becomes the result and the original is skipped.
            if (__0 == null || __1 == null || __1.IsChildOf(__0)) return true;
            __result = __1.name;
            // Logged once per parent/child name pair.
            if (Inst != null && pathWarned.Add(__0.name + "|" + __1.name))
                Inst.Logger.LogInfo("Bagian '" + __1.name + "' berada di luar '" + __0.name + "'; dilewati supaya skin tetap bisa dipasang.");
            return false;
        }

        /// <summary>
        /// Sebelum skin diterapkan: perbaiki SkinDef yang dipilih (Ryoshu, rootObject); pada
        /// mannequin ganti SkinDef salinan dengan aslinya dan siapkan transform pengganti untuk
        /// target skin yang tidak ditemukan di bawah controller.
        /// </summary>
        static void PreApply(Component __instance, int __0)
        {
            try
            {
                // A null slotType means TryHook has not finished patching.
                if (__instance == null || slotType == null) return;
                try
                {
                    // These repairs run for every ModelSkinController, in lobby or not, on the
                    // SkinDef at the requested index __0.
                    var arrB = mscType.GetField("skins").GetValue(__instance) as Array;
                    if (arrB != null && __0 >= 0 && __0 < arrB.Length)
                    {
                        FixRyoshu(arrB.GetValue(__0));
                        FixRoot(arrB.GetValue(__0));
                    }
                }
                catch (Exception e) { if (Inst != null && warned.Add("ry:" + e.Message)) Inst.Logger.LogWarning("FixRyoshu: " + e); }
                // A controller counts as a mannequin when a slot controller sits on it or on one
                // of its parents.
                bool isMannequin = __instance.GetComponentInParent(slotType) != null;
                if (!isMannequin) return;
                var arrM = mscType.GetField("skins").GetValue(__instance) as Array;
                if (arrM == null || __0 < 0 || __0 >= arrM.Length) return;
                // On failure arrM keeps the unfixed array and processing continues.
                try { arrM = FixClones(__instance, arrM); }
                catch (Exception e) { if (Inst != null && warned.Add("fc:" + e.Message)) Inst.Logger.LogWarning("FixClones: " + e); }
                var def = arrM.GetValue(__0);
                if (def == null) return;
                // FixClones may have put back an original SkinDef, which the fixes above have not seen.
                FixRyoshu(def); FixRoot(def);
                var root = def.GetType().GetField("rootObject").GetValue(def) as GameObject;
                if (root == null) return;
                var list = new List<UnityEngine.Object>();
                Collect(def, list, 0);
                var ctrlT = __instance.transform;
                int moved = 0;
                foreach (var o in list)
                {
                    var t = o is Component ? ((Component)o).transform : ((GameObject)o).transform;
                    // The path is taken relative to rootObject, or is just the object's name when
                    // the object lies outside it; targets already reachable under the controller
                    // are skipped.
                    var rel = RelPath(t, root.transform) ?? t.name;
                    if (string.IsNullOrEmpty(rel) || ctrlT.Find(rel) != null) continue;
                    // coba pindahkan bagian yang sudah ada langsung di bawah controller ke jalur yang diharapkan
                    var segs = rel.Split('/');
                    bool relocated = false;
                    // Tries ever shorter suffixes. Example rel "Base/Armature/Mesh": at st = 1, if
                    // "Armature/Mesh" exists and Armature is a direct child of the controller,
                    // Base is found or created and Armature is moved under it, so the full path
                    // resolves.
                    for (int st = 1; st < segs.Length && !relocated; st++)
                    {
                        // Joins segs[st..end] back into a relative path.
                        var norm = string.Join("/", segs, st, segs.Length - st);
                        if (ctrlT.Find(norm) == null) continue;
                        var existing = ctrlT.Find(segs[st]);
                        if (existing == null || existing.parent != ctrlT) continue;
                        var parent = ctrlT;
                        for (int i2 = 0; i2 < st; i2++)
                        {
                            var next = parent.Find(segs[i2]);
                            if (next == null) { var ng = new GameObject(segs[i2]); ng.transform.SetParent(parent, false); next = ng.transform; }
                            parent = next;
                        }
                        // worldPositionStays true keeps the moved part's world pose unchanged.
                        existing.SetParent(parent, true);
                        relocated = true;
                    }
                    if (relocated) { moved++; continue; }
                    // buat jalur pengganti lengkap di bawah controller
                    var t2 = ctrlT;
                    for (int i = 0; i < segs.Length; i++)
                    {
                        var next = t2.Find(segs[i]);
                        if (next == null) { var ng = new GameObject(segs[i]); ng.transform.SetParent(t2, false); next = ng.transform; }
                        t2 = next;
                    }
                    if (o is Renderer && t2.GetComponent<Renderer>() == null)
                    {
                        Renderer fr;
                        if (o is SkinnedMeshRenderer)
                            fr = t2.gameObject.AddComponent<SkinnedMeshRenderer>();
                        else
                        {
                            t2.gameObject.AddComponent<MeshFilter>();
                            fr = t2.gameObject.AddComponent<MeshRenderer>();
                        }
                        fr.enabled = false;
                    }
                    moved++;
                }
                if (moved > 0 && Inst != null) Inst.Logger.LogInfo("Lobby: " + moved + " bagian model yang hilang dibuatkan pengganti untuk skin '" + ((UnityEngine.Object)def).name + "'.");
            }
            catch (Exception e)
            {
                if (Inst != null) Inst.Logger.LogWarning("PreApply: " + e);
            }
        }
    }
}
