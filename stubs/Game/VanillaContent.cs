// Stand-in for the game's vanilla content: the few prefabs and the unit blueprint that the
// plug-in and the port plug-in look up, built in code instead of loaded from the game's files.
using System.Collections.Generic;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    public static class VanillaContent
    {
        /// <summary>
        /// A filled database. Its prefabs sit under an inactive root, as assets outside any scene:
        /// they never update, and their copies start active.
        /// </summary>
        public static ContentDatabase Build()
        {
            var content = new ContentDatabase { LandfallContentDatabase = new LandfallContentDatabase() };
            LandfallContentDatabase db = content.LandfallContentDatabase;
            var assets = new GameObject("VanillaAssets");
            assets.SetActive(false);

            GameObject helmet = Prefab(assets, "Ancient_Helmet001");
            PropItem prop = helmet.AddComponent<PropItem>();
            prop.m_entity = Entity(WorkshopContentType.Prop, helmet.name, 1);
            prop.m_showInEditor = true;
            Add(content, db.m_characterProps, prop.m_entity.GUID, helmet);

            GameObject bullet = Prefab(assets, "MusketBullet");
            ProjectileHit bulletHit = bullet.AddComponent<ProjectileHit>();
            bulletHit.damage = 120f;
            bullet.AddComponent<MoveTransform>().gravity = 10f;
            bullet.AddComponent<RaycastTrail>();
            bullet.AddComponent<TrailRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            bullet.AddComponent<MeshRenderer>();
            bullet.AddComponent<RemoveAfterSeconds>().seconds = 5f;
            AddProjectile(content, bullet, 100);

            GameObject fire = Prefab(assets, "FireExplosion");
            fire.AddComponent<Explosion>();
            GameObject flame = Prefab(assets, "Flame");
            flame.AddComponent<FlameMovement>();
            ProjectileHit flameHit = flame.AddComponent<ProjectileHit>();
            flameHit.damage = 5f;
            flameHit.objectsToSpawn = new[] { new ObjectToSpawn { objectToSpawn = fire } };
            flame.AddComponent<RaycastTrail>();
            flame.AddComponent<RemoveAfterSeconds>().seconds = 1.5f;
            ParticleSystem.EmissionModule fireRate = Prefab(flame, "Fire").AddComponent<ParticleSystem>().emission;
            fireRate.rateOverTime = 50f;
            ParticleSystem.EmissionModule smokeRate = Prefab(flame, "Smoke").AddComponent<ParticleSystem>().emission;
            smokeRate.rateOverTime = 2f;
            AddProjectile(content, flame, 101);

            GameObject grenade = Prefab(assets, "Grenade");
            grenade.AddComponent<Explosion>();
            AddProjectile(content, grenade, 102);

            int id = 200;
            foreach (string name in new[] { "Glock18", "Musket", "Chukonu", "HarpoonGun" })
            {
                GameObject gun = WeaponPrefab(content, assets, name, id++);
                RangeWeapon range = gun.AddComponent<RangeWeapon>();
                range.allowedToFire = true;
                range.ObjectToSpawn = bullet;
                Prefab(gun, "ShootPosition").AddComponent<ShootPosition>().transform.localPosition = new Vector3(0f, 0f, 0.5f);
                gun.AddComponent<BoxCollider>();
                gun.AddComponent<ParticleSystem>();
            }
            WeaponPrefab(content, assets, "BrawlerAxe", id).AddComponent<Weapon>();

            db.m_unitBlueprints.Add(new UnitBlueprint("Musketeer"));
            return content;
        }

        private static GameObject Prefab(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static DatabaseEntity Entity(WorkshopContentType type, string name, int id)
        {
            return new DatabaseEntity(type) { GUID = new DatabaseID(0, id), Name = name, m_unlockKey = "vanilla/" + name };
        }

        private static void Add(ContentDatabase content, Dictionary<DatabaseID, GameObject> table, DatabaseID id, GameObject go)
        {
            table.Add(id, go);
            content.AssetLoader.m_nonStreamableAssets.Add(id, go);
        }

        private static void AddProjectile(ContentDatabase content, GameObject projectile, int id)
        {
            ProjectileEntity entity = projectile.AddComponent<ProjectileEntity>();
            entity.Entity = Entity(WorkshopContentType.Projectile, projectile.name, id);
            Add(content, content.LandfallContentDatabase.m_projectiles, entity.Entity.GUID, projectile);
        }

        private static GameObject WeaponPrefab(ContentDatabase content, GameObject assets, string name, int id)
        {
            GameObject weapon = Prefab(assets, name);
            WeaponItem item = weapon.AddComponent<WeaponItem>();
            item.m_entity = Entity(WorkshopContentType.Weapon, name, id);
            item.m_showInEditor = true;
            Add(content, content.LandfallContentDatabase.m_weapons, item.m_entity.GUID, weapon);
            return weapon;
        }
    }
}
