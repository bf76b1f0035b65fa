// The start: does the Unity editor's part. It loads a scene, builds its fixed objects, and each
// player and lobby row as their prefabs would be, then plays the scene from standard input:
//   dotnet run -- Game|Lobby|StressTest < input.txt   (the lines are described in README.md)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Holds what Load builds and Line adds, so that later input lines and Screen can reach it; Load
/// resets all five fields for each scene.
/// </summary>
public static class Example
{
    /// <summary>
    /// Players in the order they were spawned, which is also the order Screen prints them.
    /// </summary>
    public static readonly List<GameObject> players = new List<GameObject>();
    /// <summary>
    /// Lobby rows, one per Steam id; a row's ConnectionID is its index here when it was made.
    /// </summary>
    public static readonly List<PlayerListItem> rows = new List<PlayerListItem>();
    public static SpawnManager spawnManager;
    public static StressTest stressTest;
    /// <summary>
    /// One trail prefab shared by every weapon of every player in the scene; Load drops it so the
    /// next scene makes its own.
    /// </summary>
    static GameObject bulletTrail;

    static void Main(string[] args)
    {
        // The scene is the first argument, "Game" when none is given.
        Load(args.Length > 0 ? args[0] : "Game");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // A failing line is reported and reading goes on, but what the line did before it
            // failed stays: "spawnpoint 1 2" leaves a SpawnPoint object in the scene that never
            // reaches spawnPoints, because the missing yaw throws after Child has made it.
            try { Console.Write(Line(line)); }
            catch (Exception e) { Console.Error.WriteLine($"cannot read \"{line}\": {e.GetBaseException().Message}"); }
        }
    }

    // Loads the scene clean and builds its fixed objects.
    public static void Load(string scene)
    {
        // LoadScene removes every object first, calling OnDestroy on the awoken behaviours, before
        // the network and Steam state they may use is cleared.
        SceneManager.LoadScene(scene);
        // This also gives the host a fresh connection with no identity, so the new scene may spawn
        // its own local player.
        NetworkServer.Shutdown();
        SteamAPI.Shutdown();
        // Held buttons and axes from the last scene do not carry into the first frame of this one.
        Input.Set(new string[0], new Dictionary<string, float>());
        players.Clear();
        rows.Clear();
        spawnManager = null;
        stressTest = null;
        bulletTrail = null;
        if (scene == "Game")
        {
            var manager = new GameObject("SpawnManager");
            // NetworkServer.Spawn reads this NetworkIdentity to give the object its netId, so the
            // component must be there before the call.
            manager.AddComponent<NetworkIdentity>();
            spawnManager = manager.AddComponent<SpawnManager>();
            // Starts empty; each "spawnpoint" line appends one.
            spawnManager.spawnPoints = new Transform[0];
            spawnManager.countdownText = Text("CountdownText", null);
            // The first object spawned after Shutdown, so it gets netId 1, and its OnStartServer
            // runs here, before any frame.
            NetworkServer.Spawn(manager);
        }
        else if (scene == "StressTest")
        {
            stressTest = new GameObject("StressTest").AddComponent<StressTest>();
            // An inactive object with no components, so frames and raycasts pass it over.
            stressTest.objectPrefab = Prefab("Cube");
            stressTest.fpsText = Text("FpsText", null);
            stressTest.objectCountText = Text("ObjectCountText", null);
        }
    }

    // Reads one line of input; after frames, returns what the screen shows.
    public static string Line(string line)
    {
        // Empty words are dropped, so extra spaces do no harm; a blank line runs no frame and
        // prints nothing.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        switch (w[0])
        {
            case "spawnpoint":
                // Only in the Game scene: elsewhere spawnManager is null and the line fails once
                // the point has been made.
                GameObject point = Child("SpawnPoint", null, new Vector3(float.Parse(w[1]), 0, float.Parse(w[2])));
                point.transform.rotation = Quaternion.Euler(0, float.Parse(w[3]), 0);
                spawnManager.spawnPoints = spawnManager.spawnPoints.Append(point.transform).ToArray();
                return "";
            case "player":
                // && binds before ||: the line is refused when the kind is neither word, or when
                // it is "local" and the host's connection already owns a player; any number of
                // remote players may join.
                if (w[1] != "local" && w[1] != "remote" || w[1] == "local" && NetworkClient.connection.identity != null)
                    throw new FormatException("a local player, once, or a remote one");
                Player(w[1] == "local", float.Parse(w[2]), float.Parse(w[3]), float.Parse(w[4]));
                return "";
            case "member":
                // bool.Parse ignores case, so "True" and "false" both work; the name cannot hold a
                // space, as the line is split on spaces.
                Member(ulong.Parse(w[1]), w[2], bool.Parse(w[3]), w.Length > 4 ? w[4] : null);
                return "";
            default:
                // Any other first word must be a frame count, so a mistyped command fails here and
                // runs no frame.
                int frames = int.Parse(w[0]);
                // "Mouse_X=2.5" gives axis "Mouse X" the value 2.5; the same axis twice in one
                // line makes ToDictionary throw before the input is set or any frame runs.
                var axes = w.Skip(1).Where(i => i.Contains('=')).ToDictionary(i => i.Split('=')[0].Replace('_', ' '), i => float.Parse(i.Split('=')[1]));
                // The words without '=' are held from the next frame on, so a button held on this
                // line and not on the last is "down" only on this line's first frame.
                Input.Set(w.Skip(1).Where(i => !i.Contains('=')), axes);
                for (int i = 0; i < frames; i++)
                {
                    Engine.Frame();
                    // Avatars requested during the frame's updates are handed to their handlers
                    // right after it, before the next frame.
                    SteamAPI.RunCallbacks();
                }
                return Screen();
        }
    }

    // The player prefab, placed and spawned for the host's own connection or a new remote client's.
    static void Player(bool local, float x, float z, float yaw)
    {
        // Numbered by the players already made: the third one is "Player 3 (local)" or "Player 3
        // (remote)".
        var root = new GameObject($"Player {players.Count + 1} ({(local ? "local" : "remote")})") { tag = "Player" };
        root.AddComponent<NetworkIdentity>();
        var body = root.AddComponent<CharacterController>();
        body.radius = 0.5f;
        body.height = 2f;
        // With height 2 and center at y 1 the capsule's bottom is the root's own y, so Move holds
        // the root on the floor at y = 0.
        body.center = new Vector3(0, 1, 0);
        var controller = root.AddComponent<MultiplayerPlayerController>();
        var health = root.AddComponent<Health>();
        var weapons = root.AddComponent<PlayerWeaponController>();
        var networkedWeapon = root.AddComponent<NetworkedWeapon>();

        GameObject cameraHolder = Child("CameraHolder", root, new Vector3(0, 1.6f, 0));
        var camera = Child("Camera", cameraHolder, new Vector3()).AddComponent<Camera>();
        // Under the camera, so the weapons turn with the camera's pitch as well as the body's yaw.
        GameObject weaponHolder = Child("WeaponHolder", camera.gameObject, new Vector3(0.3f, -0.3f, 0.5f));
        GameObject hud = Child("UI", root, new Vector3());
        TMP_Text ammoText = Text("AmmoText", hud);
        GameObject reloadUI = Child("ReloadUI", hud, new Vector3());
        var reloadSlider = reloadUI.AddComponent<Slider>();
        if (bulletTrail == null)
        {
            bulletTrail = Prefab("BulletTrail");
            bulletTrail.AddComponent<TrailRenderer>().time = 0.1f;
        }
        // Pistol first, then BurnPistol; Screen shows the first whose object is active.
        weapons.weapons = new WeaponBase[] { Weapon<Pistol>(weaponHolder), Weapon<BurnPistol>(weaponHolder) };
        // Both weapons share this player's one ammo text, reload panel and slider.
        foreach (WeaponBase weapon in weapons.weapons)
        {
            weapon.bulletTrailPrefab = bulletTrail;
            weapon.playerCamera = camera;
            weapon.ammoText = ammoText;
            weapon.reloadUI = reloadUI;
            weapon.reloadSlider = reloadSlider;
        }

        controller.playerCamera = camera.gameObject;
        controller.cameraHolder = cameraHolder.transform;
        controller.jumpForce = 0.25f;
        controller.gravity = -30f;
        controller.characterController = body;
        controller.UI = hud;
        controller.playerModel = Child("Model", root, new Vector3());
        controller.networkedWeapon = networkedWeapon;
        // The name must match a private field declared on that very class, or Field gives null and
        // SetValue throws.
        Serialize(health, "healthText", Text("HealthText", hud));
        Serialize(networkedWeapon, "weaponTransform", weaponHolder.transform);
        Serialize(networkedWeapon, "weaponModel", weaponHolder);

        // Placed before Spawn, so OnStartServer already finds the player at its spot.
        root.transform.position = new Vector3(x, 0, z);
        root.transform.rotation = Quaternion.Euler(0, yaw, 0);
        // Spawn sets the owner connection's identity, so the host's player answers isLocalPlayer
        // and a remote one, with a connection of its own, does not; it also records every SyncVar
        // and calls OnStartServer on each NetworkBehaviour under the root.
        NetworkServer.Spawn(root, local ? NetworkClient.connection : new NetworkConnection());
        players.Add(root);
    }

    // Each weapon stands on an object of its own under the weapon holder, with a fire point child.
    static T Weapon<T>(GameObject holder) where T : WeaponBase, new()
    {
        // Named after the weapon's class, the name Screen prints.
        var weapon = Child(typeof(T).Name, holder, new Vector3()).AddComponent<T>();
        weapon.firePoint = Child("FirePoint", weapon.gameObject, new Vector3(0, 0.1f, 0.3f)).transform;
        return weapon;
    }

    // Gives Steam the user's avatar (WxH:RRGGBBAA, one colour) and adds the lobby row as the lobby's
    // list adds it, or refreshes the row that is there.
    static void Member(ulong steamId, string name, bool ready, string avatar)
    {
        if (avatar != null)
        {
            // "2x2:FF0000FF" gives a size of 2 by 2 and one 4-byte pixel, repeated 4 times into 16
            // bytes; no ':' or an odd or non-hex colour throws.
            int[] size = avatar.Split(':')[0].Split('x').Select(int.Parse).ToArray();
            byte[] pixel = Convert.FromHexString(avatar.Split(':')[1]);
            // Given to Steam before the row is made or refreshed, so SetPlayerValues can already
            // ask for it.
            SteamFriends.SetLargeFriendAvatar((CSteamID)steamId, size[0], size[1], Enumerable.Repeat(pixel, size[0] * size[1]).SelectMany(p => p).ToArray());
        }
        // A second line for the same Steam id refreshes that row instead of adding one.
        PlayerListItem row = rows.Find(r => r.PlayerSteamID == steamId);
        if (row == null)
        {
            row = new GameObject("PlayerListItem").AddComponent<PlayerListItem>();
            row.PlayerNameText = Text("PlayerNameText", row.gameObject);
            row.PLayerReadyText = Text("PlayerReadyText", row.gameObject);
            row.PlayerIcon = Child("PlayerIcon", row.gameObject, new Vector3()).AddComponent<RawImage>();
            row.ConnectionID = rows.Count;
            rows.Add(row);
        }
        // All three values are set before SetPlayerValues, which fills the row's texts from them.
        row.PlayerName = name;
        row.PlayerSteamID = steamId;
        row.Ready = ready;
        row.SetPlayerValues();
    }

    public static string Screen()
    {
        var screen = new StringBuilder();
        foreach (GameObject p in players)
        {
            var controller = p.GetComponent<MultiplayerPlayerController>();
            var health = p.GetComponent<Health>();
            // None active gives "no weapon".
            WeaponBase weapon = p.GetComponent<PlayerWeaponController>().weapons.FirstOrDefault(w => w.gameObject.activeSelf);
            screen.Append($"{p.name}: at {p.transform.position}, looking {controller.playerCamera.transform.forward}, ");
            screen.Append($"health {health.currentHealth} \"{((TMP_Text)Field(health, "healthText").GetValue(health)).text}\", ");
            screen.Append(weapon == null ? "no weapon" : weapon.gameObject.name);
            // The ammo text and reload panel are shown only while they and all their parents are
            // active.
            if (weapon != null && weapon.ammoText.gameObject.activeInHierarchy) screen.Append($" \"{weapon.ammoText.text}\"");
            if (weapon != null && weapon.reloadUI.activeInHierarchy) screen.Append($", reloading {weapon.reloadSlider.value:F2}/{weapon.reloadSlider.maxValue:F2}");
            screen.AppendLine();
        }
        // The countdown prints only while its text object is active, and never outside the Game
        // scene.
        if (spawnManager != null && spawnManager.countdownText.gameObject.activeSelf)
            screen.AppendLine($"countdown \"{spawnManager.countdownText.text}\"");
        foreach (PlayerListItem row in rows)
            screen.AppendLine($"{row.PlayerNameText.text}: \"{row.PLayerReadyText.text}\" {row.PLayerReadyText.color}, avatar "
                + (row.PlayerIcon.texture is Texture t ? $"{t.width}x{t.height}" : "none"));
        return screen.ToString();
    }

    static GameObject Child(string name, GameObject parent, Vector3 localPosition)
    {
        var child = new GameObject(name);
        // A null parent leaves the object at the root; the parent is set first so that
        // localPosition is then the offset from it.
        child.transform.parent = parent?.transform;
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// The text starts null, which Screen prints as "".
    /// </summary>
    static TMP_Text Text(string name, GameObject parent) => Child(name, parent, new Vector3()).AddComponent<TMP_Text>();

    // A prefab is kept out of play, inactive; its instances are active.
    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        // Inactive, Engine.Frame runs none of its behaviours and FindObjectsOfType does not see
        // it.
        prefab.SetActive(false);
        return prefab;
    }

    // Sets a private [SerializeField] field as Unity's serializer does.
    static void Serialize(object target, string field, object value) => Field(target, field).SetValue(target, value);

    /// <summary>
    /// Private fields declared on a base class are not found this way and give null.
    /// </summary>
    static FieldInfo Field(object target, string field) => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
}
