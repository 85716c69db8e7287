// The host's part, and no more: BepInEx loads the plug-ins, the game loads its content, frames run
// until the plug-in has registered its items, then a unit fires each new gun once.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HelmetEditorPatch;
using Landfall.TABS;
using ModernizationPort;
using ModernizationPort.Legacy;
using UnityEngine;
using Object = UnityEngine.Object;

// BepInEx loads its plug-ins before the game has loaded any content.
Chainloader.Load(typeof(PortPlugin), typeof(HelmetPatchPlugin));
// One second of host frames passes with the plug-ins loaded but no content yet, which is the order
// the game starts in. The database is only loaded on the next line.
HostLoop.Step(1f);

LandfallContentDatabase db = ContentDatabase.Load().LandfallContentDatabase;
// This snapshot holds every ID present right after loading, before the frames below give the
// plug-in a chance to register. All three tables share one set, so an ID found in any of them is
// left out of all three listings.
var vanilla = new HashSet<DatabaseID>(db.CharacterProps.Keys.Concat(db.Weapons.Keys).Concat(db.Projectiles.Keys));
// The plug-in starts its template watchdog once it has registered everything.
for (int second = 0; second < 10 && !Chainloader.ManagerObject.GetComponentsInChildren<MonoBehaviour>()
         .Any(b => b.GetType().Name == "TemplateWatchdog"); second++)
{
    // This runs at most ten one-second steps. The loop ends on the first check that finds the
    // watchdog under the manager object. If the watchdog never shows up, the listings still run
    // with whatever was added by then.
    HostLoop.Step(1f);
}

Console.WriteLine();
Console.WriteLine("== 新衣物 ==");
// Only props whose key missed the snapshot are printed. The slot shown is the PropItem's GearType.
foreach (KeyValuePair<DatabaseID, GameObject> pair in db.CharacterProps.Where(p => !vanilla.Contains(p.Key)))
{
    PropItem item = pair.Value.GetComponent<PropItem>();
    Console.WriteLine(item.Entity.Name + "  ID=" + pair.Key + "  部位=" + item.GearType);
}

Console.WriteLine("== 新枪械 ==");
// ToList fixes the new weapons once, so the same guns in the same order are printed here and
// handed to the unit below.
List<GameObject> guns = db.Weapons.Where(p => !vanilla.Contains(p.Key)).Select(p => p.Value).ToList();
foreach (GameObject gun in guns)
{
    RangeWeapon rw = gun.GetComponent<RangeWeapon>();
    LegacyMagazine mag = gun.GetComponent<LegacyMagazine>();
    // A weapon with no RangeWeapon is printed as melee, and then neither its stats nor its
    // LegacyMagazine are read.
    Console.WriteLine(gun.GetComponent<WeaponItem>().Entity.Name + "  ID=" + gun.GetComponent<WeaponItem>().Entity.GUID +
        (rw == null ? "  近战" : "  后坐力=" + rw.shootRecoil + " 躯干后坐力=" + rw.torsoRecoil + " 射程=" + rw.maxRange +
        " 散布=" + rw.spread + " 每发弹丸=" + rw.numberOfObjects + " 弹匣=" + mag.Capacity + " 间隔=" + mag.ShotInterval +
        "s 换弹=" + mag.ReloadSeconds + "s 弹丸=" + rw.ObjectToSpawn.name));
}

Console.WriteLine("== 新弹丸 ==");
foreach (KeyValuePair<DatabaseID, GameObject> pair in db.Projectiles.Where(p => !vanilla.Contains(p.Key)))
{
    ProjectileHit hit = pair.Value.GetComponent<ProjectileHit>();
    Console.WriteLine(pair.Value.GetComponent<ProjectileEntity>().Entity.Name + "  ID=" + pair.Key +
        "  伤害=" + hit.damage + " 穿透=" + hit.allowedHits);
}

Console.WriteLine("== 开火 ==");
// This spawns whatever blueprint the database lists first, at the origin on the blue team, to give
// the guns a pair of hands.
Unit unit = db.GetUnitBlueprints().First().Spawn(Vector3.zero, Team.Blue);
// Turning the unit 30° about y makes its forward (0.50, 0.00, 0.87). A light or muzzle that
// follows the unit therefore prints a direction apart from world forward (0, 0, 1).
unit.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
// Hold takes each template and returns the copy the unit holds. Only these copies are fired below,
// never the templates in guns.
List<GameObject> held = guns.Select(unit.Hold).ToList();
// A held gun hooks its shot effects on its first frame away from the hidden height.
HostLoop.Step(0.02f);
// This is set to the first shot whose name contains 火苗, for the contact test after the loop. It
// stays null if no gun fires one.
GameObject flame = null;
foreach (GameObject gun in held)
{
    RangeWeapon rw = gun.GetComponent<RangeWeapon>();
    if (rw == null)
    {
        Console.WriteLine(gun.name + ": 近战武器，不开火");
        continue;
    }

    List<GameObject> shots = rw.Fire();
    // One 0.02 s frame after firing lets the shots run a frame before their trail, their timer and
    // the gun's particle counts are read.
    HostLoop.Step(0.02f);
    // Only the first shot of a volley is inspected; the printed count says how many Fire spawned.
    GameObject shot = shots[0];
    if (shot.name.Contains("火苗"))
        flame = shot;
    ProjectileHit hit = shot.GetComponentInChildren<ProjectileHit>();
    TrailRenderer trail = shot.GetComponentInChildren<TrailRenderer>();
    RemoveAfterSeconds timer = shot.GetComponent<RemoveAfterSeconds>();
    // The light is looked for on the gun, not the shot. Guns without a light print no flashlight
    // part.
    Light light = gun.GetComponentInChildren<Light>();
    Console.WriteLine(gun.name + ": " + shots.Count + " 个 " + shot.name + " 伤害=" + hit.damage + " 穿透=" + hit.allowedHits +
        " ignoredFrames=" + shot.GetComponent<RaycastTrail>().ignoredFrames +
        " 拖尾=" + (trail != null && trail.enabled ? "开" : "无") +
        " 定时移除=" + (timer != null ? timer.seconds + "s" : "无") +
        " 枪口焰=" + Particles(gun, "MuzzleFlash") + " 弹壳=" + Particles(gun, "FX_Bullet_Shells_01") +
        " 喷火=" + Particles(gun, "exampleEffect_FlameThrower") +
        (light == null ? "" : " 手电=" + (light.enabled ? "开" : "关") + " 亮度=" + light.intensity +
            " 朝向=" + light.transform.forward.ToString("F2") +
            " 枪口=" + gun.GetComponentInChildren<ShootPosition>().transform.forward.ToString("F2")));
}

// The host delivers the flame's touch as physics would; the explosion starts on the next frame.
var before = new HashSet<Explosion>(Object.FindObjectsOfType<Explosion>());
// The contact goes to a collider on a new empty object, so no unit or team stands behind what was
// hit.
flame.SendMessage("OnTriggerEnter", new GameObject("Target").AddComponent<BoxCollider>());
HostLoop.Step(0.1f);
// Explosions absent from the snapshot are the ones that appeared after the contact and the
// following 0.1 s frame.
foreach (Explosion explosion in Object.FindObjectsOfType<Explosion>().Where(e => !before.Contains(e)))
{
    // An explosion without a TeamHolder prints 无 for its team instead of failing.
    TeamHolder team = explosion.GetComponent<TeamHolder>();
    Console.WriteLine("火苗命中后的爆炸 " + explosion.name + ": 队伍=" + (team != null ? team.team.ToString() : "无") +
        " 受保护的刚体=" + string.Join(",", explosion.ProtectedRigs.Select(r => r.name)));
}

// Returns the particle count of the first system under the gun whose name matches exactly,
// inactive ones included. "-" tells a missing system apart from one that has emitted nothing.
static string Particles(GameObject gun, string part)
{
    ParticleSystem system = gun.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(p => p.name == part);
    return system != null ? system.particleCount.ToString() : "-";
}
