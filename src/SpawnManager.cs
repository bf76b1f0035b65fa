/*
 * Runs on the server. It waits until at least one spawned networked object has a client
 * connection, then freezes those players on every client. Next it places each player at a spawn
 * point and shows a five-second countdown on all clients before unfreezing them. Players and spawn
 * points are paired by index, so any players beyond the number of spawn points keep their
 * position. Each teleport sets the transform on the server and sends the owning client the same
 * pose, with the CharacterController disabled around the move.
 */
using UnityEngine;
using Mirror;
using System.Collections;
using TMPro;
using System.Collections.Generic;

public class SpawnManager : NetworkBehaviour
{
    /// <summary>
    /// Rebuilt on each scan from every spawned identity that has a client connection, not kept up
    /// to date as players join.
    /// </summary>
    public List<NetworkIdentity> allPlayers = new List<NetworkIdentity>(); // Список всех игроков
    public Transform[] spawnPoints;
    private const int countdownTime = 5;
    public TMP_Text countdownText;

    public override void OnStartServer()
    {
        base.OnStartServer();
        StartCoroutine(WaitForPlayersAndTeleport());
    }

    private IEnumerator WaitForPlayersAndTeleport()
    {
        // Polls every 0.1 s; with a threshold of 1, it goes on as soon as one client-owned object
        // exists.
        while (allPlayers.Count < 1)
        {
            // The list is cleared before each scan so no identity is added twice.
            allPlayers.Clear();
            foreach (var identity in NetworkServer.spawned.Values)
            {
                if (identity != null && identity.connectionToClient != null)
                {
                    allPlayers.Add(identity);
                }
            }

            Debug.Log($"Текущие игроки: {allPlayers.Count}. Ожидание подключения...");
            yield return new WaitForSeconds(0.1f);
        }

        StartCoroutine(StartCountdown());
    }

    IEnumerator StartCountdown()
    {
        // Only players that will get a spawn point are frozen; with 4 players and 3 points, the
        // first 3 are frozen.
        int count = Mathf.Min(allPlayers.Count, spawnPoints.Length);
        // GetRange copies the entries, so the rebuild of allPlayers in FindAndTeleportPlayers does
        // not change who gets unfrozen later.
        List<NetworkIdentity> frozen = allPlayers.GetRange(0, count);
        for(int i = 0; i < count; i++){
            RpcSetMovement(frozen[i], false);
        }
        // Rebuilds allPlayers, so players that joined since the freeze are teleported but stay
        // movable; the loop at the end re-enables the frozen ones.
        FindAndTeleportPlayers();
        // Shows 5, 4, 3, 2, 1 one second apart, about five seconds in all.
        for (int i = countdownTime; i > 0; i--)
        {
            RpcShowCountdown(i);
            yield return new WaitForSeconds(1f);
        }
        RpcHideCountdown();
        for(int i = 0; i < count; i++){
            RpcSetMovement(frozen[i], true);
        }
    }

    // Movement and the countdown run on each client, so both are set there.
    [ClientRpc]
    private void RpcSetMovement(NetworkIdentity player, bool canMove)
    {
        // Disabling the controller stops its Update, so input, gravity and mouse look stop for
        // that player on the client.
        player.GetComponent<MultiplayerPlayerController>().enabled = canMove;
    }

    [ClientRpc]
    private void RpcShowCountdown(int seconds)
    {
        countdownText.text = seconds.ToString();
    }

    [ClientRpc]
    private void RpcHideCountdown()
    {
        // RpcShowCountdown only sets the text, so once hidden the countdown stays hidden.
        countdownText.gameObject.SetActive(false);
    }
    [Server]
    public void FindAndTeleportPlayers()
    {
        Debug.Log("FindAndTeleportPlayers");
        allPlayers.Clear();
        foreach (var identity in NetworkServer.spawned.Values)
        {
            if (identity != null && identity.connectionToClient != null)
            {
                allPlayers.Add(identity);
            }
        }

        Debug.Log($"Найдено игроков: {allPlayers.Count}");

        // Without spawn points, nobody is moved.
        if (spawnPoints == null || spawnPoints.Length == 0)
        {
            Debug.LogWarning("SpawnManager: нет точек спавна!");
            return;
        }

        int count = Mathf.Min(allPlayers.Count, spawnPoints.Length);
        for (int i = 0; i < count; i++)
        {
            ServerTeleportPlayer(allPlayers[i], spawnPoints[i]);
        }

        if (allPlayers.Count > spawnPoints.Length)
        {
            Debug.LogWarning($"SpawnManager: игроков ({allPlayers.Count}) больше, чем точек спавна ({spawnPoints.Length}). Остальные игроки не телепортированы.");
        }
    }

    [Server]
    private void ServerTeleportPlayer(NetworkIdentity playerIdentity, Transform spawnPoint)
    {
        Debug.Log($"ServerTeleportPlayer for {playerIdentity.netId}");
        if (playerIdentity == null || spawnPoint == null)
        {
            return;
        }

        // An enabled CharacterController would override a direct change of transform, so it is
        // turned off for the move.
        playerIdentity.GetComponent<CharacterController>().enabled = false;
        playerIdentity.transform.position = spawnPoint.position;
        playerIdentity.transform.rotation = spawnPoint.rotation;
        playerIdentity.GetComponent<CharacterController>().enabled = true;

        // The player's movement runs on its owning client, so that client is sent the same pose
        // too.
        if (playerIdentity.connectionToClient != null)
        {
            TargetTeleportPlayer(playerIdentity.connectionToClient, spawnPoint.position, spawnPoint.rotation);
        }
    }

    [TargetRpc]
    private void TargetTeleportPlayer(NetworkConnection target, Vector3 position, Quaternion rotation)
    {
        Debug.Log("TargetTeleportPlayer (client side)");
        // A TargetRpc is delivered only to the target connection, which is the player's owner, so
        // the receiving client's own player is the one moved.
        NetworkIdentity identity = NetworkClient.connection?.identity;

        if (identity != null)
        {
            identity.gameObject.GetComponent<CharacterController>().enabled = false;
            identity.transform.position = position;
            identity.transform.rotation = rotation;
            identity.gameObject.GetComponent<CharacterController>().enabled = true;
        }
        else
        {
            Debug.LogWarning("TargetTeleportPlayer: локальная identity ещё недоступна на клиенте.");
        }
    }
}
