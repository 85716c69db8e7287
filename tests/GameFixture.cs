/*
 * Boots the game the way example/Program does: plug-ins first, a second of frames, then content,
 * then up to ten more seconds until the watchdog appears. One instance is shared by every test
 * class in the Game collection. It captures console output and finds the plug-in's guns and
 * projectiles in the database. It also reaches HelmetPatchPlugin's members by name through
 * Harmony's AccessTools.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using HelmetEditorPatch;
using Landfall.TABS;
using ModernizationPort;
using UnityEngine;
using Xunit;

namespace HelmetEditorPatch.Tests
{
    /// <summary>
    /// Starts the game once, as the example does, and keeps everything printed for the tests.
    /// </summary>
    public sealed class GameFixture
    {
        /// <summary>
        /// This is the owner part of the IDs under which the plug-in's projectiles are looked up;
        /// see Projectile.
        /// </summary>
        public const int ModId = 1459449901;
        private readonly StringWriter log = new StringWriter();

        public GameFixture()
        {
            // From here on, all console output, including the plug-in's, goes to the log instead
            // of the terminal for the fixture's whole lifetime.
            Console.SetOut(log);
            Chainloader.Load(typeof(PortPlugin), typeof(HelmetPatchPlugin));
            HostLoop.Step(1f);
            // The result is dropped, and Db reads the database back through
            // ContentDatabase.Instance.
            ContentDatabase.Load();
            for (int second = 0; second < 10 && Watchdog == null; second++)
                HostLoop.Step(1f);
        }

        public string Log
        {
            get { return log.ToString(); }
        }

        public HelmetPatchPlugin Plugin
        {
            get { return Chainloader.ManagerObject.GetComponent<HelmetPatchPlugin>(); }
        }

        internal HelmetPatchPlugin.TemplateWatchdog Watchdog
        {
            get { return Chainloader.ManagerObject.GetComponent<HelmetPatchPlugin.TemplateWatchdog>(); }
        }

        public LandfallContentDatabase Db
        {
            get { return ContentDatabase.Instance.LandfallContentDatabase; }
        }

        public static T Static<T>(string field)
        {
            // Looks up a static field of HelmetPatchPlugin by name. The cast to T throws when the
            // field holds another type.
            return (T)AccessTools.Field(typeof(HelmetPatchPlugin), field).GetValue(null);
        }

        public object Call(string method, params object[] args)
        {
            // Calls the method by name on the plug-in instance found on the manager object.
            return AccessTools.Method(typeof(HelmetPatchPlugin), method).Invoke(Plugin, args);
        }

        public GameObject Gun(string displayName)
        {
            // Copies are named with the CP_ prefix. Single throws unless exactly one weapon has
            // that name.
            return Db.Weapons.Values.Single(g => g.name == "CP_" + displayName);
        }

        public GameObject Projectile(int specIndex)
        {
            // For example, Projectile(4) is ID (ModId, 900004).
            return Db.Projectiles[new DatabaseID(ModId, 900000 + specIndex)];
        }

        /// <summary>
        /// A copy of the gun in the hands of a new blue unit at the height, after its first frame.
        /// </summary>
        public GameObject Held(string displayName, float height = 0f)
        {
            Unit unit = Db.GetUnitBlueprints().First().Spawn(new Vector3(0f, height, 0f), Team.Blue);
            GameObject gun = unit.Hold(Gun(displayName));
            // One 0.02 s frame gives the copy its first update before the test uses it.
            HostLoop.Step(0.02f);
            return gun;
        }

        public static ParticleSystem Part(GameObject root, string name)
        {
            // Inactive children count too. Single throws when no part, or more than one, has the
            // name.
            return root.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == name);
        }
    }

    /// <summary>
    /// Binds the name Game to GameFixture, so xUnit builds one fixture for all classes marked with
    /// that collection.
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
