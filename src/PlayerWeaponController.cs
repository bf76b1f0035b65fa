/*
 * The local player picks a weapon with the 1 and 2 keys. The choice goes to the server, which
 * checks the index, stores it in a synced field and tells every client to show only that weapon.
 * Remote players show the stored choice when they start.
 */
using Mirror;
using UnityEngine;

public class PlayerWeaponController : NetworkBehaviour
{
    public WeaponBase[] weapons;
    [SyncVar] private int currentWeaponIndex = 0;

    private void Awake()
    {
        // Every weapon starts hidden until Start or the first RpcSwitchWeapon shows one.
        foreach (WeaponBase weapon in weapons)
        {
            weapon.gameObject.SetActive(false);
        }
    }

    private void Start()
    {
        if (!isLocalPlayer)
        {
            // Another's player shows the weapon the server last chose, also on a late joiner.
            weapons[currentWeaponIndex].gameObject.SetActive(true);
            return;
        }
        SwitchWeapon(0);
    }

    private void Update()
    {
        if (!isLocalPlayer) return;

        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            SwitchWeapon(0);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha2))
        {
            // Pressing 2 needs at least two entries in weapons, otherwise the server ignores it.
            SwitchWeapon(1);
        }
    }

    [Client]
    private void SwitchWeapon(int index)
    {
        CmdSwitchWeapon(index);
    }

    [Command]
    private void CmdSwitchWeapon(int index)
    {
        // The index comes from the client, so it is bounds-checked, and an out-of-range value is
        // dropped without any switch.
        if (weapons == null || index < 0 || index >= weapons.Length) return;
        currentWeaponIndex = index;
        RpcSwitchWeapon(index);
    }

    [ClientRpc]
    private void RpcSwitchWeapon(int index)
    {
        foreach (WeaponBase weapon in weapons)
        {
            weapon.gameObject.SetActive(false);
        }
        weapons[index].gameObject.SetActive(true);
        currentWeaponIndex = index;
    }
}
