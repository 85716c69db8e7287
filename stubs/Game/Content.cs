// Stand-in for the game's content database: its tables of clothing, weapons, projectiles and unit
// blueprints, the asset table, and the entities and items that fill them.
using System.Collections.Generic;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.Workshop
{
    public enum WorkshopContentType
    {
        Prop,
        Weapon,
        Projectile,
    }
}

namespace Landfall.TABS
{
    public sealed class ContentDatabase
    {
        private static ContentDatabase m_instance;

        public static ContentDatabase Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Null until the game has loaded its content.
        /// </summary>
        public LandfallContentDatabase LandfallContentDatabase { get; set; }

        public AssetLoader AssetLoader { get; } = new AssetLoader();

        /// <summary>
        /// Loads the vanilla content and makes it the game's database, as the game does once it
        /// has started.
        /// </summary>
        public static ContentDatabase Load()
        {
            m_instance = VanillaContent.Build();
            return m_instance;
        }
    }

    public sealed class LandfallContentDatabase
    {
        internal readonly Dictionary<DatabaseID, GameObject> m_characterProps = new Dictionary<DatabaseID, GameObject>();
        internal readonly Dictionary<DatabaseID, GameObject> m_weapons = new Dictionary<DatabaseID, GameObject>();
        internal readonly Dictionary<DatabaseID, GameObject> m_projectiles = new Dictionary<DatabaseID, GameObject>();
        internal readonly List<UnitBlueprint> m_unitBlueprints = new List<UnitBlueprint>();

        public IReadOnlyDictionary<DatabaseID, GameObject> CharacterProps
        {
            get { return m_characterProps; }
        }

        public IReadOnlyDictionary<DatabaseID, GameObject> Weapons
        {
            get { return m_weapons; }
        }

        public IReadOnlyDictionary<DatabaseID, GameObject> Projectiles
        {
            get { return m_projectiles; }
        }

        public IEnumerable<UnitBlueprint> GetUnitBlueprints()
        {
            return m_unitBlueprints;
        }
    }

    public sealed class AssetLoader
    {
        internal readonly Dictionary<DatabaseID, Object> m_nonStreamableAssets = new Dictionary<DatabaseID, Object>();

        public Object GetAsset(DatabaseID id)
        {
            return m_nonStreamableAssets.TryGetValue(id, out Object asset) ? asset : null;
        }
    }

    public struct DatabaseID
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id)
        {
            m_modID = modID;
            m_ID = id;
        }

        public override string ToString()
        {
            return "(" + m_modID + "," + m_ID + ")";
        }
    }

    public sealed class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name;
        public readonly WorkshopContentType ContentType;
        internal string m_unlockKey;

        public DatabaseEntity(WorkshopContentType contentType)
        {
            ContentType = contentType;
        }

        /// <summary>
        /// The key that unlocks the item in the game; empty means always unlocked.
        /// </summary>
        public string UnlockKey
        {
            get { return m_unlockKey; }
        }

        public DatabaseEntity ShallowCopy()
        {
            return (DatabaseEntity)MemberwiseClone();
        }
    }

    public class CharacterItem : MonoBehaviour
    {
        [SerializeField]
        internal DatabaseEntity m_entity;
        [SerializeField]
        internal bool m_showInEditor;

        public DatabaseEntity Entity
        {
            get { return m_entity; }
        }

        public bool ShowInEditor
        {
            get { return m_showInEditor; }
        }
    }

    public sealed class PropItem : CharacterItem
    {
        // Set by the plug-in through reflection, as the game's serializer sets them.
#pragma warning disable CS0649
        [SerializeField]
        internal UnitRig.GearType m_gearType;
        [SerializeField]
        internal bool m_forceBoneAttach;
#pragma warning restore CS0649

        public UnitRig.GearType GearType
        {
            get { return m_gearType; }
        }

        public bool ForceBoneAttach
        {
            get { return m_forceBoneAttach; }
        }
    }

    public sealed class WeaponItem : CharacterItem
    {
    }

    public static class UnitRig
    {
        public enum GearType
        {
            Helmet,
            Chest,
        }
    }

    public sealed class UnitBlueprint
    {
        public UnitBlueprint(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// A unit of the team at the position: the unit root, and below it the rig whose main
        /// rigid body its DataHandler names.
        /// </summary>
        public Unit Spawn(Vector3 position, Team team)
        {
            var root = new GameObject(Name);
            root.transform.position = position;
            Unit unit = root.AddComponent<Unit>();
            unit.team = team;

            var rig = new GameObject("Rig");
            rig.transform.SetParent(root.transform, false);
            rig.AddComponent<DM.DataHandler>().mainRig = rig.AddComponent<Rigidbody>();
            return unit;
        }
    }
}
