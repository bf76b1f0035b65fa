/*
 * Keeps a player's health on the server and copies it to clients through a synchronized field,
 * whose change hook refreshes the on-screen number for the owning player. Damage goes through
 * TakeDamage, either directly or frame by frame from a burn coroutine started by ServerApplyBurn.
 * When health falls to zero, it is clamped and a death message goes to every client.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using Mirror;

public class Health : NetworkBehaviour
{
    [SerializeField] private float maxHealth = 100f;
    [SyncVar(hook = nameof(OnHealthChanged))]
    public float currentHealth;
    [SerializeField] TMP_Text healthText;

    private Coroutine burnCoroutine;
    private Coroutine stunCoroutine;

    void Start()
    {
        // Only the server sets it; clients keep the value they received.
        if (isServer) currentHealth = maxHealth;
        UpdateHealthText(currentHealth);
    }

    [Server]
    public void ServerApplyBurn(float dps, float duration)
    {
        // A new burn replaces the running one instead of stacking, so its duration starts over.
        if (burnCoroutine != null)
        {
            StopCoroutine(burnCoroutine);
        }
        burnCoroutine = StartCoroutine(BurnCoroutine(dps, duration));
    }

    [Server]
    private IEnumerator BurnCoroutine(float dps, float duration)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Damage is scaled by frame time, so the total is about dps × duration at any frame
            // rate; for example, 10 dps for 3 s deals about 30.
            TakeDamage(dps * Time.deltaTime);
            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    public void TakeDamage(float amount)
    {
        // Clients return here; a server change reaches them through the SyncVar.
        if (!isServer) return;

        currentHealth -= amount;

        if (currentHealth <= 0)
        {
            currentHealth = 0;
            RpcDie();
        }
        healthText.text = currentHealth.ToString();
    }

    void OnHealthChanged(float oldValue, float newValue)
    {
        // The hook runs on clients, and only the owning player's view updates its text.
        if (isLocalPlayer)
        {
            UpdateHealthText(newValue);
        }
    }

    void UpdateHealthText(float value)
    {
        if (healthText != null)
        {
            healthText.text = value.ToString("F0");
        }
    }

    [ClientRpc]
    void RpcDie()
    {
        Debug.Log("Player died!");
    }
}
