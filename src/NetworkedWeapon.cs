/*
 * Syncs a weapon's rotation and visibility over the network. The owning client sends its rotation
 * to the server every frame, and the server stores it in a synced field that other clients apply.
 */
using Mirror;
using UnityEngine;

public class NetworkedWeapon : NetworkBehaviour
{
    [SyncVar] private Quaternion syncWeaponRotation;
    [SyncVar] private bool syncIsActive;

    [SerializeField] private Transform weaponTransform;
    [SerializeField] private GameObject weaponModel;

    private void Update()
    {
        if (isLocalPlayer)
        {
            CmdUpdateWeaponRotation(weaponTransform.rotation);
        }
        else
        {
            weaponTransform.rotation = syncWeaponRotation;
        }
    }

    [Command]
    private void CmdUpdateWeaponRotation(Quaternion rotation)
    {
        syncWeaponRotation = rotation;
    }

    public void SetActive(bool active)
    {
        weaponModel.SetActive(active);

        // Only the server can write SyncVars and send ClientRpcs, so a client only changes its own
        // model here.
        if (isServer)
        {
            syncIsActive = active;
            RpcSetActive(active);
        }
    }

    [ClientRpc]
    private void RpcSetActive(bool active)
    {
        if (!isLocalPlayer) // Skip self
        {
            weaponModel.SetActive(active);
        }
    }
}
