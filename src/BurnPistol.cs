using Mirror;
using UnityEngine;

public class BurnPistol : WeaponBase
{
    [Header("Special Effects")]
    public float burnDPS = 8f;
    public float burnDuration = 3f;

    protected override void Update()
    {
        base.Update();

        if (!isLocalPlayer) return;

        // This check paces firing on the client; nextFireTime is set right after sending, so
        // holding Fire1 shoots once per fireRate seconds.
        if (Input.GetButton("Fire1") && !isReloading && currentAmmo > 0 && Time.time >= nextFireTime)
        {
            CmdShoot();
            nextFireTime = Time.time + fireRate;
        }
    }

    [Command]
    protected override void CmdShoot()
    {
        // The server checks ammo and fire rate again rather than relying on the client's check.
        if (currentAmmo <= 0 || Time.time < nextFireTime) return;
        nextFireTime = Time.time + fireRate;
        currentAmmo--;

        Ray ray = new Ray(playerCamera.transform.position, playerCamera.transform.forward);
        if (Physics.Raycast(ray, out RaycastHit hit, bulletRange))
        {
            if (hit.collider.CompareTag("Player"))
            {
                Health health = hit.collider.GetComponent<Health>();
                if (health != null)
                {
                    health.TakeDamage(bulletDamage);
                    // The burn comes after the direct hit; the defaults give 8 per second for 3
                    // seconds.
                    health.ServerApplyBurn(burnDPS, burnDuration);
                }
            }
            RpcSpawnBulletEffect(hit.point, true);
        }
        else
        {
            // A miss still sends an effect, placed at full bulletRange along the ray.
            RpcSpawnBulletEffect(ray.GetPoint(bulletRange), false);
        }
    }
}
