// Small working replacement of the port plug-in (guid modernization.port.bepinex) that the
// plug-in depends on: it indexes the game's vanilla content once it is loaded, lends copies of
// the Musket's bullet, bakes placeholder models from the bundle manifest bundle.txt beside this
// file, and carries the legacy magazine and the muzzle effect components.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using ModernizationPort.Legacy;
using UnityEngine;

namespace ModernizationPort
{
    [BepInPlugin("modernization.port.bepinex", "Modernization Port", "1.0.0")]
    public sealed class PortPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once the vanilla content is indexed; dependent plug-ins wait for it.
        /// </summary>
        public static bool Ready;

        private void Update()
        {
            if (Ready)
                return;

            LandfallContentDatabase db = ContentDatabase.Instance?.LandfallContentDatabase;
            if (db == null || !db.GetUnitBlueprints().Any())
                return;

            UModLoader.ULoader.VDic = new Dictionary<string, Dictionary<string, object>>
            {
                { "clothes", ByName(db.CharacterProps.Values) },
                { "weapons", ByName(db.Weapons.Values) },
            };
            UModLoader.UPool.MyPool = new UModLoader.UPool(db.Projectiles.Values);
            Ready = true;
            Logger.LogInfo("原版内容已索引：衣物 " + db.CharacterProps.Count + " 件，武器 " +
                           db.Weapons.Count + " 把，弹丸 " + db.Projectiles.Count + " 个。");
        }

        private static Dictionary<string, object> ByName(IEnumerable<GameObject> objects)
        {
            return objects.ToDictionary(go => go.name, go => (object)go);
        }
    }

    /// <summary>
    /// Marks a gun that shows a muzzle flash; the flash itself is the model's MuzzleFlash part.
    /// </summary>
    public sealed class MuzzleFlash : MonoBehaviour
    {
    }

    /// <summary>
    /// Marks a gun that ejects shells; the shells are the model's FX_Bullet_Shells_01 part.
    /// </summary>
    public sealed class BulletCase : MonoBehaviour
    {
    }
}

namespace ModernizationPort.Legacy
{
    public static class UModLoader
    {
        public static class ULoader
        {
            /// <summary>
            /// Vanilla content by table ("clothes", "weapons"), then by object name.
            /// </summary>
            public static Dictionary<string, Dictionary<string, object>> VDic;
        }

        /// <summary>
        /// The vanilla projectiles and effects by object name.
        /// </summary>
        public sealed class UPool
        {
            public static UPool MyPool;
            private readonly Dictionary<string, GameObject> objects;

            internal UPool(IEnumerable<GameObject> objects)
            {
                this.objects = objects.ToDictionary(go => go.name);
            }

            public GameObject GetObject(string name)
            {
                return objects.TryGetValue(name, out GameObject go) ? go : null;
            }
        }
    }

    public sealed class UManager
    {
        /// <summary>
        /// A new copy of the vanilla Musket's projectile, or null when the Musket or its projectile
        /// is missing. The unit the bullet is for is not needed to copy it.
        /// </summary>
        public GameObject ModernBullet(Unit unit)
        {
            Dictionary<string, Dictionary<string, object>> vdic = UModLoader.ULoader.VDic;
            if (vdic == null || !vdic["weapons"].TryGetValue("Musket", out object musket))
                return null;

            RangeWeapon weapon = (musket as GameObject)?.GetComponent<RangeWeapon>();
            if (weapon == null || weapon.ObjectToSpawn == null)
                return null;

            return Object.Instantiate(weapon.ObjectToSpawn);
        }
    }

    /// <summary>
    /// Bakes models from the bundle into the game's objects.
    /// </summary>
    public static class PinaCollada
    {
        private static Dictionary<string, string[]> bundle;

        private static Dictionary<string, string[]> Bundle
        {
            get { return bundle ?? (bundle = ReadManifest()); }
        }

        /// <summary>
        /// Places the bundle's model under the parent with the given scale, Euler rotation and
        /// translation, and names it. Null when the bundle has no such key.
        /// </summary>
        public static GameObject SetBundleObject(GameObject parent, string key, float scale,
            Vector3 rotation, Vector3 translation, string name)
        {
            if (!Bundle.TryGetValue(key, out string[] parts))
                return null;

            var model = new GameObject(name);
            model.AddComponent<SkinnedMeshRenderer>();
            model.AddComponent<BoxCollider>();
            foreach (string part in parts)
            {
                string[] nameAndType = part.Split(':');
                var child = new GameObject(nameAndType[0]);
                child.transform.SetParent(model.transform, false);
                if (nameAndType.Length > 1)
                    child.AddComponent(typeof(GameObject).Assembly.GetType("UnityEngine." + nameAndType[1], true));
            }
            return Place(model, parent, scale, rotation, translation);
        }

        /// <summary>
        /// Places the bundle's mesh under the target as a plain mesh renderer. Null when the bundle
        /// has no such key.
        /// </summary>
        public static GameObject SetStaticMesh(GameObject target, string key, float scale,
            Vector3? rotation, Vector3 translation, string name)
        {
            if (!Bundle.ContainsKey(key))
                return null;

            var mesh = new GameObject(name);
            mesh.AddComponent<MeshRenderer>();
            return Place(mesh, target, scale, rotation ?? Vector3.zero, translation);
        }

        /// <summary>
        /// Shows or hides every mesh renderer below the target.
        /// </summary>
        public static void SetMeshRenderers(GameObject target, bool enabled)
        {
            foreach (MeshRenderer renderer in target.GetComponentsInChildren<MeshRenderer>(true))
                renderer.enabled = enabled;
        }

        private static GameObject Place(GameObject model, GameObject parent, float scale,
            Vector3 rotation, Vector3 translation)
        {
            model.transform.SetParent(parent.transform, false);
            model.transform.localScale = new Vector3(scale, scale, scale);
            model.transform.localRotation = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
            model.transform.localPosition = translation;
            return model;
        }

        private static Dictionary<string, string[]> ReadManifest()
        {
            var models = new Dictionary<string, string[]>();
            using (Stream stream = typeof(PinaCollada).Assembly.GetManifestResourceStream("ModernizationPort.bundle.txt"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                        continue;

                    string[] halves = line.Split('|');
                    models[halves[0].Trim()] = halves.Length > 1
                        ? halves[1].Split(',').Select(p => p.Trim()).ToArray()
                        : new string[0];
                }
            }
            return models;
        }
    }

    /// <summary>
    /// The legacy magazine of a ranged weapon: rounds, shot interval, reload time and sound.
    /// </summary>
    public sealed class LegacyMagazine : MonoBehaviour
    {
        public int InitialAmmo;
        public int Capacity;
        public float ShotInterval;
        public float ReloadSeconds;
        public string ReloadSound;

        /// <summary>
        /// The weapon's magazine, added on first use.
        /// </summary>
        public static LegacyMagazine For(RangeWeapon weapon)
        {
            LegacyMagazine magazine = weapon.GetComponent<LegacyMagazine>();
            return magazine != null ? magazine : weapon.gameObject.AddComponent<LegacyMagazine>();
        }
    }
}
