/*
 * Integration tests that run against one shared GameFixture, which has already loaded the plugin.
 * They check that the plugin patches four game methods and registers its content only once the
 * content database, its Landfall database and the port plugin are all ready. They also check that
 * helmets, guns and projectiles end up under the fixture's mod ID with the stats from their specs.
 * Spec arrays and private plugin methods are reached through GameFixture.Static and game.Call, and
 * HostLoop.Step advances the simulated time that drives both the registration poll and the
 * watchdog. Tests that swap a spec or the database instance restore it in finally blocks, so later
 * tests still see the loaded state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using Landfall.TABS;
using ModernizationPort;
using ModernizationPort.Legacy;
using UnityEngine;
using Xunit;
using GunSpec = HelmetEditorPatch.HelmetPatchPlugin.GunSpec;
using HelmetSpec = HelmetEditorPatch.HelmetPatchPlugin.HelmetSpec;

namespace HelmetEditorPatch.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and run one at a time, so the static state
    /// these tests mutate is never touched by two tests at once.
    /// </summary>
    [Collection("Game")]
    public sealed class RegistrationTests
    {
        /// <summary>
        /// Holds the loaded plugin, its captured log, the Landfall database and lookups for guns
        /// and projectiles.
        /// </summary>
        private readonly GameFixture game;

        public RegistrationTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>
        /// The FailingSpecs test writes into this array and then expects registration to see the
        /// change, so it relies on the plugin reading this same array.
        /// </summary>
        private static GunSpec[] GunSpecs
        {
            get { return GameFixture.Static<GunSpec[]>("GunSpecs"); }
        }

        private static HelmetSpec[] Specs
        {
            get { return GameFixture.Static<HelmetSpec[]>("Specs"); }
        }

        /// <summary>
        /// Counts only keys carrying this mod's ID, so vanilla entries in the same table are
        /// ignored; a table holding vanilla props plus the 16 helmets yields 16.
        /// </summary>
        private static int Ours(IReadOnlyDictionary<DatabaseID, GameObject> table)
        {
            return table.Keys.Count(id => id.m_modID == GameFixture.ModId);
        }

        [Fact]
        public void Load_PatchesTheFourTargets()
        {
            Assert.NotNull(game.Plugin);
            Assert.Contains("命中方法数: 4", game.Log);
            // GetAllPatchedMethods covers every Harmony instance in the process, so this also
            // proves nothing else was patched; the ordinal sort fixes the order the expected array
            // is written in.
            Assert.Equal(
                new[] { "Explosion.Start", "FlameMovement.OnTriggerEnter", "ProjectileHit.Hit", "ProjectilesSpawnManager.SpawnProjectile" },
                Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Registration_WaitsForContentBlueprintsAndPort_ThenRunsOnce()
        {
            // The private static behind ContentDatabase.Instance; swapping it lets each not-ready
            // state be presented in turn.
            FieldInfo instance = AccessTools.Field(typeof(ContentDatabase), "m_instance");
            object loaded = instance.GetValue(null);
            PortPlugin port = Chainloader.ManagerObject.GetComponent<PortPlugin>();
            // Four states that must each block registration: no database, a database without a
            // Landfall database, one with an empty Landfall database, and the real loaded
            // database.
            var notReady = new[]
            {
                null,
                new ContentDatabase(),
                new ContentDatabase { LandfallContentDatabase = new LandfallContentDatabase() },
                loaded,
            };
            try
            {
                // A disabled MonoBehaviour gets no Update calls, so the port cannot run its own
                // update while Ready is forced below.
                port.enabled = false;
                foreach (object content in notReady)
                {
                    // Cleared before every step so that a registration during that step would show
                    // up as true.
                    HelmetPatchPlugin.Done = false;
                    instance.SetValue(null, content);
                    // Ready is true for the three incomplete databases and false only for the
                    // loaded one, so each case lacks exactly one precondition.
                    PortPlugin.Ready = content != loaded;
                    HostLoop.Step(1f);
                    Assert.False(HelmetPatchPlugin.Done);
                }
            }
            finally
            {
                instance.SetValue(null, loaded);
                port.enabled = true;
                PortPlugin.Ready = true;
                // Set back to true so the step after the try block must not register a second
                // time.
                HelmetPatchPlugin.Done = true;
            }

            // Registration already ran when the fixture loaded, so unchanged counts of 16, 17 and
            // 16 after this step show it did not run again.
            HostLoop.Step(1f);
            Assert.Equal(16, Ours(game.Db.CharacterProps));
            Assert.Equal(17, Ours(game.Db.Weapons));
            Assert.Equal(16, Ours(game.Db.Projectiles));
        }

        [Fact]
        public void Clothing_EverySpecIsAPropItemWithItsStrippedModel()
        {
            AssetLoader assets = ContentDatabase.Instance.AssetLoader;
            Assert.Equal(16, Ours(game.Db.CharacterProps));
            foreach (HelmetSpec spec in Specs)
            {
                // Single throws if no prop or two props carry the spec's display name, so names
                // must be unique across the whole prop table.
                KeyValuePair<DatabaseID, GameObject> pair = game.Db.CharacterProps
                    .Single(p => p.Value.GetComponent<PropItem>().Entity.Name == spec.DisplayName);
                PropItem item = pair.Value.GetComponent<PropItem>();
                Assert.Equal(GameFixture.ModId, pair.Key.m_modID);
                // The asset loader must hand back the very same prefab, so a lookup by ID reaches
                // the registered object.
                Assert.Same(pair.Value, assets.GetAsset(pair.Key));
                Assert.Equal(pair.Key, item.Entity.GUID);
                Assert.Equal(spec.Gear, item.GearType);
                Assert.True(item.ShowInEditor && item.ForceBoneAttach);
                Assert.Equal("", item.Entity.UnlockKey);
                Assert.Equal(-10000f, pair.Value.transform.position.y);
                // The model sits two levels down, as the first child of the first child.
                Transform model = pair.Value.transform.GetChild(0).GetChild(0);
                Assert.Equal(spec.DisplayName, model.name);
                Assert.Equal(spec.Scale, model.localScale.x);
                // Passing true also searches inactive children, so disabled colliders or skinned
                // renderers would fail the check too.
                Assert.Empty(pair.Value.GetComponentsInChildren<Collider>(true));
                Assert.Empty(pair.Value.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            }

            // The template only lends a copy of its entity, so its own unlock key stays.
            var template = (GameObject)UModLoader.ULoader.VDic["clothes"]["Ancient_Helmet001"];
            Assert.Equal("vanilla/Ancient_Helmet001", template.GetComponent<PropItem>().Entity.UnlockKey);
        }

        [Fact]
        public void Guns_EverySpecIsAClonedContainerWithItsStats()
        {
            AssetLoader assets = ContentDatabase.Instance.AssetLoader;
            Assert.Equal(17, Ours(game.Db.Weapons));
            foreach (GunSpec spec in GunSpecs)
            {
                // Looks the gun up by display name; the assertions below tie that object to its
                // GUID in both the weapon table and the asset loader.
                GameObject gun = game.Gun(spec.DisplayName);
                WeaponItem item = gun.GetComponent<WeaponItem>();
                Assert.Same(gun, game.Db.Weapons[item.Entity.GUID]);
                Assert.Same(gun, assets.GetAsset(item.Entity.GUID));
                Assert.Equal(spec.DisplayName, item.Entity.Name);
                Assert.True(item.ShowInEditor);
                Assert.Equal("", item.Entity.UnlockKey);
                // The last child is expected to carry the gun's bundle path.
                Assert.Equal("/guns/" + spec.DisplayName, gun.transform.GetChild(gun.transform.childCount - 1).name);
                Assert.Null(gun.GetComponent<BoxCollider>());
                Assert.Null(gun.GetComponent<ParticleSystem>());

                RangeWeapon rw = gun.GetComponent<RangeWeapon>();
                // A BrawlerAxe container yields no RangeWeapon, so the ranged, magazine and light
                // checks do not apply to it.
                if (spec.Container == "BrawlerAxe")
                {
                    Assert.Null(rw);
                    continue;
                }
                // Comparing tuples reports every mismatched stat in one failure message.
                Assert.Equal(
                    (spec.Recoil, spec.TorsoRecoil, spec.Range, spec.Spread, spec.Bullets),
                    (rw.shootRecoil, rw.torsoRecoil, rw.maxRange, rw.spread, rw.numberOfObjects));
                LegacyMagazine mag = gun.GetComponent<LegacyMagazine>();
                // Initial ammo is expected to equal capacity, so a magazine starts full.
                Assert.Equal(
                    (spec.Capacity, spec.Capacity, spec.ShotInterval, spec.ReloadSeconds, "Modernization/reloadsound"),
                    (mag.InitialAmmo, mag.Capacity, mag.ShotInterval, mag.ReloadSeconds, mag.ReloadSound));

                Light light = gun.GetComponentInChildren<Light>(true);
                Assert.Equal(spec.Flashlight, light != null);
                // Guns with a flashlight aim with the left hand and all others with the right.
                Assert.Equal(spec.Flashlight ? Weapon.PossessionAimingMode.leftHand : Weapon.PossessionAimingMode.rightHand,
                    rw.possessionAimingMode);
                if (spec.Flashlight)
                    Assert.Equal((LightType.Spot, 3f, "FlashLightprefab"), (light.type, light.intensity, light.name));
            }

            // A torso recoil of 0 that is given stays 0; only a missing one copies the recoil.
            Assert.Equal(0f, game.Gun("现代AK-47").GetComponent<RangeWeapon>().torsoRecoil);
            // The same gun still gets its own shoot recoil of 10.5, showing the two values are set
            // independently.
            Assert.Equal(10.5f, game.Gun("现代AK-47").GetComponent<RangeWeapon>().shootRecoil);
        }

        [Fact]
        public void ModernBullets_AreBuiltParkedAndRegisteredPerGun()
        {
            int built = 0;
            for (int i = 0; i < GunSpecs.Length; i++)
            {
                GunSpec spec = GunSpecs[i];
                // Only guns with muzzle effects and a modern bullet, and without a rocket bullet,
                // get a per-gun bullet; the count at the end expects 14 of them.
                if (!spec.MuzzleEffects || !spec.ModernBullet || spec.RocketBullet)
                    continue;

                built++;
                GameObject bullet = game.Projectile(i);
                Assert.Same(bullet, game.Gun(spec.DisplayName).GetComponent<RangeWeapon>().ObjectToSpawn);
                // The bullet's ID is 900000 plus the spec's index, not plus the count of bullets
                // built, so skipped specs leave gaps in the IDs.
                Assert.Same(bullet, ContentDatabase.Instance.AssetLoader.GetAsset(new DatabaseID(GameFixture.ModId, 900000 + i)));
                Assert.Equal("现代弹丸·" + spec.DisplayName, bullet.GetComponent<ProjectileEntity>().Entity.Name);
                ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
                Assert.Equal((spec.Damage, spec.Hits, false), (hit.damage, hit.allowedHits, hit.stopAditionalHitsOnArmor));
                Assert.Equal(-10000f, bullet.transform.position.y);
                // The bullet has no timed removal of its own and carries a TemplateGuard set to 5
                // seconds instead.
                Assert.Null(bullet.GetComponent<RemoveAfterSeconds>());
                Assert.Equal(5f, bullet.GetComponent<HelmetPatchPlugin.TemplateGuard>().seconds);

                // Shotgun bullets are picked out by a substring of the display name and get a
                // different colour, width, mesh and length.
                bool shotgun = spec.DisplayName.Contains("霰弹");
                TrailRenderer trail = bullet.GetComponent<TrailRenderer>();
                Assert.False(trail.autodestruct);
                Assert.Equal(shotgun ? 0.3359375f : 0.88671875f, trail.startColor.g);
                // The material colour must match the trail's start colour, so the material is
                // recoloured along with it.
                Assert.Equal(trail.startColor.g, trail.sharedMaterial.color.g);
                Assert.Equal(shotgun ? 0.045f : 0.04f, trail.startWidth);
                Assert.Equal(shotgun, bullet.GetComponentsInChildren<Transform>().Any(t => t.name == "PinaCollada Mesh Object"));
                Assert.Equal(shotgun ? 2f : 1f, bullet.transform.localScale.z);
            }
            Assert.Equal(14, built);

            // Each bullet recolours its own copy of the trail material, not the Musket's.
            var musket = (GameObject)UModLoader.ULoader.VDic["weapons"]["Musket"];
            // The Musket's trail material keeps a green of 1, which shows the recolouring happened
            // on copies.
            Assert.Equal(1f, musket.GetComponent<RangeWeapon>().ObjectToSpawn.GetComponent<TrailRenderer>().sharedMaterial.color.g);
        }

        [Fact]
        public void GrenadeAndFlame_ProjectilesAreBuiltOnce()
        {
            // Takes the first spec with RocketBullet set; the grenade launcher must share that one
            // projectile.
            GameObject grenade = game.Projectile(Array.FindIndex(GunSpecs, s => s.RocketBullet));
            Assert.Same(grenade, game.Gun("现代榴弹发射器").GetComponent<RangeWeapon>().ObjectToSpawn);
            ProjectileHit hit = grenade.GetComponent<ProjectileHit>();
            Assert.Equal((50f, 150f, true), (hit.damage, hit.force, hit.destroyOnHit));
            // Assert.Single returns the only spawn entry, whose object must be the pool's Grenade
            // object itself.
            Assert.Same(UModLoader.UPool.MyPool.GetObject("Grenade"), Assert.Single(hit.objectsToSpawn).objectToSpawn);
            Assert.Empty(grenade.GetComponentsInChildren<TrailRenderer>(true));
            Assert.Contains(grenade.GetComponentsInChildren<Transform>(), t => t.name == "PinaCollada Mesh Object");

            GameObject flame = game.Projectile(Array.FindIndex(GunSpecs, s => s.FlameBullet));
            Assert.Equal(("CP_现代火苗", "现代火苗"), (flame.name, flame.GetComponent<ProjectileEntity>().Entity.Name));
            Assert.Same(flame, game.Gun("现代火焰喷射器").GetComponent<RangeWeapon>().ObjectToSpawn);
            Assert.Equal(-10000f, flame.transform.position.y);
            Assert.Null(flame.GetComponent<RemoveAfterSeconds>());
            Assert.Equal(1.5f, flame.GetComponent<HelmetPatchPlugin.TemplateGuard>().seconds);
            // The pool's Flame still keeps its RemoveAfterSeconds; only the registered copy
            // replaces it with a 1.5-second guard.
            Assert.NotNull(UModLoader.UPool.MyPool.GetObject("Flame").GetComponent<RemoveAfterSeconds>());

            int projectiles = game.Db.Projectiles.Count;
            // A second call to BuildFlameBullet must return the existing flame and add no entry to
            // the projectile table.
            Assert.Same(flame, game.Call("BuildFlameBullet", game.Db, null, null));
            Assert.Equal(projectiles, game.Db.Projectiles.Count);
        }

        [Fact]
        public void Watchdog_ReportsEveryThirtySecondsThenRemovesItself()
        {
            // Counts the report markers in the log so far.
            Func<int> reports = () => Regex.Matches(game.Log, @"\[模板自检\]").Count;
            Assert.NotNull(game.Watchdog);
            HostLoop.Step(30f);
            Assert.Contains("现代火苗=存活(CP_现代火苗, active=True)", game.Log);
            int count = reports();
            // No report after 29 seconds, then one once the total reaches 31 seconds, so the
            // reports come between 29 and 31 seconds apart.
            HostLoop.Step(29f);
            Assert.Equal(count, reports());
            HostLoop.Step(2f);
            Assert.Equal(count + 1, reports());

            for (int i = 0; i < 25; i++)
                HostLoop.Step(30f);
            // The total stops at 20 even though 25 more periods pass, and the watchdog is gone
            // afterwards.
            Assert.Equal(20, reports());
            Assert.Null(game.Watchdog);
        }

        [Fact]
        public void FailingSpecs_AreSkippedAloneAndLeaveNothingBehind()
        {
            // A fresh vanilla database keeps this test's registrations out of the fixture's
            // database.
            ContentDatabase fresh = VanillaContent.Build();
            HelmetSpec keptHelmet = Specs[0];
            GunSpec keptGun = GunSpecs[0];
            Specs[0] = new HelmetSpec("无模型头盔", "Modernization/clothes/missing", UnitRig.GearType.Helmet, 1f, Vector3.zero, Vector3.zero);
            // The gun keeps a real bundle key, so only the missing container can make it fail.
            GunSpecs[0] = new GunSpec("无容器手枪", "NoSuchGun", keptGun.BundleKey, 1f, Vector3.zero, Vector3.zero,
                false, true, 9, 1f, 3f, 5f, 85f);
            try
            {
                // Called directly, so the Done flag does not stop registration from running.
                game.Call("RegisterHelmets", fresh);
                game.Call("RegisterGuns", fresh);
            }
            finally
            {
                Specs[0] = keptHelmet;
                GunSpecs[0] = keptGun;
            }

            // One fewer helmet and one fewer gun than usual, so each failing spec was skipped on
            // its own and the rest still registered.
            Assert.Equal(15, Ours(fresh.LandfallContentDatabase.CharacterProps));
            Assert.Equal(16, Ours(fresh.LandfallContentDatabase.Weapons));
            Assert.Contains("模型加载失败: Modernization/clothes/missing", game.Log);
            // No half-built object named after the failed helmet may be left in the scene.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "CP_无模型头盔");
            Assert.Contains("找不到原版武器容器: NoSuchGun", game.Log);
        }

        [Fact]
        public void NewId_SkipsTakenIdsAndTheTemplate_WrapsWithin16Bits_AndGivesUpAfter4096()
        {
            // A seed that starts near the top of the range, so the wrap comes within 4096 tries.
            string seed = Enumerable.Range(0, 1000).Select(i => "seed" + i)
                .First(s => ((int)game.Call("StableId", s) & 0xFFFF) >= 0xF000);
            var table = new Dictionary<DatabaseID, GameObject>();
            // A call made through reflection wraps the method's exceptions in
            // TargetInvocationException, which the final assertion unwraps.
            Func<DatabaseID, DatabaseID> newId = template => (DatabaseID)game.Call("NewId", table, template, seed);
            // With an empty table the first ID found is 800000 plus the seed's starting offset.
            int start = newId(default(DatabaseID)).m_ID - 800000;

            // Takes every ID from the start up to 0xFFFF, so the search must wrap to 0. With
            // 800000 passed as the template and so skipped, 800001 comes back.
            for (int low = start; low <= 0xFFFF; low++)
                table[new DatabaseID(GameFixture.ModId, 800000 + low)] = null;
            Assert.Equal(800001, newId(new DatabaseID(GameFixture.ModId, 800000)).m_ID);

            table.Clear();
            // Takes 4096 slots in a row from the start, wrapping through the mask. For example, a
            // start of 0xF123 ends at 0x10122 & 0xFFFF = 0x0122, so every try finds its slot
            // taken.
            for (int offset = 0; offset < 4096; offset++)
                table[new DatabaseID(GameFixture.ModId, 800000 + ((start + offset) & 0xFFFF))] = null;
            Exception thrown = Assert.Throws<TargetInvocationException>(() => newId(default(DatabaseID)));
            Assert.IsType<InvalidOperationException>(thrown.InnerException);
        }
    }
}
