/*
 * Waits until the game's content database and a companion port plugin are ready, then builds extra
 * clothing props and firearms from asset-bundle models and adds them to the database's private
 * lookup tables so they appear beside the stock items. Update polls once a second. When everything
 * is ready it runs RegisterHelmets and then RegisterGuns; each builds items from a static spec
 * table, takes ids from NewId and rolls back any item that fails. Each gun clones a stock weapon,
 * gets a freshly built projectile registered under 900000 plus its spec index, and gains helper
 * components for muzzle effects, flames and flashlights. Built templates survive scene loads and
 * are parked at HiddenOrigin; the helper components stay idle below a height of -1000, so only
 * spawned copies act. Harmony patches applied in Awake tag spawned projectiles and pass a flame's
 * team on to explosions it sets off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DM;
using ModernizationPort;
using ModernizationPort.Legacy;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelmetEditorPatch
{
    [BepInPlugin(Guid, "Helmet Editor Patch", Version)]
    [BepInDependency(PortGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class HelmetPatchPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so every patch applied in Awake is grouped under this
        /// string.
        /// </summary>
        public const string Guid = "modernization.helmet.patch";
        public const string Version = "0.2.0";
        /// <summary>
        /// Must equal the port plugin's own id; as a hard dependency, this plugin is not loaded
        /// when that plugin is absent.
        /// </summary>
        public const string PortGuid = "modernization.port.bepinex";

        /// <summary>
        /// Mod half of every DatabaseID this plugin creates, for clothes, guns and projectiles
        /// alike.
        /// </summary>
        private const int ModId = 1459449901;
        /// <summary>
        /// Lowest numeric id NewId hands out. Candidates run from IdBase to IdBase + 65535, which
        /// is 865535, so they stay below the 900000 + index ids used for gun projectiles.
        /// </summary>
        private const int IdBase = 800000;

        /// <summary>
        /// Assigned in Awake and used by every nested class and patch for logging, so it must be
        /// set before any of them runs.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// One-shot latch: once it is true, Update stops polling, whether registration succeeded or
        /// threw.
        /// </summary>
        internal static bool Done;
        /// <summary>
        /// Realtime deadline for the next readiness poll; it starts at 0, so the first Update
        /// checks at once.
        /// </summary>
        private float nextCheck;
        private static Harmony harmony;
        private static bool flameBuilt;
        /// <summary>
        /// Flame projectile template. TemplateGuard treats it like the entries in bulletTemplates,
        /// and the watchdog reports on it.
        /// </summary>
        private static GameObject cachedFlame;

        /// <summary>
        /// Applies every Harmony patch class in this assembly. A failure is only logged, so content
        /// registration in Update still goes ahead without the patches.
        /// </summary>
        private void Awake()
        {
            log = Logger;
            log.LogInfo("Helmet Editor Patch " + Version + " 已加载，等待内容库就绪。");

            try
            {
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(HelmetPatchPlugin).Assembly);
                // Counts the methods patched under this instance's id; patch classes whose Prepare
                // returned false because their target was missing add nothing.
                int patched = harmony.GetPatchedMethods().Count();
                log.LogInfo("已挂载 Harmony 补丁，命中方法数: " + patched);
            }
            catch (Exception ex)
            {
                log.LogError("挂载 Harmony 补丁失败: " + ex);
            }
        }

        /// <summary>
        /// Checks for readiness at most once per realtime second. It reads the content database
        /// singleton through its private static field, waits until stock unit blueprints exist and
        /// the port reports ready, then registers helmets before guns and starts the template
        /// watchdog.
        /// </summary>
        private void Update()
        {
            if (Done || Time.realtimeSinceStartup < nextCheck)
                return;

            nextCheck = Time.realtimeSinceStartup + 1f;

            try
            {
                var instanceField = AccessTools.Field(typeof(ContentDatabase), "m_instance");
                var content = (ContentDatabase)instanceField.GetValue(null);
                // A null singleton or a missing inner database means loading is still under way;
                // the check simply runs again a second later.
                if (content == null || content.LandfallContentDatabase == null)
                    return;

                // Registration waits until the stock database reports at least one unit blueprint.
                if (!content.LandfallContentDatabase.GetUnitBlueprints().Any())
                    return;

                if (!PortReady())
                    return;

                // Latched before registering, so a throw from either registration step cannot make
                // a later poll register everything a second time.
                Done = true;
                RegisterHelmets(content);
                // RegisterGuns catches its own errors, so a gun failure cannot skip adding the
                // watchdog below.
                RegisterGuns(content);
                gameObject.AddComponent<TemplateWatchdog>();
            }
            catch (Exception ex)
            {
                // Errors from the reflection lookups or from RegisterHelmets end polling for good;
                // nothing is retried.
                Done = true;
                log.LogError("注册头盔失败: " + ex);
            }
        }

        /// <summary>
        /// Reads the port plugin's static Ready flag through reflection, so no compile-time
        /// reference to that type is needed. A missing type or field, or a value that is not a
        /// bool, yields false, and Update keeps polling.
        /// </summary>
        private static bool PortReady()
        {
            try
            {
                var pluginType = AccessTools.TypeByName("ModernizationPort.PortPlugin");
                if (pluginType == null)
                {
                    return false;
                }
                var readyField = AccessTools.Field(pluginType, "Ready");
                if (readyField == null)
                {
                    return false;
                }
                return (bool)readyField.GetValue(null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds every entry of Specs to the database's clothing table and, when the loader exposes
        /// one, to the loader's non-streamable asset table. A stock helmet supplies the
        /// DatabaseEntity from which each new item's metadata is copied. Each spec is handled on
        /// its own: an item that fails is removed again from both tables and destroyed, and the
        /// loop moves on to the next spec.
        /// </summary>
        private void RegisterHelmets(ContentDatabase content)
        {
            var lcd = content.LandfallContentDatabase;
            var propsField = AccessTools.Field(typeof(LandfallContentDatabase), "m_characterProps");
            if (propsField == null)
            {
                log.LogError("找不到 m_characterProps。");
                return;
            }

            // A table of another type makes the as cast give null, so registration stops before
            // anything is touched.
            var props = propsField.GetValue(lcd) as IDictionary<DatabaseID, GameObject>;
            if (props == null)
            {
                log.LogError("m_characterProps 类型不符。");
                return;
            }

            var loader = content.AssetLoader;
            // The asset table is optional. When the field is missing or has another type, assets
            // stays null and only the clothing table is filled.
            var nonStreamField = AccessTools.Field(loader.GetType(), "m_nonStreamableAssets");
            var assets = nonStreamField?.GetValue(loader)
                as IDictionary<DatabaseID, UnityEngine.Object>;

            // Only the template's Entity is used; its model is never copied.
            var template = FindVanillaHelmetTemplate();
            if (template == null)
            {
                log.LogError("找不到原版头盔模板（仅用于取 Entity 元数据）。");
                return;
            }

            var ci = template.GetComponent<CharacterItem>();
            if (ci == null || ci.Entity == null)
            {
                log.LogError("模板缺少 CharacterItem/Entity。");
                return;
            }

            int added = 0;
            foreach (var spec in Specs)
            {
                // Ids this spec has put into props, so that the catch undoes exactly those.
                var added_this = new List<DatabaseID>();
                GameObject prop = null;
                try
                {
                    // Seeded by the prefixed display name, so a spec lands on the same id whenever
                    // the table holds the same entries. NewId checks only props, which is why the
                    // asset table gets its own check below.
                    DatabaseID id = NewId(props, ci.Entity.GUID, "helmet/" + spec.DisplayName);
                    prop = BuildHelmet(ci.Entity, spec, id);
                    // BuildHelmet logs and destroys its own object before returning null, so there
                    // is nothing to undo here.
                    if (prop == null)
                        continue;

                    props.Add(id, prop);
                    added_this.Add(id);
                    if (assets != null)
                    {
                        // Throwing here sends the helmet through the rollback below, which also
                        // takes it back out of props.
                        if (assets.ContainsKey(id))
                        {
                            throw new InvalidOperationException("资产 ID 已被占用: " + id);
                        }

                        assets.Add(id, prop);
                    }

                    added++;
                    log.LogInfo("已注册头盔: " + spec.DisplayName + "  ID=(" + id.m_modID + "," + id.m_ID + ")");
                }
                catch (Exception ex)
                {
                    // 部分失败不能留脏条目：逐个回滚
                    foreach (DatabaseID rid in added_this)
                    {
                        props.Remove(rid);
                        // Only this helmet's own asset entry goes; one that held the id first stays.
                        UnityEngine.Object own;
                        try { if (assets != null && assets.TryGetValue(rid, out own) && own == prop) assets.Remove(rid); } catch { }
                    }
                    // The helmet outlives scene loads, so one left out of the tables is destroyed.
                    if (prop != null)
                        UnityEngine.Object.DestroyImmediate(prop);
                    log.LogError("头盔 " + spec.DisplayName + " 失败（已回滚）: " + ex);
                }
            }

            log.LogInfo("完成，新增 " + added + " 顶；衣物总数 " + props.Count);
        }

        /// <summary>
        /// One entry per clothing item: display name, which also serves as the id seed and object
        /// name; bundle key; gear slot; then the scale, Euler rotation and translation passed to
        /// PinaCollada.SetBundleObject. Eleven entries use the Helmet slot and five the Chest slot.
        /// Renaming an entry changes its NewId seed and so usually its id.
        /// </summary>
        private static readonly HelmetSpec[] Specs = new[]
        {
            new HelmetSpec("现代军盔",       "Modernization/clothes/Militaryhelmet4", UnitRig.GearType.Helmet, 0.105f, new Vector3(0, 0, 0), new Vector3(0, -0.075f, 0.0525f)),
            new HelmetSpec("军盔 MK1",       "Modernization/clothes/Militaryhelmet1", UnitRig.GearType.Helmet, 0.215f, new Vector3(0, 0, 0), new Vector3(0, -0.1f, 0.045f)),
            new HelmetSpec("军盔 MK3",       "Modernization/clothes/militaryhelmet3", UnitRig.GearType.Helmet, 0.125f, new Vector3(0, 0, 0), new Vector3(0, -0.075f, 0.0125f)),
            new HelmetSpec("军盔 MK5",       "Modernization/clothes/Militaryhelmet5", UnitRig.GearType.Helmet, 0.105f, new Vector3(0, 0, 0), new Vector3(0, -0.095f, 0.0125f)),
            new HelmetSpec("军盔 MK6",       "Modernization/clothes/Militaryhelmet6", UnitRig.GearType.Helmet, 0.115f, new Vector3(0, 0, 0), new Vector3(0, -0.055f, 0.0415f)),
            new HelmetSpec("护目头盔",       "Modernization/clothes/gogglehelmet",    UnitRig.GearType.Helmet, 1.0f,   new Vector3(0, 0, 0), new Vector3(0, 0, 0)),
            new HelmetSpec("军医头盔",       "Modernization/clothes/googlehelmetmedic", UnitRig.GearType.Helmet, 1.24f, new Vector3(0, 0, 0), new Vector3(0.005f, 0, 0)),
            new HelmetSpec("防暴头盔",       "Modernization/clothes/Riothelmet2",     UnitRig.GearType.Helmet, 1.05f,  new Vector3(0, 0, 0), new Vector3(0.01f, 0, 0)),
            new HelmetSpec("特警头盔",       "Modernization/clothes/swathelm2",       UnitRig.GearType.Helmet, 1.05f,  new Vector3(0, 0, 0), new Vector3(0.005f, 0, 0.015f)),
            new HelmetSpec("特警头盔 变体",  "Modernization/clothes/Swathelm Variant", UnitRig.GearType.Helmet, 1.0f,  new Vector3(0, 0, 0), new Vector3(0, 0, 0)),
            new HelmetSpec("重装头盔",       "Modernization/clothes/Juggernauthelm",  UnitRig.GearType.Helmet, 0.0115f,new Vector3(-90, 0, 0), new Vector3(0, -0.05f, -0.05f)),
            new HelmetSpec("军用背心",       "Modernization/clothes/Militaryvest2",   UnitRig.GearType.Chest, 1.05f, new Vector3(0, 0, 0), new Vector3(0, -0.25f, -0.05f)),
            new HelmetSpec("伞兵背心",       "Modernization/clothes/paratroopervest", UnitRig.GearType.Chest, 1.055f, new Vector3(90, 0, 0), new Vector3(0, -0.17f, 0.05f)),
            new HelmetSpec("特警防弹衣",     "Modernization/clothes/swatbodyarmor",   UnitRig.GearType.Chest, 1.05f, new Vector3(0, 0, 0), new Vector3(0, -0.25f, -0.05f)),
            new HelmetSpec("重装甲",         "Modernization/clothes/Juggarmor",       UnitRig.GearType.Chest, 0.4f,  new Vector3(0, 100, 0), new Vector3(0, -0.9f, 0.1f)),
            new HelmetSpec("医疗包",         "Modernization/clothes/medicpack",       UnitRig.GearType.Chest, 1.025f,new Vector3(0, 0, 0), new Vector3(0, -0.25f, -0.05f)),
        };

        /// <summary>
        /// One entry per gun, in the positional order of GunSpec's constructor: name, stock weapon
        /// key in the loader's weapons dictionary, bundle key, scale, rotation, translation,
        /// flashlight, muzzle effects, capacity, shot interval, reload seconds, recoil and range,
        /// followed by named extras. The array index fixes each gun's projectile id at 900000 +
        /// index, so inserting or reordering entries moves those ids.
        /// </summary>
        private static readonly GunSpec[] GunSpecs = new[]
        {
            new GunSpec("现代手枪",  "Glock18",   "Modernization/guns/beretta",       1f,    new Vector3(0, 90, 0),   new Vector3(0, -0.05f, 0.1f),   false, true, 9,  1f,    3f,   5f,  85f, torsoRecoil: 0f, spread: 2.5f),
            new GunSpec("现代沙漠之鹰","Glock18", "Modernization/guns/Deagle",        1f,    new Vector3(0, -90, 0),  new Vector3(0, -0.085f, 0.28f), false, true, 6, 1f,    3f,   9.5f,100f, damage: 100f, hits: 2, torsoRecoil: 9.5f, spread: 1f),
            new GunSpec("现代P90",   "Musket",    "Modernization/guns/P90 (2)",       1f,    new Vector3(0, -90, 0),  new Vector3(0, 0, 0.2f),    true,  true, 50, 0.06f, 5f,   2.5f,145f, torsoRecoil: 1f, spread: 3.5f),
            new GunSpec("现代乌兹",  "Musket",    "Modernization/guns/Uzi",           1f,    new Vector3(0, 0, 0),    new Vector3(0, 0, 0.2f),    false, true, 30, 0.065f,3.5f,  2.5f, 95f, damage: 25f, torsoRecoil: 1f, spread: 3.5f),
            new GunSpec("现代AK-47", "Musket",    "Modernization/guns/Ak-47",         1f,    new Vector3(0, 180, 0),  new Vector3(0, 0, 0.175f),  false, true, 30, 0.1f,  3.5f, 10.5f,135f, damage: 50f, torsoRecoil: 0f, spread: 2.5f),
            new GunSpec("现代AR-15", "Musket",    "Modernization/guns/Ar15",          1f,    new Vector3(-90, 0, 180),new Vector3(0, -0.05f, 0.375f),true, true, 30, 0.08f, 5f,   2f,  150f, torsoRecoil: 2f, spread: 2.5f),
            new GunSpec("现代SCAR-L","Musket",    "Modernization/guns/Scar-L",        1f,    new Vector3(-90, 0, 90), new Vector3(0, 0, 0.4f),    false, true, 30, 0.075f,5f,   5.5f, 150f, damage: 50f, torsoRecoil: 2f, spread: 1.5f),
            new GunSpec("现代SCAR-2倍镜","Musket","Modernization/guns/Scarwith2xscope",1f,    new Vector3(-90, 0, 0),  new Vector3(0, 0.075f, 0.25f), false, true, 30, 0.075f,5f,   5.5f, 150f, damage: 50f, torsoRecoil: 2f, spread: 1.5f),
            new GunSpec("现代SS2突击步枪","Musket", "Modernization/guns/SS2_AssaultRifle",1f,new Vector3(-90, 0, 0),  new Vector3(0, 0.075f, 0.35f), true,  true, 30, 0.075f,5f,   8f,  150f, damage: 45f, torsoRecoil: 3f, spread: 2.5f),
            new GunSpec("现代VSS微声狙","Musket", "Modernization/guns/VSSMK1",        1f,    new Vector3(0, 180, 0),  new Vector3(0, -0.15f, 0.1f),  false, true, 12, 1.1f,  5f,   5.5f, 350f, damage: 100f, hits: 2, torsoRecoil: 3.5f, spread: 0.75f),
            new GunSpec("现代CheyTac狙击","Musket","Modernization/guns/Sniper1",       1f,    new Vector3(-90, 0, 0),  new Vector3(0, -0.05f, 0.38f), false, true, 5,  2.85f, 6f,   14.5f,650f, damage: 700f, hits: 5, torsoRecoil: 7.5f, spread: 0.05f),
            new GunSpec("现代AWP",   "Musket",    "Modernization/guns/Sniper2",       1f,    new Vector3(-90, 180, 0),new Vector3(0, 0, 0.425f),  false, true, 5,  1.65f, 5f,   14.5f,650f, damage: 200f, hits: 2, torsoRecoil: 7.5f, spread: 0.05f),
            new GunSpec("现代雷明顿霰弹","Musket","Modernization/guns/Shotgun1 (2)",   1f,    new Vector3(0, 90, 0),   new Vector3(0, -0.1f, 0.2f),   false, true, 7,  1.5f,  6f,   2.5f,  61f,  damage: 85f, hits: 2, bullets: 6, torsoRecoil: 2.5f, spread: 6.5f),
            new GunSpec("现代M249机枪","Musket",  "Modernization/guns/m249",          1f,    new Vector3(-90, 0, 0),  new Vector3(0, 0, -0.19f),  false, true, 150,0.085f,10f,  12.5f, 200f, damage: 75f, torsoRecoil: 0f, spread: 6.5f),
            new GunSpec("现代榴弹发射器","Chukonu","Modernization/guns/grenadelauncher",1.4f,  new Vector3(-90, 90, 0),  new Vector3(0, -0.3f, 0.335f), false, true, 6,  1f,    5f,   15.5f,  94f,  damage: 50f, torsoRecoil: 3.5f, spread: 3.5f, rocketBullet: true),
            new GunSpec("现代火焰喷射器","HarpoonGun","Modernization/guns/Flamethrower",1.25f, new Vector3(0, -200, 0), new Vector3(-0.1f, 0.25f, 1.05f), false, false, 100, 0.1f,6f,0f,40f, modernBullet: false, flameBullet: true, damage: 20),
            new GunSpec("现代警棍",  "BrawlerAxe","Modernization/guns/policebaton",      0.065f,new Vector3(90, -94, 0), new Vector3(0, 0.275f, 0.1f),false, false, 30, 0.075f,5f,   5.5f, 150f, modernBullet: false, damage: 20),
        };

        /// <summary>
        /// Immutable gun description read by BuildGun. Container picks the stock weapon to clone,
        /// BundleKey and the three transform fields place the model, and the remaining fields
        /// configure firing, the magazine and the projectile.
        /// </summary>
        internal struct GunSpec
        {
            public readonly string DisplayName;
            public readonly string Container;
            public readonly string BundleKey;
            public readonly float Scale;
            public readonly Vector3 Rotation;
            public readonly Vector3 Translation;
            public readonly bool Flashlight;
            public readonly bool MuzzleEffects;
            public readonly int Capacity;
            public readonly float ShotInterval;
            public readonly float ReloadSeconds;
            public readonly float Recoil;
            public readonly float TorsoRecoil;
            public readonly float Spread;
            public readonly float Range;
            /// <summary>
            /// Projectile choice in BuildGun: FlameBullet wins over RocketBullet, and ModernBullet
            /// applies only when MuzzleEffects is also set. When none of these is chosen, the
            /// cloned weapon keeps its own projectile.
            /// </summary>
            public readonly bool ModernBullet;
            public readonly bool FlameBullet;
            public readonly bool RocketBullet;
            public readonly float Damage;
            public readonly int Hits;
            /// <summary>
            /// Objects spawned per shot, copied into RangeWeapon.numberOfObjects; the shotgun entry
            /// uses 6.
            /// </summary>
            public readonly int Bullets;

            /// <summary>
            /// Left out, the optional arguments give one modern bullet of 20 damage that hits once
            /// and has no spread.
            /// </summary>
            public GunSpec(string displayName, string container, string bundleKey,
                           float scale, Vector3 rotation, Vector3 translation,
                           bool flashlight, bool muzzleEffects,
                           int capacity, float shotInterval, float reloadSeconds,
                           float recoil, float range,
                           bool modernBullet = true, bool flameBullet = false,
                           float damage = 20f, int hits = 1, int bullets = 1,
                           float torsoRecoil = float.NaN, float spread = 0f,
                           bool rocketBullet = false)
            {
                DisplayName = displayName;
                Container = container;
                BundleKey = bundleKey;
                Scale = scale;
                Rotation = rotation;
                Translation = translation;
                Flashlight = flashlight;
                MuzzleEffects = muzzleEffects;
                Capacity = capacity;
                ShotInterval = shotInterval;
                ReloadSeconds = reloadSeconds;
                Recoil = recoil;
                // NaN marks torso recoil as not given, so it follows Recoil. The baton entry
                // passes recoil 5.5 and no torsoRecoil, giving TorsoRecoil 5.5; the flamethrower's
                // recoil of 0 gives 0.
                TorsoRecoil = float.IsNaN(torsoRecoil) ? recoil : torsoRecoil;
                Spread = spread;
                Range = range;
                ModernBullet = modernBullet;
                FlameBullet = flameBullet;
                RocketBullet = rocketBullet;
                Damage = damage;
                Hits = hits;
                Bullets = bullets;
            }
        }

        /// <summary>
        /// Counterpart of RegisterHelmets for GunSpecs, writing to the database's weapons table.
        /// Each gun clones the stock weapon named by its Container key, so a missing key only skips
        /// that gun. The outer try keeps any unexpected error from reaching Update, so the watchdog
        /// is still added.
        /// </summary>
        private void RegisterGuns(ContentDatabase content)
        {
            try
            {
                var lcd = content.LandfallContentDatabase;
                var weaponsField = AccessTools.Field(typeof(LandfallContentDatabase), "m_weapons");
                if (weaponsField == null)
                {
                    log.LogError("找不到 m_weapons。");
                    return;
                }

                var weapons = weaponsField.GetValue(lcd) as IDictionary<DatabaseID, GameObject>;
                if (weapons == null) { log.LogError("m_weapons 类型不符。"); return; }

                var loader = content.AssetLoader;
                var nonStreamField = AccessTools.Field(loader.GetType(), "m_nonStreamableAssets");
                var assets = nonStreamField?.GetValue(loader) as IDictionary<DatabaseID, UnityEngine.Object>;

                int added = 0;
                // An index loop, because i feeds BuildGun's projectile id and the rollback below
                // has to rebuild that same id.
                for (int i = 0; i < GunSpecs.Length; i++)
                {
                    var spec = GunSpecs[i];
                    DatabaseID id = default(DatabaseID);
                    bool added_this = false;
                    GameObject gun = null;
                    try
                    {
                        object raw;
                        GameObject container = null;
                        // The final !container uses Unity's overloaded bool, which also rejects a
                        // destroyed object whose reference is not null.
                        if (!UModLoader.ULoader.VDic.ContainsKey("weapons") ||
                            !UModLoader.ULoader.VDic["weapons"].TryGetValue(spec.Container, out raw) ||
                            (container = raw as GameObject) == null || !container)
                        {
                            log.LogError("找不到原版武器容器: " + spec.Container);
                            continue;
                        }

                        var ci = container.GetComponent<CharacterItem>();
                        if (ci == null || ci.Entity == null)
                        {
                            log.LogError("容器缺少 CharacterItem/Entity: " + spec.Container);
                            continue;
                        }

                        id = NewId(weapons, ci.Entity.GUID, "gun/" + spec.DisplayName);
                        gun = BuildGun(container, ci.Entity, spec, id, lcd, assets, i);
                        // BuildGun returns null only from its early exits, which destroy the clone
                        // before any projectile is built, so skipping the spec is enough.
                        if (gun == null) continue;

                        weapons.Add(id, gun);
                        added_this = true;
                        if (assets != null)
                        {
                            if (assets.ContainsKey(id))
                            {
                                throw new InvalidOperationException("资产 ID 已被占用: " + id);
                            }
                            assets.Add(id, gun);
                        }
                        added++;
                        log.LogInfo("已注册枪械: " + spec.DisplayName + "  ID=(" + id.m_modID + "," + id.m_ID + ")");
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Object own;
                        // Table entries are undone only when this gun got that far. The asset
                        // entry is removed only while it still points at this gun, never an entry
                        // that held the id first.
                        if (added_this)
                        {
                            try { weapons.Remove(id); } catch { }
                            try { if (assets != null && assets.TryGetValue(id, out own) && own == gun) assets.Remove(id); } catch { }
                        }
                        if (gun != null)
                        {
                            // The gun outlives scene loads, and BuildGun registered its projectile
                            // under 900000 + i, so both go.
                            var projectiles = AccessTools.Field(typeof(LandfallContentDatabase), "m_projectiles")
                                ?.GetValue(lcd) as IDictionary<DatabaseID, GameObject>;
                            // The same id BuildGun used for the modern or grenade projectile;
                            // RegisterBullet stored it in m_projectiles and, when the id was free
                            // there, in the asset table.
                            DatabaseID pid = new DatabaseID(ModId, 900000 + i);
                            GameObject proj;
                            if (projectiles != null && projectiles.TryGetValue(pid, out proj))
                            {
                                projectiles.Remove(pid);
                                try { if (assets != null && assets.TryGetValue(pid, out own) && own == proj) assets.Remove(pid); } catch { }
                                UnityEngine.Object.DestroyImmediate(proj);
                            }
                            UnityEngine.Object.DestroyImmediate(gun);
                        }
                        log.LogError("枪械 " + spec.DisplayName + " 失败（已回滚）: " + ex);
                    }
                }

                log.LogInfo("完成，新增 " + added + " 把枪；武器总数 " + weapons.Count);
            }
            catch (Exception ex)
            {
                log.LogError("注册枪械时异常（不影响服装）: " + ex);
            }
        }

        /// <summary>
        /// Projectile templates built by BuildModernBullet, grenade rounds included. TemplateGuard
        /// checks membership here to keep its removal timer off the templates, and the watchdog
        /// reports how many are still alive. Destroyed entries stay in the list.
        /// </summary>
        private static readonly List<GameObject> bulletTemplates = new List<GameObject>();

        /// <summary>
        /// Diagnostic added once registration runs. Every 30 unscaled seconds it logs the surviving
        /// projectile templates and the flame template, and it removes itself after the twentieth
        /// report, about 570 seconds after the first. The first report comes on its first Update,
        /// because next starts at 0.
        /// </summary>
        internal sealed class TemplateWatchdog : MonoBehaviour
        {
            private float next;
            private int rounds;

            private void Update()
            {
                if (Time.unscaledTime < next)
                    return;

                next = Time.unscaledTime + 30f;
                rounds++;

                log.LogInfo("[模板自检] 弹丸模板=" + CountAlive(bulletTemplates) + " 个  " +
                            ListAlive(bulletTemplates) + "  现代火苗=" + Describe(cachedFlame));
                if (rounds >= 20)
                    Destroy(this);
            }

            /// <summary>
            /// Unity's null check treats destroyed GameObjects as null, so only live templates are
            /// counted.
            /// </summary>
            private static int CountAlive(List<GameObject> list)
            {
                if (list == null)
                    return 0;

                int n = 0;
                foreach (GameObject go in list)
                {
                    if (go != null)
                        n++;
                }
                return n;
            }

            /// <summary>
            /// Comma-joined names of the live templates; gives the placeholder text when the list
            /// is null or nothing survives.
            /// </summary>
            private static string ListAlive(List<GameObject> list)
            {
                if (list == null)
                    return "(无)";

                var sb = new System.Text.StringBuilder();
                foreach (GameObject go in list)
                {
                    if (go == null)
                        continue;

                    if (sb.Length > 0)
                        sb.Append(',');
                    sb.Append(go.name);
                }
                return sb.Length == 0 ? "(无)" : sb.ToString();
            }

            /// <summary>
            /// Reports null for a missing or destroyed object; otherwise gives its name and whether
            /// it is active in the hierarchy.
            /// </summary>
            private static string Describe(GameObject go)
            {
                if (go == null)
                    return "null";

                return "存活(" + go.name + ", active=" + go.activeInHierarchy + ")";
            }
        }

        /// <summary>
        /// Builds one projectile template and registers it under (ModId, numericId). The bullet
        /// comes from the port's UManager.ModernBullet, called through reflection with a null unit.
        /// It is then kept across scenes, parked at HiddenOrigin, given its damage and hit count,
        /// an optional replacement mesh and a trail. Any failure is logged and gives null, and
        /// BuildGun then leaves the weapon's own projectile in place.
        /// </summary>
        private GameObject BuildModernBullet(LandfallContentDatabase db,
            IDictionary<DatabaseID, UnityEngine.Object> assets, float damage,
            int hits, string displayName, int numericId,
            Color? trailColor = null, string bulletModelKey = null)
        {
            try
            {
                var umType = AccessTools.TypeByName("ModernizationPort.Legacy.UManager");
                if (umType == null)
                {
                    log.LogError("找不到 UManager，无法生成现代弹丸。");
                    return null;
                }

                // ModernBullet is an instance method, so a throwaway UManager is created;
                // Activator needs a public parameterless constructor on that type.
                var um = Activator.CreateInstance(umType);
                var m = AccessTools.Method(umType, "ModernBullet", new Type[] { typeof(Unit) });
                if (m == null)
                {
                    log.LogError("找不到 UManager.ModernBullet。");
                    return null;
                }

                GameObject bullet = m.Invoke(um, new object[1] { null }) as GameObject;
                if (bullet == null)
                {
                    log.LogError("ModernBullet 返回 null（火枪弹丸模板缺失）。");
                    return null;
                }

                DontDestroyOnLoad(bullet);
                bullet.transform.position = HiddenOrigin;
                // The name is set before FixTrailMaterial, which chooses shotgun trail sizes by
                // name. It is also what the spawn patch later matches on the spawned copies.
                bullet.name = displayName;

                var hit = bullet.GetComponentInChildren<ProjectileHit>();
                if (hit != null)
                {
                    hit.damage = damage;
                    hit.allowedHits = hits;
                    hit.stopAditionalHitsOnArmor = false;
                    hit.destroyOnRefect = true;
                }
                else
                {
                    log.LogWarning(displayName + " 没有 ProjectileHit，伤害未设置。");
                }

                if (!string.IsNullOrEmpty(bulletModelKey))
                {
                    // The stock renderers are switched off and a bundle mesh is added in their
                    // place. The scale then doubles the bullet along its local z axis.
                    PinaCollada.SetMeshRenderers(bullet, false);
                    PinaCollada.SetStaticMesh(
                        bullet,
                        bulletModelKey,
                        0.25f,
                        null,
                        Vector3.zero,
                        "PinaCollada Mesh Object");
                    bullet.transform.localScale = new Vector3(1f, 1f, 2f);
                }

                // With a fallback of -1, a bullet that has no RemoveAfterSeconds gets no
                // TemplateGuard. Otherwise the template loses its timer, and copies get it back
                // through TemplateGuard.
                DisarmRemoveAfterSeconds(bullet, -1f, false);
                FixTrailMaterial(bullet, trailColor);
                RegisterBullet(db, assets, bullet, displayName, numericId);
                // Must be in the list before the template's first frame, when TemplateGuard.Start
                // looks it up; otherwise the template would re-arm its own timer and be removed.
                bulletTemplates.Add(bullet);

                return bullet;
            }
            catch (Exception ex)
            {
                log.LogError("生成现代弹丸失败: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a modern bullet with 50 damage and one hit, then turns it into a grenade round:
        /// launcher-ammo mesh, hit force, destroy on hit, a pooled Grenade object spawned on
        /// impact, and no trail. If the rework throws, the plain modern bullet, already registered,
        /// is returned unchanged.
        /// </summary>
        private GameObject BuildGrenadeBullet(LandfallContentDatabase db,
            IDictionary<DatabaseID, UnityEngine.Object> assets, string displayName, int numericId)
        {
            GameObject bullet = BuildModernBullet(db, assets, 50f, 1, displayName, numericId);
            if (bullet == null) return null;

            try
            {
                // 换成榴弹模型
                PinaCollada.SetMeshRenderers(bullet, false);
                PinaCollada.SetStaticMesh(
                    bullet,
                    "Modernization/grenadelauncherammo",
                    0.15f,
                    new Vector3(-90, 0, 0),
                    Vector3.zero,
                    "PinaCollada Mesh Object");
                bullet.transform.localScale = Vector3.one;

                var hit = bullet.GetComponentInChildren<ProjectileHit>();
                if (hit != null)
                {
                    hit.damage = 50f;
                    hit.force = 150f;
                    hit.destroyOnHit = true;

                    // 从原版池借 Grenade 给爆炸
                    try
                    {
                        var pool = UModLoader.UPool.MyPool;
                        // One pooled Grenade object is set as the object to spawn on hit. Without
                        // it the round still flies and hits, only without an explosion.
                        GameObject grenade = pool?.GetObject("Grenade");
                        if (grenade != null)
                        {
                            hit.objectsToSpawn = new ObjectToSpawn[1]
                            {
                                new ObjectToSpawn { objectToSpawn = grenade }
                            };
                        }
                        else
                        {
                            log.LogWarning("池里没有 Grenade，榴弹将没有爆炸。");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("取 Grenade 池对象失败（榴弹无爆炸）: " + ex.Message);
                    }
                }

                // Trails are removed outright here, after FixTrailMaterial has already set them
                // up, so the grenade round flies without one.
                foreach (TrailRenderer tr in bullet.GetComponentsInChildren<TrailRenderer>(true))
                {
                    if (tr)
                        UnityEngine.Object.DestroyImmediate(tr);
                }

                log.LogInfo(displayName + " 已改造为榴弹弹丸（榴弹模型 + Grenade 爆炸）");
            }
            catch (Exception ex)
            {
                log.LogWarning("改造榴弹弹丸失败（退回普通现代弹丸）: " + ex.Message);
            }

            return bullet;
        }

        /// <summary>
        /// Gives every trail on the bullet, inactive ones included, one look. Shotgun bullets,
        /// picked out by a substring of the name, get a longer trail time of 0.015 s instead of
        /// 0.01, and a width that grows from 0.045 to 0.05; all other bullets stay 0.04 wide.
        /// Reading tr.material gives that renderer its own material instance, so recolouring it
        /// leaves the shared material alone.
        /// </summary>
        private void FixTrailMaterial(GameObject bullet, Color? trailColor = null)
        {
            Color c = trailColor ?? new Color(0.99609375f, 0.88671875f, 0.1796875f);
            bool shotgun = bullet.name.Contains("霰弹");

            float trailTime = shotgun ? 0.015f : 0.01f;
            float startW = shotgun ? 0.045f : 0.04f;
            float endW = shotgun ? 0.05f : 0.04f;

            foreach (TrailRenderer tr in bullet.GetComponentsInChildren<TrailRenderer>(true))
            {
                if (tr == null) continue;

                // With autodestruct on, Unity destroys the GameObject once its trail has no
                // points. It is turned off so neither the template nor its copies are destroyed by
                // their trail.
                tr.autodestruct = false;
                tr.time = trailTime;
                tr.startWidth = startW;
                tr.endWidth = endW;
                tr.startColor = c;
                tr.endColor = c;
                if (tr.material)
                    tr.material.color = c;
                tr.emitting = true;
                tr.enabled = true;
                tr.receiveShadows = false;
                tr.shadowCastingMode = ShadowCastingMode.Off;
                tr.allowOcclusionWhenDynamic = true;
                tr.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                tr.rendererPriority = 0;
                tr.minVertexDistance = 0.1f;
                tr.alignment = LineAlignment.View;
                tr.shadowBias = 0.5f;
                tr.lightProbeUsage = LightProbeUsage.BlendProbes;
            }
        }

        /// <summary>
        /// Strips box colliders and particle systems from the cloned stock weapon before the new
        /// model is added. GetComponentsInChildren is called without includeInactive, so components
        /// on inactive children remain.
        /// </summary>
        private static void ClearWeaponArtefacts(GameObject weapon)
        {
            foreach (BoxCollider bc in weapon.GetComponentsInChildren<BoxCollider>())
                UnityEngine.Object.DestroyImmediate(bc);

            foreach (ParticleSystem ps in weapon.GetComponentsInChildren<ParticleSystem>())
                UnityEngine.Object.DestroyImmediate(ps);

            foreach (ParticleSystemRenderer psr in weapon.GetComponentsInChildren<ParticleSystemRenderer>())
                UnityEngine.Object.DestroyImmediate(psr);
        }

        /// <summary>
        /// Adds a port component found by name, or returns the one already on host, so repeated
        /// calls never stack copies. The component is switched on through its enabled property when
        /// that property is writable. A missing type or a throw is logged as a warning and gives
        /// null, which BuildGun ignores.
        /// </summary>
        private static Component AddPortComponent(GameObject host, string typeName)
        {
            try
            {
                Type type = PortType(typeName);
                if (type == null)
                {
                    log.LogWarning("未找到组件类型: " + typeName);
                    return null;
                }

                Component existing = host.GetComponent(type);
                if (existing != null)
                    return existing;

                Component comp = host.AddComponent(type);
                PropertyInfo enabledProp = type.GetProperty("enabled");
                if (enabledProp != null && enabledProp.CanWrite)
                    enabledProp.SetValue(comp, true, null);
                return comp;
            }
            catch (Exception ex)
            {
                log.LogWarning("挂载组件 " + typeName + " 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves a component type. It tries the name inside the ModernizationPort namespace
        /// first, then any Component subclass with that simple name in any loaded assembly, taking
        /// the first match in assembly order. Assemblies whose types cannot be listed are skipped.
        /// </summary>
        private static Type PortType(string shortName)
        {
            Type type = AccessTools.TypeByName("ModernizationPort." + shortName);
            if (type != null)
                return type;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    foreach (Type t in asm.GetTypes())
                    {
                        if (t.Name == shortName && typeof(Component).IsAssignableFrom(t))
                            return t;
                    }
                }
                catch { }
            }
            return null;
        }

        // 触发后延迟移除对象：真正的时长维护在 TemplateGuard.seconds。
        private void DisarmRemoveAfterSeconds(GameObject template, float fallbackSeconds = -1f, bool fallbackShrink = false)
        {
            // The first RemoveAfterSeconds found, inactive children included, supplies seconds and
            // shrink, and every one of them is destroyed so the template itself never expires.
            // Example: a bullet whose timer says 5 s keeps no timer at all, and each spawned copy
            // gets a 5 s timer back in TemplateGuard.Start.
            float seconds = fallbackSeconds;
            bool shrink = fallbackShrink;
            bool removed = false;
            foreach (RemoveAfterSeconds r in template.GetComponentsInChildren<RemoveAfterSeconds>(true))
            {
                if (r == null) continue;

                if (!removed)
                {
                    seconds = r.seconds;
                    shrink = r.shrink;
                    removed = true;
                }
                UnityEngine.Object.DestroyImmediate(r);
            }

            // Negative seconds means no timer was found and no fallback was given; the template
            // then gets no guard.
            if (seconds < 0f) return;

            var guard = template.GetComponent<TemplateGuard>();
            if (guard == null)
                guard = template.AddComponent<TemplateGuard>();
            guard.isTemplate = true;
            guard.restoreRemove = true;
            guard.seconds = seconds;
            guard.shrink = shrink;
        }

        /// <summary>
        /// Gives the bullet a ProjectileEntity whose DatabaseEntity carries the new id and name,
        /// then stores it in m_projectiles, replacing any entry with that id. The asset table gets
        /// the bullet only when the id is free there, so an older asset entry under the same id
        /// stays.
        /// </summary>
        private void RegisterBullet(LandfallContentDatabase db,
            IDictionary<DatabaseID, UnityEngine.Object> assets,
            GameObject bullet, string displayName, int numericId)
        {
            var projField = AccessTools.Field(typeof(LandfallContentDatabase), "m_projectiles");
            var projectiles = projField?.GetValue(db) as IDictionary<DatabaseID, GameObject>;
            if (projectiles == null)
            {
                log.LogError("找不到 m_projectiles，弹丸未注册。");
                return;
            }

            var pe = bullet.GetComponent<ProjectileEntity>();
            if (pe == null)
            {
                pe = bullet.AddComponent<ProjectileEntity>();
                log.LogWarning(displayName + " 原本没有 ProjectileEntity，已补挂。");
            }

            DatabaseID pid = new DatabaseID(ModId, numericId);
            DatabaseEntity existing = pe.Entity;
            // 弹丸的 Entity 可能为 null，此时不能 ShallowCopy，自建一个即可。
            DatabaseEntity entity = existing != null ? existing.ShallowCopy() : new DatabaseEntity(WorkshopContentType.Prop);
            entity.GUID = pid;
            entity.Name = displayName;
            pe.Entity = entity;

            if (projectiles.ContainsKey(pid))
            {
                projectiles.Remove(pid);
            }

            projectiles.Add(pid, bullet);
            if (assets != null && !assets.ContainsKey(pid))
            {
                assets.Add(pid, bullet);
            }

            log.LogInfo("已注册弹丸: " + displayName + "  ID=(" + pid.m_modID + "," + pid.m_ID + ")");
        }

        /// <summary>
        /// Parking spot for every template. Its height of -10000 is far below the -1000 cut-off the
        /// helper components check, so templates stay idle while spawned copies act.
        /// </summary>
        private static readonly Vector3 HiddenOrigin = new Vector3(0, -10000, 0);
        /// <summary>
        /// Postfix on the projectile spawner, applied only when a SpawnProjectile overload with ten
        /// or more parameters exists; when Prepare returns false, Harmony skips this patch instead
        /// of failing PatchAll. It acts only on projectiles whose names mark them as this plugin's.
        /// Their RaycastTrail gets three ignored frames, and flame projectiles also get the
        /// shooter's team and a FlameParticleEmitter.
        /// </summary>
        [HarmonyPatch]
        private static class SpawnIgnoredFrames
        {
            /// <summary>
            /// Scans RangeWeapon's assembly for the spawner type by simple name and returns the
            /// first SpawnProjectile found with at least ten parameters.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                foreach (Type t in typeof(RangeWeapon).Assembly.GetTypes())
                {
                    if (t.Name != "ProjectilesSpawnManager")
                        continue;

                    foreach (MethodInfo m in t.GetMethods(AccessTools.all))
                    {
                        if (m.Name != "SpawnProjectile")
                            continue;

                        if (m.GetParameters().Length >= 10)
                            return m;
                    }
                }
                return null;
            }

            private static bool Prepare()
            {
                return TargetMethod() != null;
            }

            [HarmonyPostfix]
            private static void Postfix(GameObject __result, Unit unit)
            {
                // Harmony fills __result with the spawned object and fills unit by matching the
                // target's parameter name, so the patch relies on the target having a parameter
                // called unit.
                try
                {
                    if (__result == null)
                        return;

                    string name = __result.name ?? "";
                    // Spawned copies keep the template's name plus Unity's clone suffix, so
                    // StartsWith and Contains still match them.
                    if (!name.StartsWith("现代弹丸") && !name.Contains("现代火苗") &&
                        !name.Contains("CP_现代火苗"))
                        return;

                    foreach (RaycastTrail rt in __result.GetComponentsInChildren<RaycastTrail>(true))
                    {
                        if (rt == null) continue;

                        rt.ignoredFrames = 3;
                    }

                    if (name.Contains("火苗"))
                    {
                        // Added only when a unit is known and the flame has no team yet, so an
                        // existing TeamHolder is never replaced.
                        if (unit != null && __result.GetComponent<TeamHolder>() == null)
                            TeamHolder.AddTeamHolder(__result, unit.gameObject);

                        if (__result.GetComponent<FlameParticleEmitter>() == null)
                            __result.AddComponent<FlameParticleEmitter>();
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning("[生成防护] 设置失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prefix on FlameMovement.OnTriggerEnter. It records the team, position and unscaled time
        /// of the last flame with a TeamHolder to touch anything. Only the latest contact is kept,
        /// so several flames in flight overwrite one another. ExplosionTeamFix reads these fields.
        /// </summary>
        [HarmonyPatch]
        internal static class FlameImpactTeamCapture
        {
            internal static TeamHolder lastTeam;
            internal static Vector3 lastPos;
            internal static float lastTime;

            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(FlameMovement), "OnTriggerEnter",
                    new Type[] { typeof(Collider) });
            }

            private static bool Prepare()
            {
                return TargetMethod() != null;
            }

            [HarmonyPrefix]
            private static void Prefix(FlameMovement __instance)
            {
                try
                {
                    if (__instance == null)
                        return;

                    TeamHolder th = __instance.GetComponent<TeamHolder>();
                    if (th == null)
                        return;

                    lastTeam = th;
                    lastPos = __instance.transform.position;
                    lastTime = Time.unscaledTime;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gives an explosion with no TeamHolder above it the team of the last flame contact, when
        /// that contact happened under 0.5 unscaled seconds ago and within 4 units. Example: a
        /// flame touches at t = 10.0 at the origin and an explosion starts at t = 10.3 three units
        /// away, so it takes that flame's team and spawner. At t = 10.6, or five units away, it
        /// stays without a team.
        /// </summary>
        [HarmonyPatch(typeof(Explosion), "Start", new Type[] { })]
        internal static class ExplosionTeamFix
        {
            [HarmonyPrefix]
            private static void Prefix(Explosion __instance)
            {
                try
                {
                    if (__instance == null)
                        return;

                    if (__instance.GetComponentInParent<TeamHolder>() != null)
                        return;

                    TeamHolder remote = null;
                    if (Time.unscaledTime - FlameImpactTeamCapture.lastTime < 0.5f &&
                        Vector3.Distance(FlameImpactTeamCapture.lastPos,
                            __instance.transform.position) < 4f)
                    {
                        remote = FlameImpactTeamCapture.lastTeam;
                    }

                    if (remote == null)
                        return;

                    TeamHolder th = __instance.GetComponent<TeamHolder>();
                    if (th == null)
                        th = __instance.gameObject.AddComponent<TeamHolder>();

                    th.team = remote.team;
                    th.spawner = remote.spawner;

                    // The rig passed to AddProtectedRig is found through the spawner's parent Unit
                    // and that unit's DataHandler. With no spawner, unit or rig, nothing is added.
                    if (remote.spawner != null)
                    {
                        Unit unit = remote.spawner.GetComponentInParent<Unit>();
                        DataHandler dh = unit != null
                            ? unit.GetComponentInChildren<DataHandler>()
                            : null;
                        if (dh != null && dh.mainRig != null)
                        {
                            __instance.AddProtectedRig(dh.mainRig);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning("爆炸补队伍失败（不影响其它功能）: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ProjectileHit), "Hit", new Type[] { typeof(RaycastHit), typeof(float) })]
        private static class HitDiag
        {
            [HarmonyPostfix]
            private static void Postfix(ProjectileHit __instance, RaycastHit sentHit)
            {
            }
        }

        /// <summary>
        /// Clones the stock weapon, swaps in the bundle model, and turns the copy into a new weapon
        /// item with its own DatabaseEntity. It then tunes the RangeWeapon and its magazine, picks
        /// or builds the projectile, and adds flashlight and muzzle helper components as the spec
        /// asks. When the model fails to load or there is no WeaponItem, it destroys the clone and
        /// returns null; both exits come before any projectile is built.
        /// </summary>
        private GameObject BuildGun(GameObject template, DatabaseEntity templateEntity,
            GunSpec spec, DatabaseID id, LandfallContentDatabase db, IDictionary<DatabaseID, UnityEngine.Object> assets, int specIndex)
        {
            GameObject gun = UnityEngine.Object.Instantiate(template);
            gun.name = "CP_" + spec.DisplayName;
            DontDestroyOnLoad(gun);
            // Cleared before SetBundleObject, so only the clone's stock parts are stripped and the
            // new model keeps its own.
            ClearWeaponArtefacts(gun);
            var baked = PinaCollada.SetBundleObject(gun, spec.BundleKey, spec.Scale,
                spec.Rotation, spec.Translation, "/guns/" + spec.DisplayName);
            if (baked == null)
            {
                log.LogError("枪械模型加载失败: " + spec.BundleKey);
                UnityEngine.Object.DestroyImmediate(gun);
                return null;
            }

            if (spec.Flashlight)
            {
                var weapon = gun.GetComponent<Weapon>();
                // With a flashlight, the gun uses the left-hand aiming mode.
                if (weapon != null)
                    weapon.possessionAimingMode = Weapon.PossessionAimingMode.leftHand;

                Transform lightHost = null;
                // The light goes on a child whose name contains the flashlight prefab name when
                // the model has one, otherwise on the gun root.
                foreach (Transform child in gun.GetComponentsInChildren<Transform>(true))
                {
                    if (child.gameObject.name.Contains("FlashLightprefab"))
                    {
                        lightHost = child;
                        break;
                    }
                }
                if (lightHost == null)
                    lightHost = gun.transform;

                Light l = lightHost.gameObject.AddComponent<Light>();
                l.type = LightType.Spot;
                l.color = new Color(1f, 1f, 1f);
                l.spotAngle = 20f;
                l.range = 20f;
                l.shadows = LightShadows.None;
                l.intensity = 3f;
                l.enabled = true;

                // 锥方向朝枪口
                var shootPosition = gun.GetComponentInChildren<ShootPosition>();
                if (shootPosition != null)
                {
                    Vector3 fwd = shootPosition.transform.forward;
                    // Guards LookRotation against a near-zero direction.
                    if (fwd.sqrMagnitude > 0.0001f)
                        l.transform.rotation = Quaternion.LookRotation(fwd);
                }

                // On spawned copies the keeper re-enables and re-aims the light every frame; the
                // aim set here applies only to the template.
                FlashlightKeeper keeper = gun.AddComponent<FlashlightKeeper>();
                keeper.light = l;
                keeper.shoot = shootPosition;
            }

            WeaponItem wi = gun.GetComponent<WeaponItem>();
            if (wi == null)
            {
                log.LogError("容器缺少 WeaponItem: " + spec.Container);
                UnityEngine.Object.DestroyImmediate(gun);
                return null;
            }

            DatabaseEntity entity = templateEntity.ShallowCopy();
            entity.GUID = id;
            entity.Name = spec.DisplayName;
            // Id, name and unlock key are set on the copied entity, the key to an empty string,
            // and the copy is written into the item's private m_entity field.
            AccessTools.Field(typeof(DatabaseEntity), "m_unlockKey").SetValue(entity, "");
            AccessTools.Field(typeof(CharacterItem), "m_entity").SetValue(wi, entity);
            // SetPrivate throws when the field is missing; RegisterGuns catches that and rolls the
            // gun back.
            SetPrivate(wi, "m_showInEditor", true);

            RangeWeapon rw = gun.GetComponentInChildren<RangeWeapon>();
            if (rw != null)
            {
                rw.allowedToFire = true;
                rw.shootRecoil = spec.Recoil;
                rw.torsoRecoil = spec.TorsoRecoil;
                rw.maxRange = spec.Range;

                rw.spread = spec.Spread;

                // The muzzle point moves to 0.15 along local z after the flashlight has been
                // aimed. Only its position changes, so that aim still holds.
                var sp = gun.GetComponentInChildren<ShootPosition>();
                if (sp) sp.transform.localPosition = new Vector3(0, 0, 0.15f);

                // LegacyMagazine.For comes from the port; when it gives null, the clone keeps its
                // stock ammo behaviour.
                LegacyMagazine mag = LegacyMagazine.For(rw);
                if (mag != null)
                {
                    mag.InitialAmmo = spec.Capacity;
                    mag.Capacity = spec.Capacity;
                    mag.ShotInterval = spec.ShotInterval;
                    mag.ReloadSeconds = spec.ReloadSeconds;
                    mag.ReloadSound = "Modernization/reloadsound";
                }

                rw.numberOfObjects = spec.Bullets;

                // The first matching branch wins: flame, then grenade, then modern bullet. The
                // baton has ModernBullet false and no flame or rocket flag, so it keeps the stock
                // projectile.
                if (spec.FlameBullet)
                {
                    GameObject flameProj = BuildFlameBullet(db, assets, rw);
                    if (flameProj != null)
                        rw.ObjectToSpawn = flameProj;

                    // FlameJetFx is added even when the flame projectile could not be built.
                    gun.AddComponent<FlameJetFx>();
                }
                else if (spec.RocketBullet)
                {
                    GameObject grenadeBullet = BuildGrenadeBullet(db, assets, "现代弹丸·" + spec.DisplayName,
                                                        900000 + specIndex);
                    if (grenadeBullet != null)
                        rw.ObjectToSpawn = grenadeBullet;
                }
                else if (spec.MuzzleEffects && spec.ModernBullet)
                {
                    // A shotgun is recognised by a substring of the display name, and it then gets
                    // its own trail colour and bullet model key.
                    bool shotgun = spec.DisplayName.Contains("霰弹");
                    GameObject proj = BuildModernBullet(db, assets,
                        spec.Damage, spec.Hits,
                        "现代弹丸·" + spec.DisplayName, 900000 + specIndex,
                        shotgun ? new Color(0.9765625f, 0.3359375f, 0.17578125f) : (Color?)null,
                        shotgun ? "Modernization/Shotgunbullet" : null);
                    if (proj != null)
                        rw.ObjectToSpawn = proj;
                }

                // Only guns flagged for muzzle effects get these. ShootFxDiag then hooks the flash
                // and shell particle systems on spawned copies.
                if (spec.MuzzleEffects)
                {
                    AddPortComponent(gun, "MuzzleFlash");
                    AddPortComponent(gun, "BulletCase");
                    gun.AddComponent<ShootFxDiag>();
                }
            }

            // Parked at HiddenOrigin so the helper components stay idle on this template.
            gun.SetActive(true);
            gun.transform.position = HiddenOrigin;
            return gun;
        }

        /// <summary>
        /// Plays a spawned gun's flame-thrower particle effect on each shot. Setup waits until the
        /// gun is above the -1000 cut-off, so the hidden template never runs it, and it repeats
        /// every frame until a shoot action has been registered.
        /// </summary>
        internal sealed class FlameJetFx : MonoBehaviour
        {
            private ParticleSystem jet;
            private ParticleSystem[] jetSystems;
            private bool registered;

            private void Init()
            {
                // Searched by name through the whole hierarchy, since the effect can sit at any
                // depth in the model.
                Transform jetTransform = FindChildRecursive(transform, "exampleEffect_FlameThrower");
                if (jetTransform != null)
                    jet = jetTransform.GetComponent<ParticleSystem>();
                if (jet != null)
                    jetSystems = jet.GetComponentsInChildren<ParticleSystem>(true);

                // 模型枪口跟随
                var shootPosition = GetComponentInChildren<ShootPosition>();
                // Moving the effect under the muzzle's parent makes it follow the model's muzzle
                // as the gun moves.
                if (jetTransform && shootPosition && shootPosition.transform.parent)
                    jetTransform.SetParent(shootPosition.transform.parent);

                RangeWeapon rw = GetComponent<RangeWeapon>();
                // AddShootAction is reached through reflection. If the effect, the RangeWeapon on
                // this object or the method is missing, registered stays false and Init runs again
                // next frame.
                var addAction = AccessTools.Method(typeof(RangeWeapon), "AddShootAction");
                if (jet != null && rw != null && addAction != null)
                {
                    addAction.Invoke(rw, new object[] { new Action(EmitJet) });
                    registered = true;
                }
                log.LogWarning("[喷火修复] " + gameObject.name +
                    " 找到粒子=" + (jetTransform != null) +
                    " PS=" + (jet != null) +
                    " 注册回调=" + registered);
            }

            /// <summary>
            /// Restarts the effect, then emits a burst for each system sized from its constant
            /// emission rate: round(rate × 0.1) clamped to 2–40, or 6 when the rate is 0. Example:
            /// a rate of 50 gives 5, a rate of 10 gives 1 and is raised to 2, and a rate of 1000
            /// gives 100 and is cut to 40.
            /// </summary>
            private void EmitJet()
            {
                if (jet == null) return;
                try
                {
                    jet.Play(true);
                    if (jetSystems != null)
                    {
                        foreach (ParticleSystem ps in jetSystems)
                        {
                            if (ps == null) continue;
                            float rate = ps.emission.rateOverTime.constant;
                            int burst = rate > 0f
                                ? Mathf.Clamp(Mathf.RoundToInt(rate * 0.1f), 2, 40)
                                : 6;
                            ps.Emit(burst);
                        }
                    }
                    else jet.Emit(30);
                }
                catch { }
            }

            private void Update()
            {
                if (transform.position.y < -1000f)
                    return;

                if (!registered) Init();
            }

            /// <summary>
            /// Depth-first search that returns the first transform with exactly this name, the
            /// starting transform included.
            /// </summary>
            private static Transform FindChildRecursive(Transform parent, string name)
            {
                if (parent == null) return null;
                if (parent.name == name) return parent;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform found = FindChildRecursive(parent.GetChild(i), name);
                    if (found) return found;
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps the particle systems of a spawned flame projectile emitting by hand, each at its
        /// constant rate. The spawn patch adds it to copies, and Awake does nothing below a height
        /// of -1000, so a hidden template stays silent.
        /// </summary>
        internal sealed class FlameParticleEmitter : MonoBehaviour
        {
            private ParticleSystem[] systems;
            private float[] budgets;
            private float[] carry;

            private void Awake()
            {
                if (transform.position.y < -1000f)
                    return;

                systems = GetComponentsInChildren<ParticleSystem>(true);
                if (systems == null || systems.Length == 0)
                    return;

                budgets = new float[systems.Length];
                carry = new float[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    float r = systems[i] != null ? systems[i].emission.rateOverTime.constant : 0f;
                    // Systems without a positive rate still get 2 particles per second.
                    budgets[i] = r > 0f ? r : 2f;
                }

                // Emits a first 0.1 s worth at once, so a rate of 50 gives 5 particles on spawn.
                EmitAll(0.1f);
            }

            private void Update()
            {
                if (systems == null)
                    return;

                float dt = Time.deltaTime;
                // A paused game has a zero delta, so nothing is emitted.
                if (dt <= 0f)
                    return;

                EmitAll(dt);
            }

            /// <summary>
            /// Accumulates rate × dt for each system and emits only whole particles, carrying the
            /// fraction into later frames. Example: 25 per second at dt 0.016 adds 0.4 each frame,
            /// so the carry goes 0.4, 0.8, then 1.2, which emits 1 particle and keeps 0.2.
            /// </summary>
            private void EmitAll(float dt)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem ps = systems[i];
                    if (ps == null) continue;
                    carry[i] += budgets[i] * dt;
                    int n = (int)carry[i];
                    if (n <= 0) continue;
                    carry[i] -= n;
                    try { ps.Emit(n); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Fires muzzle flash and shell particles on each shot of a spawned gun. On the first
        /// Update above the -1000 cut-off, Init finds the particle systems by name and registers
        /// EmitFx through RangeWeapon.AddShootAction. It retries every frame until both the
        /// RangeWeapon on this object and the method are found.
        /// </summary>
        internal sealed class ShootFxDiag : MonoBehaviour
        {
            private ParticleSystem muzzleFlash;
            private ParticleSystem shell;
            private bool registered;
            private int printed;

            private void Init()
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null)
                        continue;

                    string n = ps.gameObject.name;
                    // When several systems match, the last one found is kept.
                    if (n.Contains("MuzzleFlash"))
                        muzzleFlash = ps;
                    else if (n.Contains("FX_Bullet_Shells_01"))
                        shell = ps;
                }

                RangeWeapon rw = GetComponent<RangeWeapon>();
                var add = AccessTools.Method(typeof(RangeWeapon), "AddShootAction");
                if (rw != null && add != null)
                {
                    add.Invoke(rw, new object[] { new Action(EmitFx) });
                    registered = true;
                }

                log.LogWarning("[开火特效修复] " + gameObject.name +
                    " 注册Emit回调=" + registered +
                    " flash=" + (muzzleFlash != null) +
                    " shell=" + (shell != null));
            }

            /// <summary>
            /// Emits 6 flash particles and 2 shells per shot. A system that was not found is
            /// skipped, and errors are swallowed so firing goes on.
            /// </summary>
            private void EmitFx()
            {
                if (muzzleFlash != null)
                {
                    try
                    {
                        muzzleFlash.Play();
                        muzzleFlash.Emit(6);
                    }
                    catch
                    {
                    }
                }

                if (shell != null)
                {
                    try
                    {
                        shell.Play();
                        shell.Emit(2);
                    }
                    catch
                    {
                    }
                }
            }

            private void Update()
            {
                if (transform.position.y < -1000f)
                    return;

                if (registered)
                    return;

                Init();
            }
        }

        /// <summary>
        /// Holds the removal timer that DisarmRemoveAfterSeconds took off a projectile template.
        /// Copies carry the guard too; in Start they turn their trails back on and regain a
        /// RemoveAfterSeconds with the saved seconds and shrink. The template itself is recognised
        /// and left alone.
        /// </summary>
        internal sealed class TemplateGuard : MonoBehaviour
        {
            /// <summary>
            /// Overwritten by DisarmRemoveAfterSeconds with the stock timer's value.
            /// </summary>
            public float seconds = 5f;
            public bool restoreRemove;
            public bool shrink;

            public bool isTemplate;

            private void Start()
            {
                // Templates must not get a timer, or the object that every copy is cloned from
                // would be removed.
                if (IsRegisteredTemplate(gameObject))
                    return;

                foreach (TrailRenderer tr in GetComponentsInChildren<TrailRenderer>(true))
                {
                    if (tr == null) continue;

                    tr.emitting = true;
                    tr.enabled = true;
                }

                // Set by DisarmRemoveAfterSeconds; without it, copies only get their trails back.
                if (!restoreRemove)
                    return;

                RemoveAfterSeconds r = gameObject.GetComponent<RemoveAfterSeconds>();
                if (r == null)
                    r = gameObject.AddComponent<RemoveAfterSeconds>();

                r.seconds = seconds;
                r.shrink = shrink;
            }

            private void DumpRuntimeProjectile()
            {
                try
                {
                    ProjectileHit hit = GetComponentInChildren<ProjectileHit>();
                    MoveTransform move = GetComponentInChildren<MoveTransform>();
                    TrailRenderer tr = GetComponentInChildren<TrailRenderer>();
                    RaycastTrail ray = GetComponentInChildren<RaycastTrail>();
                    TeamHolder team = GetComponent<TeamHolder>();

                    var sb = new System.Text.StringBuilder();

                    foreach (Component c in GetComponentsInChildren<Component>(true))
                    {
                        if (c == null) continue;
                        sb.Append(c.GetType().Name).Append(',');
                    }

                    string shader = "NULL";
                    if (tr != null && tr.sharedMaterial != null && tr.sharedMaterial.shader != null)
                        shader = tr.sharedMaterial.shader.name;

                    log.LogWarning("[弹丸诊断] name=" + gameObject.name +
                        " pos=" + transform.position.ToString("F1") +
                        " damage=" + (hit != null ? hit.damage.ToString("F1") : "null") +
                        " allowedHits=" + (hit != null ? hit.allowedHits.ToString() : "-") +
                        " ProjectileHit=" + (hit != null) +
                        " MoveTransform=" + (move != null) +
                        "(grav=" + (move != null ? move.gravity.ToString("F1") : "-") + ")" +
                        " TrailRenderer=" + (tr != null) +
                        "(mat=" + (tr != null ? (tr.sharedMaterial != null ? tr.sharedMaterial.name : "NULL") : "-") +
                        ",enabled=" + (tr != null && tr.enabled) + ")" +
                        " RaycastTrail=" + (ray != null) +
                        " TeamHolder=" + (team != null) +
                        "(team=" + (team != null ? team.team.ToString() : "-") +
                        ",spawner=" + (team != null && team.spawner != null) +
                        ")" +
                        " 组件=[" + sb +
                        "] TRAIL[shader=" + shader +
                        " emit=" + (tr != null && tr.emitting) +
                        " time=" + (tr != null ? tr.time.ToString("F3") : "-") +
                        " w=" + (tr != null ? tr.startWidth.ToString("F3") : "-") + "/" +
                        (tr != null ? tr.endWidth.ToString("F3") : "-") +
                        " pts=" + (tr != null ? tr.positionCount.ToString() : "-") +
                        " color=" + (tr != null ? tr.startColor.ToString() : "-") +
                        "]");
                }
                catch (Exception ex)
                {
                    log.LogWarning("[弹丸诊断] 打印失败: " + ex.Message);
                }
            }

            /// <summary>
            /// Compares against the flame template and each entry of bulletTemplates using Unity
            /// equality.
            /// </summary>
            private static bool IsRegisteredTemplate(GameObject go)
            {
                if (cachedFlame == go)
                    return true;
                foreach (GameObject t in bulletTemplates)
                {
                    if (t == go)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps a spawned gun's spot light on at intensity 3 and aimed along the muzzle, every
        /// frame after movement. Instantiate remaps the light and shoot references to the copy's
        /// own objects; if either is lost, it is looked up again in the children.
        /// </summary>
        internal sealed class FlashlightKeeper : MonoBehaviour
        {
            public Light light;
            public ShootPosition shoot;

            private void LateUpdate()
            {
                if (transform.position.y < -1000f) return;
                if (light == null)
                {
                    foreach (Light l in GetComponentsInChildren<Light>(true))
                        if (l != null && l.type == LightType.Spot) { light = l; break; }
                }
                if (light == null) return;
                light.enabled = true;
                light.intensity = 3f;
                if (shoot == null) shoot = GetComponentInChildren<ShootPosition>();
                if (shoot != null)
                {
                    Vector3 fwd = shoot.transform.forward;
                    if (fwd.sqrMagnitude > 0.0001f)
                        light.transform.rotation = Quaternion.LookRotation(fwd);
                }
            }
        }

        /// <summary>
        /// Finds a stock helmet in the loader's clothes dictionary. It tries two preferred keys in
        /// order, then the first entry in dictionary order whose object name contains Helmet in any
        /// case. Destroyed or non-GameObject entries are passed over. Null means nothing was found
        /// or the lookup threw.
        /// </summary>
        private static GameObject FindVanillaHelmetTemplate()
        {
            try
            {
                if (UModLoader.ULoader.VDic == null || !UModLoader.ULoader.VDic.ContainsKey("clothes"))
                    return null;

                var clothes = UModLoader.ULoader.VDic["clothes"];
                foreach (string key in new[] { "Ancient_Helmet004", "Ancient_Helmet001" })
                {
                    if (clothes.TryGetValue(key, out object candidate) && candidate is GameObject go && go)
                    {
                        log.LogInfo("元数据模板: " + key);
                        return go;
                    }
                }

                foreach (KeyValuePair<string, object> kv in clothes)
                {
                    if (kv.Value is GameObject go && go)
                    {
                        if (go.name.IndexOf("Helmet", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        log.LogInfo("元数据模板(兜底): " + kv.Key);
                        return go;
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError("取模板异常: " + ex);
            }
            return null;
        }

        /// <summary>
        /// Builds a clothing prop: an empty root kept across scenes, a child holding the bundle
        /// model at identity, colliders and skinned renderers stripped, and a PropItem whose entity
        /// is a copy of the template's with the new id and name. Gear slot, editor visibility and
        /// forced bone attachment are set on private fields. If the model fails to load, the root
        /// is destroyed and null is returned.
        /// </summary>
        private GameObject BuildHelmet(DatabaseEntity templateEntity, HelmetSpec spec, DatabaseID id)
        {
            var clothes = new GameObject("CP_" + spec.DisplayName);
            DontDestroyOnLoad(clothes); // 容器不属于任何场景，否则切场景被销毁

            var model = new GameObject(spec.DisplayName + "_model");
            model.transform.SetParent(clothes.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;

            GameObject obj = PinaCollada.SetBundleObject(model, spec.BundleKey, spec.Scale,
                spec.Rotation, spec.Translation, spec.DisplayName);

            if (obj == null)
            {
                log.LogError("模型加载失败: " + spec.BundleKey);
                UnityEngine.Object.DestroyImmediate(clothes);
                return null;
            }

            int colliders = 0;
            // Colliders are taken only from the loaded model's hierarchy, inactive parts included.
            foreach (Collider col in obj.GetComponentsInChildren<Collider>(true))
            {
                if (col == null) continue;
                UnityEngine.Object.DestroyImmediate(col);
                colliders++;
            }
            if (colliders > 0)
                log.LogInfo("护甲 " + spec.DisplayName + " 剥离碰撞体 " + colliders + " 个");
            // Skinned renderers are removed from the whole hierarchy, not only the loaded model.
            foreach (SkinnedMeshRenderer smr in clothes.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr)
                    UnityEngine.Object.DestroyImmediate(smr);
            }

            PropItem comp = clothes.AddComponent<PropItem>();

            DatabaseEntity entity = templateEntity.ShallowCopy();
            entity.GUID = id;
            entity.Name = spec.DisplayName;
            AccessTools.Field(typeof(DatabaseEntity), "m_unlockKey").SetValue(entity, "");
            AccessTools.Field(typeof(CharacterItem), "m_entity").SetValue(comp, entity);

            // A missing private field throws MissingFieldException, which sends this helmet
            // through the rollback in RegisterHelmets.
            SetPrivate(comp, "m_gearType", spec.Gear);
            SetPrivate(comp, "m_showInEditor", true);
            SetPrivate(comp, "m_forceBoneAttach", true);

            clothes.SetActive(true);
            // Parked at HiddenOrigin with the other templates.
            clothes.transform.position = HiddenOrigin;
            return clothes;
        }

        /// <summary>
        /// Writes a private field found on the object's own type or, failing that, one declared on
        /// CharacterItem; if neither is found, it throws.
        /// </summary>
        private static void SetPrivate(object target, string field, object value)
        {
            FieldInfo fi = AccessTools.Field(target.GetType(), field)
                ?? AccessTools.Field(typeof(CharacterItem), field);
            if (fi == null)
                throw new MissingFieldException(target.GetType().Name, field);
            fi.SetValue(target, value);
        }

        /// <summary>
        /// Picks a free id for the given table. The seed is hashed by StableId, and candidates
        /// IdBase + ((salt + offset) &amp; 0xFFFF) are tried for offsets 0 to 4095, skipping the
        /// template's own GUID and ids already in the table. Only the low 16 bits count, so a salt
        /// whose low bits are 65535 first tries 865535 and then wraps to 800000. If all 4096 are
        /// taken it throws, and that item is rolled back.
        /// </summary>
        private static DatabaseID NewId(IDictionary<DatabaseID, GameObject> table, DatabaseID templateGuid, string seed)
        {
            int salt = StableId(seed);

            for (int offset = 0; offset < 4096; offset++)
            {
                DatabaseID candidate = new DatabaseID(ModId, IdBase + ((salt + offset) & 0xFFFF));
                if (candidate.Equals(templateGuid) || table.ContainsKey(candidate))
                    continue;

                return candidate;
            }

            throw new InvalidOperationException("找不到可用 ID。");
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 code units, unchecked so the multiply wraps, then
        /// masked to a non-negative int. The result depends only on the characters, so a seed
        /// always gives the same salt.
        /// </summary>
        private static int StableId(string text)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in text)
                {
                    h ^= c;
                    h *= 16777619u;
                }
                return (int)(h & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// Immutable description of one clothing item, read by BuildHelmet; Gear becomes the
        /// PropItem's private gear type.
        /// </summary>
        internal struct HelmetSpec
        {
            public readonly string DisplayName;
            public readonly string BundleKey;
            public readonly UnitRig.GearType Gear;
            public readonly float Scale;
            public readonly Vector3 Rotation;
            public readonly Vector3 Translation;

            public HelmetSpec(string displayName, string bundleKey, UnitRig.GearType gear, float scale, Vector3 rotation, Vector3 translation)
            {
                DisplayName = displayName;
                BundleKey = bundleKey;
                Gear = gear;
                Scale = scale;
                Rotation = rotation;
                Translation = translation;
            }
        }
    }
}
