/*
 * While Fire1 is held and ammo remains, the local player fires, with shots spaced by fireRate
 * through nextFireTime.
 */
using Mirror;
using UnityEngine;

public class Pistol : WeaponBase
{
    protected override void Update()
    {
        base.Update();

        if (!isLocalPlayer) return;

        if (Input.GetButton("Fire1") && !isReloading && currentAmmo > 0 && Time.time >= nextFireTime)
        {
            CmdShoot();
            nextFireTime = Time.time + fireRate;
        }
    }
}
