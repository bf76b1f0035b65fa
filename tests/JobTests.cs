/*
 * Drives the example's scenes frame by frame through scripted lines and checks movement, firing,
 * reloading, health, weapon switching, spawning, lobby rows and the stress test. Play points the
 * console at a shared log, sets a fixed frame time and loads a scene. Then feeds the remaining
 * lines to Example.Line and joins what each returns. The log, the frame time and the console are
 * process-wide, so the assembly attribute runs the tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a scene of the example with fixed frame times, as a user's input would.
public class JobTests
{
    /// <summary>
    /// Shared by every test; Play clears it, so only messages printed since the last Play can be
    /// asserted.
    /// </summary>
    static readonly StringWriter log = new StringWriter();

    static string Play(string scene, float frameTime, params string[] lines)
    {
        // Set on every call so console output lands in the log even if something else redirected
        // it in between.
        Console.SetOut(log);
        log.GetStringBuilder().Clear();
        // Unity then advances game time by exactly this step per frame, so frame counts convert to
        // seconds; at 0.05, 20 frames are 1 s.
        Time.captureDeltaTime = frameTime;
        Example.Load(scene);
        return Then(lines);
    }

    /// <summary>
    /// Returns the joined screen text, which the lobby tests search for row contents.
    /// </summary>
    static string Then(params string[] lines) => string.Concat(lines.Select(Example.Line));

    // The remote player goes to the point at the origin, the local one to the point 10 m ahead,
    // facing it or away; 110 more frames end the countdown.
    static void Duel(bool facing, params string[] lines) =>
        Play("Game", 0.05f, new[] { "spawnpoint 0 0 0", $"spawnpoint 0 10 {(facing ? 180 : 0)}", "player remote 5 5 0", "player local -5 5 0", "6" }.Concat(lines).ToArray());

    /// <summary>
    /// Indices follow the order of the player lines in Duel: the remote player is listed first and
    /// the local one second.
    /// </summary>
    static GameObject Remote => Example.players[0];
    static GameObject Local => Example.players[1];
    static T Of<T>(GameObject player) => player.GetComponent<T>();
    /// <summary>
    /// Looks only at fields declared non-public on the target's runtime type; a wrong name makes
    /// GetField return null, and the call then throws.
    /// </summary>
    static object Private(object target, string field) => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    static string HealthText(GameObject player) => ((TMP_Text)Private(Of<Health>(player), "healthText")).text;
    static WeaponBase Weapon(int index) => Of<PlayerWeaponController>(Local).weapons[index];
    static GameObject[] Named(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();

    [Fact]
    public void Movement_WalksTurnsAndLooks()
    {
        // At 12 m/s, 10 frames of 0.05 s (0.5 s) carry the local player 6 m from z 10 to z 4,
        // toward the origin.
        Duel(true, "110", "10 Vertical=1", "1 Mouse_X=9 Mouse_Y=-20");
        Assert.Equal(4f, Local.transform.position.z, 2);
        Assert.Equal(-1f, Local.transform.forward.x, 2);
        Assert.Equal(-1f, Of<MultiplayerPlayerController>(Local).playerCamera.transform.forward.y, 2);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Of<MultiplayerPlayerController>(Local).playerModel.activeSelf);
        Assert.False(Of<MultiplayerPlayerController>(Remote).playerCamera.activeSelf);
    }

    [Fact]
    public void Movement_BunnyHopNeedsGroundAndTheWindow()
    {
        Duel(true, "110");
        // From here each frame is 0.02 s, so the jump timings below are counted in these shorter
        // frames.
        Time.captureDeltaTime = 0.02f;
        var controller = Of<MultiplayerPlayerController>(Local);
        // A second jump 3 frames after the first lands inside the hop window and starts a combo.
        Then("1 Jump", "3", "1 Jump");
        Assert.Equal(1, controller.hopCombo);
        Then("10", "1 Jump");
        Assert.Equal(16f, controller.currentMoveSpeed);
        // 20 frames without a jump let the combo lapse; speed falls back to the base 12 and the
        // player is back at ground height.
        Then("20");
        Assert.Equal(0, controller.hopCombo);
        Assert.Equal(12f, controller.currentMoveSpeed);
        Assert.Equal(0f, Local.transform.position.y, 3);
    }

    [Fact]
    public void Movement_NoInputOutsideTheGameScene()
    {
        // In the Lobby scene, a forward key held for 10 frames must not move the player at all.
        Play("Lobby", 0.05f, "player local 0 0 0", "10 Vertical=1");
        Assert.Equal(0f, Example.players[0].transform.position.z);
        Assert.False(Of<MultiplayerPlayerController>(Example.players[0]).UI.activeSelf);
    }

    [Fact]
    public void Pistol_HitDamagesAndLeavesATrail()
    {
        // 12 frames of holding fire spend 2 of the 8 rounds and take 20 health from the remote
        // player.
        Duel(true, "12 Fire1");
        Assert.Equal(80f, Of<Health>(Remote).currentHealth);
        Assert.Equal(6, Weapon(0).currentAmmo);
        Assert.Single(Named("BulletTrail(Clone)"));
        // 4 frames (0.2 s) are enough for the trail to be removed.
        Then("4");
        Assert.Empty(Named("BulletTrail(Clone)"));
    }

    [Fact]
    public void Firing_AMissSpendsAmmoOfEitherPistol()
    {
        Duel(false, "1 Fire1", "21");
        Assert.Equal(7, Weapon(0).currentAmmo);
        // Facing away, the shot misses and the trail ends near z 110, about 100 m past the shooter
        // at z 10.
        Assert.Equal(109.94f, Named("BulletTrail(Clone)").Single().transform.position.z, 2);
        Then("1 Alpha2", "1 Fire1");
        Assert.Equal(7, Weapon(1).currentAmmo);
        Assert.Equal(100f, Of<Health>(Remote).currentHealth);
    }

    [Fact]
    public void BurnPistol_HitBurnsForItsDuration()
    {
        Duel(true, "1 Alpha2", "1 Fire1");
        // The first frame after the hit leaves 89.6; the following 80 frames (4 s) of burning
        // bring it to about 66.
        Assert.Equal(89.6f, Of<Health>(Remote).currentHealth, 2);
        Then("80");
        Assert.Equal(66f, Of<Health>(Remote).currentHealth, 0);
    }

    [Fact]
    public void BurnPistol_ANewBurnReplacesTheRunningOne()
    {
        // With repeated hits, each new burn replaces the running one, so 12 frames of fire and 100
        // frames of waiting end at about 52.
        Duel(true, "1 Alpha2", "12 Fire1", "100");
        Assert.Equal(52f, Of<Health>(Remote).currentHealth, 0);
    }

    [Fact]
    public void Reload_ByHandFillsTheMagazine()
    {
        Duel(true, "1 Fire1", "2 R");
        Assert.Equal("Reloading...", Weapon(0).ammoText.text);
        // The slider reads 0.1 after 2 frames, which is 0.1 s of reloading.
        Assert.Equal(0.1f, Weapon(0).reloadSlider.value, 3);
        Then("40");
        Assert.Equal("8 / 8", Weapon(0).ammoText.text);
        Assert.False(Weapon(0).reloadUI.activeSelf);
    }

    [Fact]
    public void Reload_StartsByItselfAtZeroAndHoldsFire()
    {
        // After 80 frames (4 s) of holding fire the magazine is empty, and reloading starts
        // without pressing R.
        Duel(true, "80 Fire1");
        Assert.True(Weapon(0).isReloading);
        Then("20 Fire1");
        // While the reload runs, firing does nothing; the remote ends at 20 health.
        Assert.Equal(20f, Of<Health>(Remote).currentHealth);
    }

    [Fact]
    public void Health_LocalTextFollowsTheHookWithoutDecimals()
    {
        Duel(true);
        Of<Health>(Local).TakeDamage(12.4f);
        Of<Health>(Remote).TakeDamage(12.4f);
        Then("1");
        // The local player's text shows 87.6 without decimals, as 88, while the remote shows the
        // exact value.
        Assert.Equal("88", HealthText(Local));
        Assert.Equal("87.6", HealthText(Remote));
    }

    [Fact]
    public void Health_StaysAtZeroAndDiesAtEachHit()
    {
        Duel(true);
        Of<Health>(Remote).TakeDamage(60);
        // A single hit of 60 leaves health above zero, so nothing is printed yet.
        Assert.DoesNotContain("Player died!", log.ToString());
        Of<Health>(Remote).TakeDamage(60);
        Of<Health>(Remote).TakeDamage(10);
        Assert.Equal(0f, Of<Health>(Remote).currentHealth);
        Assert.Equal("0", HealthText(Remote));
        // The second and the third hit both reach zero, so the death message is printed twice even
        // though health is already at zero.
        Assert.Equal(2, log.ToString().Split("Player died!").Length - 1);
    }

    [Fact]
    public void WeaponSwitch_KeysShowOneWeaponAndBadIndexIsDropped()
    {
        Duel(true);
        Assert.True(Weapon(0).gameObject.activeSelf);
        Assert.True(Of<PlayerWeaponController>(Remote).weapons[0].gameObject.activeSelf);
        Then("1 Alpha2");
        Assert.False(Weapon(0).gameObject.activeSelf);
        Assert.True(Weapon(1).gameObject.activeSelf);
        // Index 2 is called directly; weapon 1 stays the active one afterwards.
        typeof(PlayerWeaponController).GetMethod("CmdSwitchWeapon", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Of<PlayerWeaponController>(Local), new object[] { 2 });
        Assert.True(Weapon(1).gameObject.activeSelf);
    }

    [Fact]
    public void NetworkedWeapon_SyncsRotationAndShowsTheModel()
    {
        Duel(true, "110", "1 Mouse_X=9");
        NetworkedWeapon local = Of<NetworkedWeapon>(Local), remote = Of<NetworkedWeapon>(Remote);
        var holder = (Transform)Private(local, "weaponTransform");
        Assert.Equal(holder.forward.x, ((Quaternion)Private(local, "syncWeaponRotation") * new Vector3(0, 0, 1)).x, 3);
        // Euler(0, 90, 0) turns the forward vector (0,0,1) to (1,0,0), so after one frame the
        // remote holder's forward.x should read 1.
        typeof(NetworkedWeapon).GetField("syncWeaponRotation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(remote, Quaternion.Euler(0, 90, 0));
        Then("1");
        Assert.Equal(1f, ((Transform)Private(remote, "weaponTransform")).forward.x, 3);
        local.SetActive(false);
        Assert.False(holder.gameObject.activeSelf);
        Assert.False((bool)Private(local, "syncIsActive"));
    }

    [Fact]
    public void SpawnCountdown_FreezesPlacesCountsAndFrees()
    {
        Duel(true);
        // The facing duel's spawn point at (0,10) with yaw 180 places the local player at z 10 and
        // the remote at the origin.
        Assert.Equal("(0.00, 0.00, 10.00)", Local.transform.position.ToString());
        Assert.Equal("(0.00, 0.00, 0.00)", Remote.transform.position.ToString());
        Assert.Equal("5", Example.spawnManager.countdownText.text);
        Assert.False(Of<MultiplayerPlayerController>(Local).enabled);
        Then("20");
        // 20 frames at 0.05 s make one second, so the countdown shows 4 instead of 5.
        Assert.Equal("4", Example.spawnManager.countdownText.text);
        Then("80");
        Assert.False(Example.spawnManager.countdownText.gameObject.activeSelf);
        Assert.True(Of<MultiplayerPlayerController>(Local).enabled);
    }

    [Fact]
    public void SpawnCountdown_WarnsWithoutPointsOrWithTooFew()
    {
        // With no spawn points, the player keeps its own position at x 3.
        Play("Game", 0.05f, "player local 3 3 0", "6");
        Assert.Contains("нет точек спавна", log.ToString());
        Assert.Equal(3f, Example.players[0].transform.position.x);
        // One point for two players: the first player moves to it, while the second stays at x 7
        // but is still enabled.
        Play("Game", 0.05f, "spawnpoint 0 0 0", "player local 3 3 0", "player remote 7 7 0", "6");
        Assert.Contains("больше, чем точек спавна", log.ToString());
        Assert.Equal(0f, Example.players[0].transform.position.x);
        Assert.Equal(7f, Example.players[1].transform.position.x);
        Assert.True(Of<MultiplayerPlayerController>(Example.players[1]).enabled);
    }

    [Fact]
    public void LobbyRow_ShowsNameReadyAndItsOwnAvatarAFrameLater()
    {
        // Each member line gives id, name, ready flag and an optional WxH:RGBA avatar; frame 0
        // shows the rows before any avatar arrives.
        string screen = Play("Lobby", 0.05f, "member 1 Alice true 2x2:FF0000FF", "member 2 Bob false 3x1:00FF00FF", "member 3 Carol false", "0");
        Assert.Contains("Alice: \"Готов\" RGBA(0.000, 1.000, 0.000, 1.000), avatar none", screen);
        Assert.Contains("Bob: \"Похуй\" RGBA(1.000, 0.000, 0.000, 1.000), avatar none", screen);
        screen = Then("1");
        Assert.Contains("Alice: \"Готов\" RGBA(0.000, 1.000, 0.000, 1.000), avatar 2x2", screen);
        Assert.Contains("Bob: \"Похуй\" RGBA(1.000, 0.000, 0.000, 1.000), avatar 3x1", screen);
        Assert.Contains("Carol: \"Похуй\" RGBA(1.000, 0.000, 0.000, 1.000), avatar none", screen);
    }

    [Fact]
    public void LobbyRow_CachedAvatarAtOnceAndFetchedOnce()
    {
        Play("Lobby", 0.05f);
        // The avatar for id 1 is stored and requested, and callbacks are run before the row
        // exists, so the row can take it from a cache.
        SteamFriends.SetLargeFriendAvatar((CSteamID)1UL, 2, 2, new byte[16]);
        SteamFriends.GetLargeFriendAvatar((CSteamID)1UL);
        SteamAPI.RunCallbacks();
        Assert.Contains("avatar 2x2", Then("member 1 Alice true", "0"));
        Texture avatar = Example.rows[0].PlayerIcon.texture;
        Assert.Contains("Alice: \"Похуй\"", Then("member 1 Alice false", "1"));
        // The same texture object is kept after the row refreshes, so the avatar is not fetched
        // again.
        Assert.Same(avatar, Example.rows[0].PlayerIcon.texture);
    }

    [Fact]
    public void StressTest_AddsBatchesAndReports()
    {
        // With 0.5 s frames, one frame adds a batch of 10 cubes on the y 0 plane, each within 10 m
        // of the origin on both x and z.
        Play("StressTest", 0.5f, "1");
        GameObject[] cubes = Named("Cube(Clone)");
        Assert.Equal(10, cubes.Length);
        Assert.All(cubes, c => Assert.True(c.transform.position.y == 0 && Math.Abs(c.transform.position.x) <= 10 && Math.Abs(c.transform.position.z) <= 10));
        Then("20");
        // Frames of 0.5 s give exactly 1 / 0.5 = 2 frames per second.
        Assert.Equal("Средний FPS: 2.00", Example.stressTest.fpsText.text);
        Assert.Equal("Объектов на сцене: 18", Example.stressTest.objectCountText.text);
        Then("110");
        Assert.Contains("Тест завершен.", log.ToString());
        Assert.Equal(40, Named("Cube(Clone)").Length);
    }
}
