/*
 * Repairs skin previews on the game's lobby mannequins as a BepInEx plugin. Awake and Start use
 * reflection to attach two Harmony prefixes: Pre runs before a slot controller applies a loadout,
 * and PreApply runs before the skin controller's ApplySkinAsync coroutine is created. Pre stores,
 * per slot, the mannequin instance id and the chosen skin in `last`. When the same instance gets a
 * different skin, Pre rebuilds the mannequin and applies the loadout again, and the static
 * `rebuilding` flag lets the nested call through. PreApply replaces "(Clone)" SkinDefs with the
 * prefab's originals, retargets non-mesh renderers for one skin, and creates missing transforms
 * that the SkinDef points at, while Update keeps trying to detach the ApplyZeroFirst handler and
 * Diag can log mannequin state after a delay.
 */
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
    [BepInPlugin("eltalia.lobbyskinpreviewfix", "LobbySkinPreviewFix", "1.0.0")]
    public class LobbySkinPreviewFix : BaseUnityPlugin
    {
        /// <summary>
        /// Static handle so the static patch methods can reach Logger; it is null before Awake
        /// runs, which is why most static code checks it first.
        /// </summary>
        internal static LobbySkinPreviewFix Inst;
        internal static ConfigEntry<bool> RemoveZeroFirst;
        internal static ConfigEntry<bool> Diagnostics;

        /// <summary>
        /// Reflection handles filled by TryHook. slotType is assigned only after the first patch
        /// succeeds, and PreApply uses it as its "hooks are ready" gate.
        /// </summary>
        private static Type slotType;      // SurvivorMannequinSlotController
        private static Type mscType;       // ModelSkinController
        /// <summary>
        /// When several ApplySkinAsync overloads return IEnumerator, this holds the one with the
        /// most parameters.
        /// </summary>
        private static MethodInfo applyAsync; // ApplySkinAsync IEnumerator
        private static MethodInfo applyLoadout;
        private static MethodInfo rebuild;
        private static FieldInfo instField; // mannequinInstanceTransform
        private static PropertyInfo curIdx;
        /// <summary>
        /// hooked is also set on hard failures so the hook is attempted once; it stays false only
        /// when the game types are not loaded yet, so Start can retry.
        /// </summary>
        private bool hooked, removedDsf;
        /// <summary>
        /// Key is the slot component's instance id; value is a two-element array [mannequin
        /// instance id, skin index]. Entries are overwritten but never removed.
        /// </summary>
        private static readonly Dictionary<int, int[]> last = new Dictionary<int, int[]>(); // slotId -> [instanceId, skin]
        /// <summary>
        /// Keys for warnings already logged: prefab names, or "ry:"/"fc:" plus an exception
        /// message, so each distinct problem is logged once.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Instance ids of skin controllers whose clone replacement has already been logged.
        /// </summary>
        private static readonly HashSet<int> fixedLog = new HashSet<int>();
        /// <summary>
        /// SkinDef instance ids that matched the token check in FixRyoshu and were already
        /// processed; non-matching SkinDefs are never added and are re-checked on each call.
        /// </summary>
        private static readonly HashSet<int> ryoshuDone = new HashSet<int>();
        /// <summary>
        /// Set only by Pre while it invokes the rebuild, so that a nested Pre entered from inside
        /// the rebuild records state and lets the original run instead of rebuilding again.
        /// </summary>
        private static bool rebuilding; // true saat Pre recursion (Rebuild memanggil Apply lagi)
        /// <summary>
        /// Set by a nested Pre during the rebuild; the outer Pre reads it to decide whether it
        /// still has to call the loadout apply itself.
        /// </summary>
        private static bool enteredDuringRebuild;

        /// <summary>
        /// Cached lazily on the first FixClones call that gets past its early checks.
        /// </summary>
        private static Type locatorType;

        /// <summary>
        /// Config is bound before TryHook so the entries exist before any patch can read them. If
        /// the game types are not loaded yet, TryHook returns with hooked still false and Start
        /// retries.
        /// </summary>
        void Awake()
        {
            Inst = this;
            RemoveZeroFirst = Config.Bind("General", "RemoveDynamicSkinsFixZeroFirst", true,
                "Lepas hook 'ApplyZeroFirst' DynamicSkinsFix (penyebab tabrakan skin di lobby). Tidak diperlukan lagi karena mannequin dibuat ulang tiap ganti skin.");
            Diagnostics = Config.Bind("Debug", "LogDiagnostics", false, "Tulis info skin mannequin ke log setiap ganti skin (untuk debugging).");
            TryHook();
        }

        /// <summary>
        /// A second hook attempt, plus the first attempt to detach ApplyZeroFirst.
        /// </summary>
        void Start() { TryHook(); TryRemoveDsf(); }
        /// <summary>
        /// Polls every 120 frames until removal succeeds or is no longer needed, and gives up after
        /// frame 20000; for example, the checks run on frames 120, 240, 360 and so on.
        /// </summary>
        void Update()
        {
            // sampai DSF terpasang dulu, lalu lepas sekali
            if (!removedDsf && UnityEngine.Time.frameCount % 120 == 0 && UnityEngine.Time.frameCount < 20000)
                TryRemoveDsf();
        }

        /// <summary>
        /// Returns the first loaded assembly's type with this full name. Exceptions from individual
        /// assemblies are ignored, and null means "not loaded yet", which lets callers retry later.
        /// </summary>
        private static Type FindType(string full)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null; try { t = a.GetType(full, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        private void TryHook()
        {
            if (hooked) return;
            try
            {
                // An early return here leaves hooked false, so the next call tries again.
                Type slot = FindType("RoR2.SurvivorMannequins.SurvivorMannequinSlotController");
                mscType = FindType("RoR2.ModelSkinController");
                if (slot == null || mscType == null) return;
                MethodInfo meth = slot.GetMethod("ApplyLoadoutToMannequinInstance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // ApplySkinAsync adalah coroutine (IEnumerator); ambil overload yang param-nya paling banyak.
                foreach (var m in mscType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (m.Name == "ApplySkinAsync" && typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                        if (applyAsync == null || m.GetParameters().Length > applyAsync.GetParameters().Length)
                            applyAsync = m;
                curIdx = mscType.GetProperty("currentSkinIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Without the loadout method or a coroutine overload nothing is patched, and
                // hooked is set so no further attempts are made.
                if (meth == null || applyAsync == null)
                {
                    Logger.LogError("Method lobby/skin tidak ditemukan, mod tidak aktif.");
                    hooked = true; return;
                }
                applyLoadout = meth;
                // Only the parameterless overload is taken, because Pre invokes it with a null
                // argument list.
                rebuild = slot.GetMethod("RebuildMannequinInstance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                instField = slot.GetField("mannequinInstanceTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Fallback lookup: the first Transform field whose name contains "instance",
                // case-insensitive.
                if (instField == null)
                {
                    foreach (var f in slot.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                        if (f.FieldType == typeof(Transform) && f.Name.ToLower().Contains("instance"))
                        { instField = f; break; }
                }
                // Dumps the slot's field and method names to the log so the right members can be
                // found. Patching still goes ahead: Pre skips the rebuild path when rebuild is
                // null, and MannequinId returns 0 when instField is null.
                if (rebuild == null || instField == null)
                {
                    string info = "";
                    foreach (var f in slot.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                        info += f.FieldType.Name + " " + f.Name + "; ";
                    foreach (var m in slot.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        info += m.Name + "(); ";
                    Logger.LogWarning("Info slot: " + info);
                }
                if (rebuild == null || instField == null)
                    Logger.LogWarning("RebuildMannequinInstance/mannequinInstanceTransform tidak ketemu: rebuild=" + (rebuild != null) + " field=" + (instField != null));

                // The prefix returns bool, so returning false from Pre skips the original
                // ApplyLoadoutToMannequinInstance.
                new Harmony("eltalia.lobbyskinpreviewfix").Patch(meth,
                    prefix: new HarmonyMethod(typeof(LobbySkinPreviewFix).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic)));
                // Assigned only after the first patch is applied; until then PreApply returns at
                // once.
                slotType = slot;
                // The coroutine prefix goes into its own Harmony instance with a separate id.
                var hk = new Harmony("eltalia.lobbyskinpreviewfix.apply");
                // prefix jalan sebelum coroutine ApplySkinAsync dibuat
                hk.Patch(applyAsync, prefix: new HarmonyMethod(typeof(LobbySkinPreviewFix).GetMethod("PreApply", BindingFlags.Static | BindingFlags.NonPublic)));
                hooked = true;
                Logger.LogInfo("Hook preview skin lobby terpasang.");
            }
            catch (Exception e) { Logger.LogError("Gagal hook: " + e); hooked = true; }
        }

        // Lepas hook ApplyZeroFirst DynamicSkinsFix; tidak diperlukan lagi karena
        // mannequin dibuat ulang tiap ganti skin.
        private void TryRemoveDsf()
        {
            // When the option is off, the work counts as done so Update stops polling.
            if (removedDsf || !RemoveZeroFirst.Value) { removedDsf = true; return; }
            try
            {
                Type dsf = FindType("DynamicSkinsFix.DynamicSkinsFix");
                // The generated hook type exposes a static event per method. If the other plugin's
                // type is absent there is nothing to remove; if only the hook assembly is missing,
                // the method returns without marking done, so Update tries again.
                Type ev = FindType("On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController");
                if (dsf == null) { removedDsf = true; return; }
                if (ev == null) return; // tunggu assembly hook termuat
                MethodInfo m = dsf.GetMethod("ApplyZeroFirst", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                EventInfo e = ev.GetEvent("ApplyLoadoutToMannequinInstance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (m == null || e == null) { Logger.LogWarning("ApplyZeroFirst tidak ditemukan; hanya pakai pemasangan ulang."); removedDsf = true; return; }
                // A delegate built from the same static method compares equal to the one the
                // plugin registered, so passing it to the event's remove accessor unregisters that
                // handler.
                Delegate del = Delegate.CreateDelegate(e.EventHandlerType, m);
                // Passing true also returns a non-public remove accessor.
                MethodInfo rm = e.GetRemoveMethod(true);
                rm.Invoke(null, new object[] { del });
                removedDsf = true;
                Logger.LogInfo("Hook ApplyZeroFirst DynamicSkinsFix dilepas (model dibuat ulang tiap ganti skin).");
            }
            catch (Exception e) { Logger.LogWarning("Gagal lepas ApplyZeroFirst: " + e.Message); removedDsf = true; }
        }

        /// <summary>
        /// Gives the Unity instance id of the slot's current mannequin transform, or 0 when the
        /// field is unknown or no instance exists; Pre treats 0 as "no mannequin".
        /// </summary>
        private static int MannequinId(object slot)
        {
            if (instField == null) return 0;
            UnityEngine.Object inst = instField.GetValue(slot) as UnityEngine.Object;
            return inst != null ? inst.GetInstanceID() : 0;
        }

        // Dipanggil di AWAL ApplyLoadoutToMannequinInstance. Kalau instance mannequin
        // yang sama dipakai dengan skin berbeda, mannequin dibuat ulang
        // (RebuildMannequinInstance) lalu loadout di-apply lagi.
        private static bool Pre(object __instance)
        {
            try
            {
                // The slot component's own instance id keys `last`, so every slot is tracked
                // separately.
                int slot = ((UnityEngine.Object)(UnityEngine.Component)__instance).GetInstanceID();
                int inst = MannequinId(__instance);
                // A result of -1 (lookup failed) disables the rebuild branch below.
                int skin = LoadoutSkin(__instance);
                // Nested entry from the rebuild: the new instance and skin are recorded so the
                // next outer call compares against the rebuilt mannequin, and the original runs
                // normally.
                if (rebuilding)
                {
                    enteredDuringRebuild = true;
                    last[slot] = new[] { inst, skin };
                    return true; // masuk lagi dari Rebuild -> lanjut
                }
                // Rebuild only when the same mannequin object gets a new skin. Example: last[slot]
                // = [1234, 0], and now inst 1234 with skin 2 leads to a rebuild. A new instance
                // id, or the same skin index, falls through instead.
                if (rebuild != null && inst != 0 && skin >= 0 && last.TryGetValue(slot, out var prev) && prev[0] == inst && prev[1] != skin)
                {
                    rebuilding = true; enteredDuringRebuild = false;
                    try
                    {
                        rebuild.Invoke(__instance, null);
                        // If the rebuild did not apply the loadout itself, it is applied once
                        // here; that call re-enters Pre with rebuilding set, so it only records
                        // state and proceeds.
                        if (!enteredDuringRebuild) // Rebuild belum panggil Apply lagi -> panggil sekarang
                            applyLoadout.Invoke(__instance, null);
                    }
                    finally { rebuilding = false; }
                    if (Inst != null) Inst.Logger.LogInfo("Skin lobby ganti " + prev[1] + " -> " + skin + ": mannequin dibuat ulang.");
                    // diag setelah rebuild
                    if (Diagnostics.Value) ((MonoBehaviour)__instance).StartCoroutine(Diag(__instance, skin));
                    // The original call is skipped because the loadout was already applied to the
                    // rebuilt mannequin.
                    return false; // skip Apply ini, sudah dipanggil setelah rebuild
                }
                // Diagnostics run only for a slot's first call or after its mannequin instance
                // changed, not on every apply.
                bool changed = !last.TryGetValue(slot, out prev) || prev[0] != inst;
                last[slot] = new[] { inst, skin };
                if (changed && inst != 0 && Diagnostics.Value)
                    ((MonoBehaviour)__instance).StartCoroutine(Diag(__instance, skin));
            }
            catch (Exception e) { rebuilding = false; if (Inst != null) Inst.Logger.LogWarning("Pre: " + e); }
            // Also reached after an exception, so the original method still runs.
            return true;
        }

        /// <summary>
        /// Returns the first non-null instance field, then the first non-null non-indexed property,
        /// whose type full name equals typeName. Exceptions thrown by getters are ignored, and null
        /// means nothing matched.
        /// </summary>
        private static object Member(object o, string typeName)
        {
            Type t = o.GetType();
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.FieldType.FullName == typeName) { var v = f.GetValue(o); if (v != null) return v; }
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (p.PropertyType.FullName == typeName && p.GetIndexParameters().Length == 0)
                { try { var v = p.GetValue(o, null); if (v != null) return v; } catch { } }
            return null;
        }

        /// <summary>
        /// Follows the slot's Loadout and SurvivorDef to bodyPrefab, then to its body index via
        /// BodyCatalog.FindBodyIndex, then to bodyLoadoutManager.GetSkinIndex for that body. Any
        /// missing link or exception gives -1.
        /// </summary>
        private static int LoadoutSkin(object slot)
        {
            try
            {
                object lo = Member(slot, "RoR2.Loadout"), sd = Member(slot, "RoR2.SurvivorDef");
                if (lo == null || sd == null) return -1;
                GameObject prefab = sd.GetType().GetField("bodyPrefab").GetValue(sd) as GameObject;
                if (prefab == null) return -1;
                Type bodyCat = FindType("RoR2.BodyCatalog");
                var findIdx = bodyCat.GetMethod("FindBodyIndex", new Type[] { typeof(GameObject) });
                object bodyIdx = findIdx.Invoke(null, new object[] { prefab });
                object blm = lo.GetType().GetField("bodyLoadoutManager").GetValue(lo);
                var getSkin = blm.GetType().GetMethod("GetSkinIndex");
                return Convert.ToInt32(getSkin.Invoke(blm, new[] { bodyIdx }));
            }
            catch { return -1; }
        }

        // kumpulkan renderer/GameObject target dari SkinDef (termasuk baseSkins)
        private static void Collect(object skinDef, List<UnityEngine.Object> outList, int depth)
        {
            // The depth limit of 4 bounds recursion through "param" objects and baseSkins chains.
            if (skinDef == null || depth > 4) return;
            foreach (var f in skinDef.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // ScriptableObject fields whose name contains "param" are treated as nested
                // parameter objects and searched recursively.
                if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType) && f.Name.ToLower().Contains("param"))
                { Collect(f.GetValue(skinDef), outList, depth + 1); continue; }
                if (!f.FieldType.IsArray) continue;
                var arr = f.GetValue(skinDef) as System.Array;
                if (arr == null) continue;
                Type et = f.FieldType.GetElementType();
                // Every base skin listed in baseSkins is searched as well, so inherited targets
                // are collected too.
                if (f.Name == "baseSkins") { foreach (var s in arr) Collect(s, outList, depth + 1); continue; }
                // Arrays of Unity objects are skipped; only arrays of plain entries are scanned
                // for target fields.
                if (typeof(UnityEngine.Object).IsAssignableFrom(et)) continue;
                // Each entry's public fields of type Renderer or GameObject are added. The list
                // can contain duplicates.
                var fs = et.GetFields(BindingFlags.Public | BindingFlags.Instance);
                foreach (var item in arr)
                {
                    if (item == null) continue;
                    foreach (var sf in fs)
                        if (typeof(Renderer).IsAssignableFrom(sf.FieldType) || sf.FieldType == typeof(GameObject))
                        { var o = sf.GetValue(item) as UnityEngine.Object; if (o != null) outList.Add(o); }
                }
            }
        }

        /// <summary>
        /// Builds the slash path from t up to, but not including, root; for example root/Body/Arm
        /// with t = Arm gives "Body/Arm". Returns null when root is not an ancestor, and also when
        /// t is root itself.
        /// </summary>
        private static string RelPath(Transform t, Transform root)
        {
            string p = null;
            while (t != null && t != root) { p = p == null ? t.name : t.name + "/" + p; t = t.parent; }
            return t == root ? p : null;
        }

        /// <summary>
        /// Replaces SkinDefs named "...(Clone)" in a mannequin's skin controller with the matching
        /// originals from the body prefab's model, writes the result back into the controller, and
        /// returns it. In every other case the input array comes back unchanged.
        /// </summary>
        private static System.Array FixClones(UnityEngine.Component ctrl, System.Array skins)
        {
            // cek cepat ada SkinDef salinan "(Clone)" supaya skin normal tidak kena overhead
            bool hasClone = false;
            foreach (var x in skins) { var o = x as UnityEngine.Object; if (o != null && o.name.EndsWith("(Clone)")) { hasClone = true; break; } }
            if (!hasClone) return skins;

            // The controller's ancestor slot gives the SurvivorDef, and from it the body prefab.
            UnityEngine.Component slotcc = ctrl.GetComponentInParent(slotType);
            if (slotcc == null) return skins;
            object sd = Member(slotcc, "RoR2.SurvivorDef");
            if (sd == null) return skins;
            GameObject prefab = sd.GetType().GetField("bodyPrefab").GetValue(sd) as GameObject;
            if (prefab == null) return skins;
            if (locatorType == null) locatorType = FindType("RoR2.ModelLocator");
            UnityEngine.Component locator = prefab.GetComponent(locatorType);
            if (locator == null) return skins;
            Transform tr = null;
            // modelTransform is tried first as a property, then as a field under either name.
            PropertyInfo pi = locatorType.GetProperty("modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pi != null) tr = pi.GetValue(locator, null) as Transform;
            if (tr == null)
            {
                FieldInfo fi = locatorType.GetField("modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            ?? locatorType.GetField("_modelTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) tr = fi.GetValue(locator) as Transform;
            }
            if (tr == null) return skins;
            UnityEngine.Component origCC = tr.GetComponent(mscType);
            if (origCC == null) return skins;
            System.Array origSkins = mscType.GetField("skins").GetValue(origCC) as System.Array;
            if (origSkins == null) return skins;

            // map nama -> SkinDef asli dari prefab
            var byName = new Dictionary<string, object>();
            // The first SkinDef with a given name wins if the prefab has duplicate names.
            foreach (var s in origSkins) { var o = s as UnityEngine.Object; if (o != null && !byName.ContainsKey(o.name)) byName[o.name] = s; }

            // The controller's array stays unchanged until the field is assigned at the end.
            System.Array fixedSkins = (System.Array)skins.Clone();
            int n = 0;
            for (int i = 0; i < fixedSkins.Length; i++)
            {
                var o = fixedSkins.GetValue(i) as UnityEngine.Object;
                if (o == null || !o.name.EndsWith("(Clone)")) continue;
                string baseName = o.name.Substring(0, o.name.Length - "(Clone)".Length);
                // The same index is preferred when both arrays have equal length and the base
                // names match. Example: skins[2] "Alt(Clone)" with origSkins[2] "Alt" is replaced
                // by position; otherwise the lookup is by name.
                var asOrig = origSkins.Length == fixedSkins.Length ? origSkins.GetValue(i) as UnityEngine.Object : null;
                if (asOrig != null && asOrig.name == baseName)
                { fixedSkins.SetValue(asOrig, i); n++; continue; }
                object repl;
                if (byName.TryGetValue(baseName, out repl)) { fixedSkins.SetValue(repl, i); n++; }
            }
            // With nothing replaced, a warning is logged once per prefab name and the input array
            // is returned.
            if (n == 0)
            {
                if (Inst != null && warned.Add(((UnityEngine.Object)prefab).name))
                    Inst.Logger.LogWarning("Lobby: SkinDef asli untuk " + ((UnityEngine.Object)prefab).name + " tidak ketemu (skin tubuh: " + origSkins.Length + ").");
                return skins;
            }
            if (Inst != null && fixedLog.Add(((UnityEngine.Object)ctrl).GetInstanceID()))
                Inst.Logger.LogInfo("Lobby: " + n + " skin salinan di " + ((UnityEngine.Object)ctrl).name + " diganti ke SkinDef asli.");
            // Writing back means the coroutine and later calls see the original SkinDefs, not the
            // clones.
            mscType.GetField("skins").SetValue(ctrl, fixedSkins);
            return fixedSkins;
        }

        // SkinDef Ryoshu: target renderer yang bukan mesh (partikel) dipindah ke MercMesh.
        private static void FixRyoshu(object sd)
        {
            // A SkinDef whose nameToken matches is processed at most once, tracked through
            // ryoshuDone.
            UnityEngine.Object o = sd as UnityEngine.Object;
            if (o == null || ryoshuDone.Contains(o.GetInstanceID())) return;
            FieldInfo fname = sd.GetType().GetField("nameToken");
            if (fname == null || fname.GetValue(sd) as string != "XION_SKIN_SKINDEF_NAME") return;
            ryoshuDone.Add(o.GetInstanceID());
            GameObject root = sd.GetType().GetField("rootObject").GetValue(sd) as GameObject;
            if (root == null) return;
            // Transform.Find looks for a direct child named "MercMesh" under the skin's root
            // object.
            Transform mm = root.transform.Find("MercMesh");
            Renderer good = mm != null ? mm.GetComponent<Renderer>() : null;
            if (good == null) { Inst.Logger.LogWarning("Ryoshu: MercMesh tidak ketemu."); return; }
            // Retarget returns the number of array entries whose renderer was replaced.
            int n = Retarget(sd, good, 0);
            // reset cache runtime skin dan flag "bak" supaya skin dibangun ulang
            var BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Fields whose type name contains "RuntimeSkin" are reset to default and bool fields
            // with "bak" in their name are set to false, so the skin's cached runtime data is
            // rebuilt from the new targets.
            foreach (var cf in sd.GetType().GetFields(BF))
            {
                if (cf.FieldType.Name.Contains("RuntimeSkin"))
                { try { cf.SetValue(sd, cf.FieldType.IsValueType ? Activator.CreateInstance(cf.FieldType) : null); } catch { } continue; }
                if (cf.FieldType == typeof(bool) && cf.Name.ToLower().Contains("bak"))
                { try { cf.SetValue(sd, false); } catch { } }
            }
            Inst.Logger.LogInfo("Ryoshu: " + n + " target dipindah dari partikel ke MercMesh.");
        }

        /// <summary>
        /// Replaces every non-mesh renderer found in plain-entry arrays of obj with good. It
        /// recurses into "param" ScriptableObjects up to depth 2 and returns how many entries
        /// changed.
        /// </summary>
        private static int Retarget(object obj, Renderer good, int depth)
        {
            if (obj == null || depth > 2) return 0;
            int n = 0;
            var BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (var f in obj.GetType().GetFields(BF))
            {
                Type ft = f.FieldType;
                if (typeof(ScriptableObject).IsAssignableFrom(ft) && f.Name.ToLower().Contains("param"))
                { n += Retarget(f.GetValue(obj), good, depth + 1); continue; }
                if (!ft.IsArray) continue;
                Type et = ft.GetElementType();
                // Only arrays whose elements can hold renderer fields are scanned; Unity objects,
                // primitives and strings are skipped.
                if (typeof(UnityEngine.Object).IsAssignableFrom(et) || et.IsPrimitive || et == typeof(string)) continue;
                System.Array arr = f.GetValue(obj) as System.Array;
                if (arr == null) continue;
                FieldInfo[] fs = et.GetFields(BF);
                for (int i = 0; i < arr.Length; i++)
                {
                    object it = arr.GetValue(i);
                    if (it == null) continue;
                    bool changed = false;
                    foreach (var sf in fs)
                        if (typeof(Renderer).IsAssignableFrom(sf.FieldType))
                        {
                            Renderer r = sf.GetValue(it) as Renderer;
                            // SkinnedMeshRenderer and MeshRenderer targets are kept; any other
                            // renderer kind, such as a particle renderer, is redirected.
                            if (r != null && !(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) { sf.SetValue(it, good); changed = true; }
                        }
                    // For struct elements, `it` is a boxed copy, so writing it back into the array
                    // is what keeps the change.
                    if (changed) { arr.SetValue(it, i); n++; }
                }
            }
            return n;
        }

        // Prefix ApplySkinAsync: buat bagian model yang dituju SkinDef tapi tidak ada
        // di mannequin lobby, supaya apply skin tidak gagal.
        private static void PreApply(UnityEngine.Component __instance, int __0)
        {
            try
            {
                // __0 is Harmony's positional name for the coroutine's first argument, used here
                // as the index into the skins array.
                if (__instance == null) return;
                if (slotType == null) return;
                // perbaiki target SkinDef Ryoshu
                try
                {
                    // The token-based retarget runs for every skin controller, before the check
                    // that limits the rest to lobby mannequins.
                    System.Array rsk = mscType.GetField("skins").GetValue(__instance) as System.Array;
                    if (rsk != null && __0 >= 0 && __0 < rsk.Length) FixRyoshu(rsk.GetValue(__0));
                }
                catch (Exception e) { if (Inst != null && warned.Add("ry:" + e.Message)) Inst.Logger.LogWarning("FixRyoshu: " + e); }
                // Only controllers that sit under a mannequin slot are handled from here on.
                if (__instance.GetComponentInParent(slotType) == null) return;
                System.Array skins = mscType.GetField("skins").GetValue(__instance) as System.Array;
                if (skins == null || __0 < 0 || __0 >= skins.Length) return;
                // If FixClones throws, the unmodified array is used.
                try { skins = FixClones(__instance, skins); } catch (Exception e) { if (Inst != null && warned.Add("fc:" + e.Message)) Inst.Logger.LogWarning("FixClones: " + e); }
                var sd = skins.GetValue(__0);
                if (sd == null) return;
                GameObject root = sd.GetType().GetField("rootObject").GetValue(sd) as GameObject;
                if (root == null) return;

                var objs = new List<UnityEngine.Object>();
                Collect(sd, objs, 0);
                Transform ctrl = __instance.transform;
                int created = 0;
                foreach (var o in objs)
                {
                    Transform t = o is UnityEngine.Component comp ? comp.transform : ((GameObject)o).transform;
                    string p = RelPath(t, root.transform);
                    // Targets outside the SkinDef's root object have no relative path and are
                    // skipped.
                    if (string.IsNullOrEmpty(p)) continue;
                    // Targets that already exist under the controller need nothing.
                    if (ctrl.Find(p) != null) continue;
                    // cari bagian yang sudah ada langsung di bawah ctrl lalu pindahkan ke jalurnya
                    string[] segs = p.Split('/');
                    bool done = false;
                    for (int i = 1; i < segs.Length && !done; i++)
                    {
                        string ex = string.Join("/", segs, i, segs.Length - i);
                        if (ctrl.Find(ex) == null) continue;   // sisa jalur belum ada
                        Transform leaf = ctrl.Find(segs[i]);
                        if (leaf == null || leaf.parent != ctrl) continue; // bukan anak langsung ctrl
                        Transform up = ctrl;
                        for (int k = 0; k < i; k++)
                        {
                            Transform c = up.Find(segs[k]);
                            if (c == null) { var ng = new GameObject(segs[k]); ng.transform.SetParent(up, false); c = ng.transform; }
                            up = c;
                        }
                        // worldPositionStays = true keeps the moved part's world pose while it is
                        // reparented.
                        leaf.SetParent(up, true);
                        done = true;
                    }
                    if (done) created++;
                    else
                    {
                        // tidak ada sama sekali: buat jalur hierarkinya
                        Transform tn = ctrl;
                        // Every missing path segment is created as an empty GameObject, so the
                        // full target path exists.
                        for (int i = 0; i < segs.Length; i++)
                        {
                            Transform c = tn.Find(segs[i]);
                            if (c == null) { var ng = new GameObject(segs[i]); ng.transform.SetParent(tn, false); c = ng.transform; }
                            tn = c;
                        }
                        // kalau target aslinya renderer, tambahkan renderer nonaktif yang cocok
                        if (o is Renderer && tn.GetComponent<Renderer>() == null)
                        {
                            Renderer nr;
                            if (o is SkinnedMeshRenderer) nr = tn.gameObject.AddComponent<SkinnedMeshRenderer>();
                            else { tn.gameObject.AddComponent<MeshFilter>(); nr = tn.gameObject.AddComponent<MeshRenderer>(); }
                            nr.enabled = false;
                        }
                        created++;
                    }
                }
                // created counts both moved parts and newly built paths.
                if (created > 0 && Inst != null)
                    Inst.Logger.LogInfo("Lobby: " + created + " bagian model yang hilang dibuatkan pengganti untuk skin '" + ((UnityEngine.Object)sd).name + "'.");
            }
            catch (Exception e) { if (Inst != null) Inst.Logger.LogWarning("PreApply: " + e); }
        }

        /// <summary>
        /// Waits 1.5 seconds of real time, so it still runs when the time scale is zero, and then
        /// logs the mannequin's renderers, the current skin's targets and its skin list.
        /// </summary>
        private static IEnumerator Diag(object slot, int want)
        {
            yield return new WaitForSecondsRealtime(1.5f);
            // The cast uses Unity's overloaded null check, which also catches a slot destroyed
            // during the wait.
            if (slot == null || (UnityEngine.Object)slot == null) yield break;
            try
            {
                Component msc = ((Component)slot).GetComponentInChildren(mscType);
                if (msc == null) { Inst.Logger.LogInfo("[Diag] tidak ada ModelSkinController di mannequin"); yield break; }
                System.Array sk = mscType.GetField("skins").GetValue(msc) as System.Array;
                string names = "";
                if (sk != null) for (int i = 0; i < sk.Length; i++) { UnityEngine.Object o = sk.GetValue(i) as UnityEngine.Object; names += i + ":" + (o != null ? o.name : "null") + " "; }
                string comps = "";
                foreach (var c in msc.GetComponents<MonoBehaviour>()) if (c != null) comps += c.GetType().Name + " ";
                // Reports -1 when the currentSkinIndex property was not found.
                int cur = curIdx != null ? (int)curIdx.GetValue(msc, null) : -1;
                string renv = "";
                // Inactive renderers are included; their "on/off" state combines enabled with
                // activeInHierarchy.
                foreach (var r in msc.GetComponentsInChildren<Renderer>(true))
                {
                    string me = "-";
                    SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                    if (smr != null) me = smr.sharedMesh != null ? smr.sharedMesh.name : "null";
                    else { MeshFilter mf = r.GetComponent<MeshFilter>(); if (mf != null) me = mf.sharedMesh != null ? mf.sharedMesh.name : "null"; }
                    renv += RelPath(r.transform, msc.transform) + "{" + (r.enabled && r.gameObject.activeInHierarchy ? "on" : "off")
                        + ",mesh=" + me + ",mat=" + (r.sharedMaterial != null ? r.sharedMaterial.name : "null") + "} ";
                }
                string tg = "";
                // The current skin's targets are listed only when the index is within the skins
                // array.
                if (sk != null && cur >= 0 && cur < sk.Length)
                {
                    var objs = new List<UnityEngine.Object>();
                    var cursd = sk.GetValue(cur);
                    Collect(cursd, objs, 0);
                    GameObject root = cursd.GetType().GetField("rootObject").GetValue(cursd) as GameObject;
                    foreach (var o in objs)
                    {
                        Transform t = o is UnityEngine.Component c ? c.transform : ((GameObject)o).transform;
                        tg += (root != null ? RelPath(t, root.transform) : t.name) + " ";
                    }
                    tg = ((UnityEngine.Object)cursd).name + " root=" + (root != null ? root.name : "null") + " target=[" + tg + "]";
                }
                Inst.Logger.LogInfo("[Diag] renderer " + ((UnityEngine.Object)msc).name + ": " + renv);
                Inst.Logger.LogInfo("[Diag] skin aktif: " + tg);
                Inst.Logger.LogInfo("[Diag] model=" + ((UnityEngine.Object)msc).name + " mau=" + want + " current=" + cur + " skins(" + (sk != null ? sk.Length : 0) + ")=[" + names + "] komponen=[" + comps + "]");
            }
            catch (Exception e) { Inst.Logger.LogWarning("[Diag] " + e.Message); }
        }
    }
}
