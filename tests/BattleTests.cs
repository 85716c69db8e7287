/*
 * These tests check the plug-in's guns in battle, running in the shared Game collection against
 * the one game that GameFixture starts. Each test takes a fresh copy held by a new blue unit
 * through GameFixture.Held and fires it through Shoot, which calls RangeWeapon.Fire. Time moves
 * with HostLoop.Step before the tests read components on the shots, guns and explosions. Every
 * test runs in the same game, so a test that looks for new explosions compares against a snapshot
 * taken just before its own hit.
 */
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using ModernizationPort;
using ModernizationPort.Legacy;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HelmetEditorPatch.Tests
{
    /// <summary>
    /// All classes in the Game collection share one GameFixture, and xUnit does not run them in
    /// parallel with each other. Game state left by one test is therefore seen by later ones.
    /// </summary>
    [Collection("Game")]
    public sealed class BattleTests
    {
        private readonly GameFixture game;

        public BattleTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>
        /// Returns the first object the shot spawned. The gun must carry a RangeWeapon.
        /// </summary>
        private static GameObject Shoot(GameObject gun)
        {
            return gun.GetComponent<RangeWeapon>().Fire()[0];
        }

        [Fact]
        public void Flamethrower_FiresTheCachedFlameAndPlaysTheJetInBursts()
        {
            GameObject gun = game.Held("现代火焰喷射器");
            ParticleSystem jet = GameFixture.Part(gun, "exampleEffect_FlameThrower");
            // The jet hangs directly under the gun's root, not deeper in its hierarchy.
            Assert.Same(gun.transform, jet.transform.parent);

            // The shot's name is the flame template's name with (Clone) added. This shows the
            // spawn is a copy of the plug-in's flame, not a vanilla one.
            Assert.Equal("CP_现代火苗(Clone)", Shoot(gun).name);
            Assert.True(jet.isPlaying);
            Assert.Equal(2, jet.particleCount);

            // A tenth of a second's worth of the rate, kept within 2 to 40, and 6 without a rate.
            foreach (var (rate, burst) in new[] { (100f, 10), (1000f, 40), (0f, 6) })
            {
                // EmissionModule is a struct, but it keeps a reference to its system. Setting the
                // rate on this local copy therefore changes the jet itself.
                ParticleSystem.EmissionModule emission = jet.emission;
                emission.rateOverTime = rate;
                int before = jet.particleCount;
                Shoot(gun);
                // Only the difference is checked, because the count keeps every earlier burst. At
                // 100 a second the burst is 100 × 0.1 = 10, and at 1000 it is 100, cut down to 40.
                Assert.Equal(burst, jet.particleCount - before);
            }
        }

        [Fact]
        public void Flashlight_StaysOnAndAimsAlongTheMuzzle()
        {
            GameObject gun = game.Held("现代P90");
            // The unit side is turned 50° about y before the frame, so the light can only match
            // the muzzle by following that turn. Since sin 50° ≈ 0.77, the muzzle's x must exceed
            // 0.7.
            gun.transform.parent.rotation = Quaternion.Euler(0f, 50f, 0f);
            Light light = gun.GetComponentInChildren<Light>();
            // The light is switched off and dimmed by hand, so the assertions show the frame put
            // both back, not just the first-frame setup.
            light.enabled = false;
            light.intensity = 0f;
            HostLoop.Step(0.02f);

            Assert.Equal((true, 3f), (light.enabled, light.intensity));
            Vector3 muzzle = gun.GetComponentInChildren<ShootPosition>().transform.forward;
            Assert.True(muzzle.x > 0.7f);
            // Directions are compared within 1e-4 rather than exactly, since each comes out of
            // float rotation arithmetic.
            Assert.True(Vector3.Distance(muzzle, light.transform.forward) < 1e-4f);
        }

        [Fact]
        public void MuzzleEffects_PlayOnEachShot()
        {
            GameObject gun = game.Held("现代AK-47");
            // Both effect components must sit on the gun's root.
            Assert.NotNull(gun.GetComponent<MuzzleFlash>());
            Assert.NotNull(gun.GetComponent<BulletCase>());
            Shoot(gun);
            Shoot(gun);

            ParticleSystem flash = GameFixture.Part(gun, "MuzzleFlash");
            ParticleSystem shells = GameFixture.Part(gun, "FX_Bullet_Shells_01");
            // The gun is a fresh copy and counts only grow. Two shots making 12 and 4 therefore
            // means 6 flash particles and 2 shells per shot.
            Assert.Equal((true, 12), (flash.isPlaying, flash.particleCount));
            Assert.Equal((true, 4), (shells.isPlaying, shells.particleCount));
        }

        [Fact]
        public void SpawnedCopies_GetTheirFramesTeamTrailsAndTimer_WhileTemplatesStay()
        {
            GameObject ak = game.Held("现代AK-47");
            Unit unit = ak.GetComponentInParent<Unit>();
            // A vanilla musket serves as the control; its bullets are expected to keep 0 ignored
            // frames.
            GameObject musket = unit.Hold((GameObject)UModLoader.ULoader.VDic["weapons"]["Musket"]);
            GameObject thrower = unit.Hold(game.Gun("现代火焰喷射器"));
            // The musket and the thrower were picked up after Held's frame, so they get their own
            // first frame here before anyone fires.
            HostLoop.Step(0.02f);
            GameObject bullet = Shoot(ak);
            GameObject vanilla = Shoot(musket);
            GameObject flame = Shoot(thrower);

            // The tuple order is plug-in bullet, plug-in flame, vanilla bullet.
            Assert.Equal((3, 3, 0), (bullet.GetComponent<RaycastTrail>().ignoredFrames,
                flame.GetComponent<RaycastTrail>().ignoredFrames, vanilla.GetComponent<RaycastTrail>().ignoredFrames));
            TeamHolder team = flame.GetComponent<TeamHolder>();
            Assert.Equal(Team.Blue, team.team);
            // The flame's spawner is the unit's GameObject, not the gun that fired it.
            Assert.Same(unit.gameObject, team.spawner);
            Assert.NotNull(flame.GetComponent<HelmetPatchPlugin.FlameParticleEmitter>());

            // A second frame lets the trail check see the shots after an update of their own.
            HostLoop.Step(0.02f);
            TrailRenderer trail = bullet.GetComponent<TrailRenderer>();
            Assert.True(trail.enabled && trail.emitting);
            Assert.Equal(5f, bullet.GetComponent<RemoveAfterSeconds>().seconds);
            Assert.Equal(1.5f, flame.GetComponent<RemoveAfterSeconds>().seconds);

            // 5.1 s outlasts both timers, 5 s and 1.5 s, so both copies must be destroyed.
            // UnityEngine.Object's == makes destroyed objects compare equal to null.
            HostLoop.Step(5.1f);
            Assert.True(bullet == null && flame == null);
            foreach (GameObject template in new[] { game.Projectile(4), game.Gun("现代火焰喷射器").GetComponent<RangeWeapon>().ObjectToSpawn })
            {
                // Assert.True with != null is used instead of Assert.NotNull, because only
                // UnityEngine.Object's == treats a destroyed template as null.
                Assert.True(template != null);
                // The timer belongs only on spawned copies; the templates must not gain one.
                Assert.Null(template.GetComponent<RemoveAfterSeconds>());
            }
        }

        [Fact]
        public void FlameExplosions_TakeTheFlamesTeamOnlyNearInTimeAndPlace()
        {
            GameObject thrower = game.Held("现代火焰喷射器");
            Unit unit = thrower.GetComponentInParent<Unit>();
            GameObject flame = Shoot(thrower);
            Collider wall = new GameObject("Wall").AddComponent<BoxCollider>();
            var before = new HashSet<Explosion>(Object.FindObjectsOfType<Explosion>());
            flame.SendMessage("OnTriggerEnter", wall);
            HostLoop.Step(0.1f);

            // Single also proves the hit made exactly one explosion.
            Explosion blast = Object.FindObjectsOfType<Explosion>().Single(e => !before.Contains(e));
            Assert.Equal(Team.Blue, blast.GetComponent<TeamHolder>().team);
            // Assert.Single returns the only protected rig, which must be the holding unit's main
            // rig from its DataHandler.
            Assert.Same(unit.GetComponentInChildren<DataHandler>().mainRig, Assert.Single(blast.ProtectedRigs));

            // 5 m away, under an object that has a team already, and 0.6 s after the impact.
            GameObject grenade = UModLoader.UPool.MyPool.GetObject("Grenade");
            Vector3 impact = flame.transform.position;
            // A second contact at the recorded position sets a fresh impact for the three grenades
            // to be measured against.
            flame.SendMessage("OnTriggerEnter", wall);
            GameObject far = Object.Instantiate(grenade, impact + new Vector3(5f, 0f, 0f), Quaternion.identity);
            var owner = new GameObject("Owner");
            owner.AddComponent<TeamHolder>().team = Team.Red;
            GameObject owned = Object.Instantiate(grenade, impact, Quaternion.identity);
            owned.transform.SetParent(owner.transform);
            HostLoop.Step(0.1f);
            // This grenade is created only after the 0.1 s step, so its first frames come later
            // than the other two.
            GameObject late = Object.Instantiate(grenade, impact, Quaternion.identity);
            HostLoop.Step(0.5f);

            foreach (GameObject left in new[] { far, owned, late })
            {
                // Each of the three is left with no team and no protected rigs: one for distance,
                // one because its parent already has a team, and one for lateness.
                Assert.Null(left.GetComponent<TeamHolder>());
                Assert.Empty(left.GetComponent<Explosion>().ProtectedRigs);
            }
        }

        [Fact]
        public void FlameParticleEmitter_CarriesFractionsAndRestsWhilePaused()
        {
            GameObject flame = Shoot(game.Held("现代火焰喷射器"));
            ParticleSystem fire = GameFixture.Part(flame, "Fire");
            ParticleSystem smoke = GameFixture.Part(flame, "Smoke");

            // At spawn a tenth of a second's worth: 5 of 50 a second, 0.2 of 2 a second.
            Assert.Equal((5, 0), (fire.particleCount, smoke.particleCount));
            // A zero-length step adds nothing to either count.
            HostLoop.Step(0f);
            Assert.Equal((5, 0), (fire.particleCount, smoke.particleCount));
            HostLoop.Step(0.25f);
            // 0.25 s at 50 a second is 12.5 fire particles: 12 are emitted, making 5 + 12 = 17,
            // and 0.5 is carried. Smoke reaches 0.2 + 0.5 = 0.7, still under one.
            Assert.Equal((17, 0), (fire.particleCount, smoke.particleCount));
            HostLoop.Step(0.25f);
            // Fire gets 12.5 plus the 0.5 carried, which is 13, making 30. Smoke reaches 0.7 + 0.5
            // = 1.2, so its first particle comes out.
            Assert.Equal((30, 1), (fire.particleCount, smoke.particleCount));
        }

        [Fact]
        public void NothingActsAtTheHiddenHeight()
        {
            // The unit is spawned at −5000, the hidden height, and every weapon in this test stays
            // there.
            GameObject ak = game.Held("现代AK-47", -5000f);
            Unit unit = ak.GetComponentInParent<Unit>();
            GameObject thrower = unit.Hold(game.Gun("现代火焰喷射器"));
            Light light = unit.Hold(game.Gun("现代P90")).GetComponentInChildren<Light>();
            // The light is dimmed before the frame. At normal height the frame sets it back to 3,
            // as the flashlight test shows.
            light.intensity = 0f;
            HostLoop.Step(0.02f);
            Shoot(ak);
            GameObject flame = Shoot(thrower);
            HostLoop.Step(0.02f);

            Assert.Equal(0, GameFixture.Part(ak, "MuzzleFlash").particleCount);
            Assert.Equal(0, GameFixture.Part(thrower, "exampleEffect_FlameThrower").particleCount);
            Assert.Equal(0f, light.intensity);
            Assert.Equal(0, GameFixture.Part(flame, "Fire").particleCount);
        }
    }
}
