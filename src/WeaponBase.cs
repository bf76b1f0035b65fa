/*
 * Abstract networked weapon that subclasses build on. Each frame the owning client refreshes the
 * ammo label and starts a timed reload when ammo runs out or R is pressed. Shots run on the server
 * through a command that checks ammo and the fire-rate cooldown, raycasts from the player camera
 * and damages colliders tagged Player. It then sends an RPC so every client animates a bullet
 * trail from firePoint to the hit point or to the point at maximum range. Ammo is a SyncVar, so
 * changes made on the server reach the clients.
 */
using UnityEngine;
using Mirror;
using System.Collections;

public abstract class WeaponBase : NetworkBehaviour 
{
    [Header("Base Weapon Settings")]
    public Transform firePoint;
    public GameObject bulletTrailPrefab;
    public Camera playerCamera; 
    
    // ดึง float และ damage ขึ้นมาให้ลูกนำไปแก้ค่าได้
    public float fireRate = 0.5f; 
    public float bulletRange = 100f;
    public float trailSpeed = 100f; 
    public float bulletDamage = 10f;

    [Header("Ammo & Reload")]
    public int maxAmmo = 8;
    public float reloadTime = 1.8f;
    /// <summary>
    /// Start fills this to maxAmmo on every instance, not only the local player.
    /// </summary>
    [SyncVar] public int currentAmmo;
    public bool isReloading = false;

    [Header("UI")]
    public TMPro.TMP_Text ammoText;
    public GameObject reloadUI;         
    public UnityEngine.UI.Slider reloadSlider;

    // protected ทำให้บรรดาปืนลูก (Pistol, Rifle) เรียกใช้ตัวแปรเวลา (nextFireTime) ได้
    protected float nextFireTime = 0f;

    protected virtual void Start() 
    {
        if (isLocalPlayer) 
        {
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();
            
            if (reloadSlider != null) 
            {
                // The slider counts seconds, because Reload writes the elapsed time into its
                // value.
                reloadSlider.maxValue = reloadTime;
                reloadSlider.value = 0f;
            }
            
            if (reloadUI != null) reloadUI.SetActive(false);
        }
        currentAmmo = maxAmmo;
    }

    protected virtual void Update() 
    {
        if (!isLocalPlayer) return;

        UpdateUI();
        HandleShootingAndReload();
    }

    protected virtual void UpdateUI()
    {
        if (ammoText == null) return;
        ammoText.text = isReloading ? "Reloading..." : $"{currentAmmo} / {maxAmmo}";
    }

    protected virtual void HandleShootingAndReload()
    {
        // The isReloading check stops a new coroutine from starting every frame while a reload is
        // already running. The return skips the R key check for that frame.
        if (currentAmmo <= 0 && !isReloading)
        {
            StartCoroutine(Reload());
            return;
        }

        if (Input.GetKeyDown(KeyCode.R) && !isReloading)
        {
            StartCoroutine(Reload());
        }
    }

    protected virtual IEnumerator Reload()
    {
        isReloading = true;

        if (isLocalPlayer && reloadUI != null)
        {
            reloadUI.SetActive(true);
            reloadSlider.value = 0f; 
        }

        float timer = 0f;
        // At 60 fps, a reloadTime of 1.8 lasts about 108 frames.
        while (timer < reloadTime)
        {
            timer += Time.deltaTime;
            if (isLocalPlayer && reloadSlider != null) reloadSlider.value = timer;
            yield return null; 
        }

        currentAmmo = maxAmmo;
        CmdReload();
        isReloading = false;

        if (isLocalPlayer && reloadUI != null) reloadUI.SetActive(false);
    }
    
    [Command]
    protected virtual void CmdShoot() 
    {
        // With a fireRate of 0.5, a shot at t=10 blocks further shots until t=10.5.
        if (currentAmmo <= 0 || Time.time < nextFireTime) return;
        nextFireTime = Time.time + fireRate;
        currentAmmo--;

        Ray ray = new Ray(playerCamera.transform.position, playerCamera.transform.forward);
        RaycastHit hit;
        
        if (Physics.Raycast(ray, out hit, bulletRange)) 
        {
            if (hit.collider.CompareTag("Player")) 
            { 
                hit.collider.GetComponent<Health>().TakeDamage(bulletDamage);
            }
            
            RpcSpawnBulletEffect(hit.point, true);
        } 
        else 
        {
            // On a miss, the trail ends bulletRange units along the camera ray.
            RpcSpawnBulletEffect(ray.GetPoint(bulletRange), false);
        }
    }

    [Command]
    protected virtual void CmdReload()
    {
        currentAmmo = maxAmmo;
    }

    [ClientRpc]
    protected virtual void RpcSpawnBulletEffect(Vector3 endPosition, bool isHit) 
    {
        GameObject trail = Instantiate(bulletTrailPrefab, firePoint.position, Quaternion.identity);
        StartCoroutine(MoveTrail(trail.transform, firePoint.position, endPosition, trailSpeed));
    }

    protected virtual IEnumerator MoveTrail(Transform trail, Vector3 start, Vector3 end, float speed) 
    {
        float distance = Vector3.Distance(start, end);
        // A 50-unit path at a trailSpeed of 100 takes 0.5 seconds.
        float duration = distance / speed;
        float elapsed = 0f;

        while (elapsed < duration) 
        {
            trail.position = Vector3.Lerp(start, end, elapsed / duration);
            elapsed += Time.deltaTime;
            yield return null;
        }

        trail.position = end;
        // Destruction waits for the TrailRenderer's time, so the trail fades before the object is
        // removed.
        Destroy(trail.gameObject, trail.GetComponent<TrailRenderer>().time);
    }
}
