// Stand-in for the game's battle types: units and teams, weapons and their firing path,
// projectiles, flames and explosions. Methods that the plug-in patches are never inlined, so a
// patch is never bypassed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue,
    }

    public sealed class Unit : MonoBehaviour
    {
        public Team team;

        /// <summary>
        /// Puts a copy of the weapon in the unit's hands, at the unit's position and facing.
        /// </summary>
        public GameObject Hold(GameObject weapon)
        {
            GameObject held = Object.Instantiate(weapon, transform.position, transform.rotation);
            held.transform.SetParent(transform);
            return held;
        }
    }

    public sealed class TeamHolder : MonoBehaviour
    {
        public Team team;
        public GameObject spawner;

        /// <summary>
        /// Gives the object the team of the unit that spawned it.
        /// </summary>
        public static void AddTeamHolder(GameObject target, GameObject spawner)
        {
            TeamHolder holder = target.AddComponent<TeamHolder>();
            holder.team = spawner.GetComponentInParent<Unit>().team;
            holder.spawner = spawner;
        }
    }
}

namespace DM
{
    public sealed class DataHandler : MonoBehaviour
    {
        public Rigidbody mainRig;
    }

    public static class ProjectilesSpawnManager
    {
        /// <summary>
        /// Spawns one projectile of a volley. The count projectiles of a volley fan out evenly
        /// across the spread in degrees of yaw; the multipliers scale the copy's hit. The weapon and
        /// unit are the shooter's, for the game's patches to read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnProjectile(GameObject objectToSpawn, Vector3 position, Quaternion rotation,
            float spread, int index, int count, float damageMultiplier, float forceMultiplier, Weapon weapon, Unit unit)
        {
            float yaw = count > 1 ? spread * (index / (float)(count - 1) - 0.5f) : 0f;
            GameObject copy = Object.Instantiate(objectToSpawn, position, rotation * Quaternion.Euler(0f, yaw, 0f));
            ProjectileHit hit = copy.GetComponentInChildren<ProjectileHit>();
            if (hit != null)
            {
                hit.damage *= damageMultiplier;
                hit.force *= forceMultiplier;
            }
            return copy;
        }
    }
}

public class Weapon : MonoBehaviour
{
    public enum PossessionAimingMode
    {
        rightHand,
        leftHand,
    }

    public PossessionAimingMode possessionAimingMode;
}

public sealed class ShootPosition : MonoBehaviour
{
}

public sealed class RangeWeapon : Weapon
{
    public bool allowedToFire;
    public float shootRecoil;
    public float torsoRecoil;
    public float maxRange;
    public float spread;
    public int numberOfObjects = 1;
    public GameObject ObjectToSpawn;
    private readonly List<Action> shootActions = new List<Action>();

    public void AddShootAction(Action action)
    {
        shootActions.Add(action);
    }

    /// <summary>
    /// One shot: runs the shoot actions, then spawns numberOfObjects copies of ObjectToSpawn at
    /// the ShootPosition for the unit that holds the weapon. Returns the copies.
    /// </summary>
    public List<GameObject> Fire()
    {
        var spawned = new List<GameObject>();
        if (!allowedToFire)
            return spawned;

        foreach (Action action in shootActions.ToArray())
            action();

        Transform muzzle = GetComponentInChildren<ShootPosition>().transform;
        Unit unit = GetComponentInParent<Unit>();
        for (int i = 0; i < numberOfObjects; i++)
        {
            spawned.Add(ProjectilesSpawnManager.SpawnProjectile(ObjectToSpawn, muzzle.position, muzzle.rotation,
                spread, i, numberOfObjects, 1f, 1f, this, unit));
        }
        return spawned;
    }
}

public sealed class ObjectToSpawn
{
    public GameObject objectToSpawn;
}

public sealed class ProjectileHit : MonoBehaviour
{
    public float damage;
    public float force;
    public int allowedHits = 1;
    public bool stopAditionalHitsOnArmor = true;
    public bool destroyOnRefect;
    public bool destroyOnHit;
    public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];

    /// <summary>
    /// Spawns objectsToSpawn at the hit point, then removes the projectile if destroyOnHit. The
    /// multiplier scales the damage dealt, which the stand-in has no health to take from.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(RaycastHit sentHit, float multiplier)
    {
        foreach (ObjectToSpawn spawn in objectsToSpawn)
            Object.Instantiate(spawn.objectToSpawn, sentHit.point, transform.rotation);

        if (destroyOnHit)
            Object.Destroy(gameObject);
    }
}

public sealed class MoveTransform : MonoBehaviour
{
    public float gravity;
}

public sealed class RaycastTrail : MonoBehaviour
{
    public int ignoredFrames;
}

public sealed class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 1f;
    /// <summary>
    /// In the game the object shrinks away; the stand-in only keeps the flag.
    /// </summary>
    public bool shrink;
    private float elapsed;

    private void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= seconds)
            Object.Destroy(gameObject);
    }
}

public sealed class ProjectileEntity : MonoBehaviour
{
    [field: SerializeField]
    public DatabaseEntity Entity { get; set; }
}

public sealed class FlameMovement : MonoBehaviour
{
    /// <summary>
    /// The flame hits what it touches where it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        ProjectileHit hit = GetComponent<ProjectileHit>();
        if (hit != null)
            hit.Hit(new RaycastHit { point = transform.position }, 1f);
    }
}

public sealed class Explosion : MonoBehaviour
{
    private readonly List<Rigidbody> protectedRigs = new List<Rigidbody>();

    /// <summary>
    /// Rigid bodies that the blast spares.
    /// </summary>
    public IReadOnlyList<Rigidbody> ProtectedRigs
    {
        get { return protectedRigs; }
    }

    public void AddProtectedRig(Rigidbody rig)
    {
        protectedRigs.Add(rig);
    }

    /// <summary>
    /// The blast goes off here in the game; its push needs physics that the stand-in does not
    /// have.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
