using System;
using System.Collections.Generic;
using Landfall.TABS;
using ModernizationPort.Legacy;
using UnityEngine;

namespace HelmetEditorPatch
{
    public sealed partial class HelmetPatchPlugin
    {
        /// <summary>
        /// Builds the flamethrower's projectile on the first call and returns that same template on
        /// every later one. flameBuilt is set first, so a build that fails is never tried again.
        /// The flame is a copy of the vanilla pool's "Flame", parked and registered as the bullets
        /// are. Without a pool flame it returns null, and the gun keeps its container's projectile.
        /// </summary>
        private GameObject BuildFlameBullet(LandfallContentDatabase db,
            IDictionary<DatabaseID, UnityEngine.Object> assets, RangeWeapon rw)
        {
            if (flameBuilt)
                return cachedFlame;
            flameBuilt = true;

            GameObject source = UModLoader.UPool.MyPool?.GetObject("Flame");
            if (source == null)
            {
                log.LogError("池里没有 Flame，火焰喷射器保留原弹丸。");
                return null;
            }

            GameObject flame = UnityEngine.Object.Instantiate(source);
            flame.name = "CP_现代火苗";
            DontDestroyOnLoad(flame);
            flame.transform.position = HiddenOrigin;
            DisarmRemoveAfterSeconds(flame);
            RegisterBullet(db, assets, flame, "现代火苗", 900000 + Array.FindIndex(GunSpecs, s => s.FlameBullet));
            cachedFlame = flame;
            return flame;
        }
    }
}
