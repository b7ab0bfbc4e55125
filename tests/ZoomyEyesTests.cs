using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using ZoomyEyes;
using ZoomState = ZoomyEyes.ZoomyEyesPlugin.ZoomState;

/// <summary>
/// One GameFixture, and so one scene, one Time.time and one plug-in, is shared by every test in
/// this class; xUnit runs them one after another, so anything a test leaves changed is what the
/// next one finds.
/// </summary>
public class ZoomyEyesTests : IClassFixture<GameFixture>
{
    private readonly GameFixture game;

    public ZoomyEyesTests(GameFixture game)
    {
        this.game = game;
    }

    // The load: settings, sounds and patches
    [Fact]
    public void Settings_AreReadFromTheCfg_ClampedToTheirRange_OrDefaulted()
    {
        Assert.Equal(KeyCode.X, ZoomyEyesPlugin.ZoomKey.Value);
        Assert.Equal(2.2f, ZoomyEyesPlugin.DefaultPupilSize.Value);
        // The cfg gives 9, so 4.0 here is the top of that setting's range, while 2.2 is kept as
        // written.
        Assert.Equal(4.0f, ZoomyEyesPlugin.ZoomedOutPupilSize.Value);
        // Absent from the cfg, so this is the setting's default; it gives the 35 of a zoomed-in
        // camera, 0.5 of 70.
        Assert.Equal(0.5f, ZoomyEyesPlugin.ZoomedInFOVMultiplier.Value);
    }

    [Fact]
    public void BothSounds_AreLoadedUnderTheirNames()
    {
        Assert.Equal("DefaultZoomSound", ZoomyEyesPlugin.DefaultZoomSound.name);
        Assert.Equal("DefaultUnZoomSound", ZoomyEyesPlugin.DefaultUnZoomSound.name);
        // A positive length shows the WAV was read, not just given a name.
        Assert.True(ZoomyEyesPlugin.DefaultUnZoomSound.length > 0f);
    }

    [Fact]
    public void Patches_TrackTheCameras_AndGiveAvatarsWithEyesAController()
    {
        Assert.Contains(Camera.main, ZoomyEyesPlugin.playerCameras);
        Assert.NotNull(game.Host.LocalAvatar.GetComponent<EyeZoomController>());
        Assert.NotNull(game.Host.RemoteAvatar.GetComponent<EyeZoomController>());

        // Without PlayerEyes the patched Awake finds no eyes and adds no controller; Destroy takes
        // the object out at the end of the next frame step.
        PlayerAvatar eyeless = new GameObject("Eyeless Avatar").AddComponent<PlayerAvatar>();
        Assert.Null(eyeless.GetComponent<EyeZoomController>());
        UnityEngine.Object.Destroy(eyeless.gameObject);
    }

    // The zoom key, the wheel and the sounds of the local player
    [Fact]
    public void HoldingTheKey_EasesFovAndPupils_AndReleasingEasesThemBack()
    {
        // Ten frames are a sixth of a second, so the FOV is expected part way from 70 to 56, at
        // neither end.
        game.Run("90", $"10 {GameFixture.Key}");
        Assert.InRange(GameFixture.Fov, 56.5f, 69.5f);
        game.Run($"90 {GameFixture.Key}");
        Assert.Equal(56f, GameFixture.Fov, 3);
        Assert.Equal(ZoomyEyesPlugin.DefaultPupilSize.Value, game.Pupils, 3);
        game.Run("90");
        Assert.Equal(70f, GameFixture.Fov, 3);
        Assert.Equal(1f, game.Pupils, 3);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheWheel_StepsBetweenTheStates_AndStopsAtEachEnd(bool invert)
    {
        // With inversion, zooming in gives the zoomed-out pupil size and zooming out the zoomed-in
        // one.
        float zoomedInPupils = invert ? ZoomyEyesPlugin.ZoomedOutPupilSize.Value : ZoomyEyesPlugin.ZoomedInPupilSize.Value;
        float zoomedOutPupils = invert ? ZoomyEyesPlugin.ZoomedInPupilSize.Value : ZoomyEyesPlugin.ZoomedOutPupilSize.Value;
        ZoomyEyesPlugin.InvertPupilZoom.Value = invert;
        try
        {
            // Pressed with the wheel turned, the zoom starts in that state
            game.Run("90", $"90 {GameFixture.Key} up");
            Assert.Equal(35f, GameFixture.Fov, 3);
            // Release, press into the default state, then two steps up: the second has no state
            // left above zoomed-in, so the FOV stays 35.
            game.Run("90", $"90 {GameFixture.Key}", $"90 {GameFixture.Key} up", $"90 {GameFixture.Key} up");
            Assert.Equal(35f, GameFixture.Fov, 3);
            Assert.Equal(zoomedInPupils, game.Pupils, 3);
            game.Run($"90 {GameFixture.Key} down");
            Assert.Equal(56f, GameFixture.Fov, 3);
            Assert.Equal(ZoomyEyesPlugin.DefaultPupilSize.Value, game.Pupils, 3);
            // Two steps down from default: the first reaches zoomed-out at 98, the second finds no
            // further state.
            game.Run($"90 {GameFixture.Key} down", $"90 {GameFixture.Key} down");
            Assert.Equal(98f, GameFixture.Fov, 3);
            Assert.Equal(zoomedOutPupils, game.Pupils, 3);
        }
        finally
        {
            // Set back to true, the value that the pupil sizes expected by the other tests assume.
            ZoomyEyesPlugin.InvertPupilZoom.Value = true;
            game.Run("90");
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Sounds_MarkPressStateChangeAndRelease_AndNoneWhileDisabled(bool enabled)
    {
        ZoomyEyesPlugin.EnableSounds.Value = enabled;
        // Outside a room, only the local player's sounds play
        PhotonNetwork.InRoom = false;
        try
        {
            game.Run("90", $"1 {GameFixture.Key}");
            AudioSource[] press = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            // For Assert.Single to hold, the press's source must be gone within these 31 frames,
            // before the step's sound is made.
            game.Run($"30 {GameFixture.Key}", $"1 {GameFixture.Key} up");
            AudioSource[] step = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            game.Run($"30 {GameFixture.Key}", "1");
            AudioSource[] release = UnityEngine.Object.FindObjectsOfType<AudioSource>();

            if (!enabled)
            {
                Assert.Empty(press.Concat(step).Concat(release));
                return;
            }
            Assert.Equal(ZoomyEyesPlugin.DefaultZoomSound, Assert.Single(press).clip);
            Assert.Equal(ZoomyEyesPlugin.DefaultZoomSound, Assert.Single(step).clip);
            // A step while held plays the zoom sound again, raised to pitch 1.4, rather than the
            // release sound.
            Assert.Equal(1.4f, step[0].pitch);
            Assert.Equal(ZoomyEyesPlugin.DefaultUnZoomSound, Assert.Single(release).clip);
            Assert.True(release[0].volume < press[0].volume);
        }
        finally
        {
            ZoomyEyesPlugin.EnableSounds.Value = true;
            PhotonNetwork.InRoom = true;
            game.Run("90");
        }
    }

    [Fact]
    public void NothingZooms_InTheMainMenu_OrWithoutARun()
    {
        RunManager run = game.Host.RunManager;
        Level level = run.levelCurrent;
        try
        {
            run.levelCurrent = run.levelMainMenu;
            game.Run("90", $"90 {GameFixture.Key}");
            // Exact equality: in the main menu the FOV is never moved, not merely brought back.
            Assert.Equal(70f, GameFixture.Fov);
            Assert.Equal(1f, game.Pupils);
            RunManager.instance = null;
            game.Run("90", $"90 {GameFixture.Key}");
            Assert.Equal(70f, GameFixture.Fov);
            Assert.Equal(1f, game.Pupils);
        }
        finally
        {
            run.levelCurrent = level;
            RunManager.instance = run;
            game.Run("90");
        }
    }

    [Fact]
    public void AnExternalFovChange_IsKeptWhileNotZooming_AndRetargetsTheZoom()
    {
        EyeZoomController controller = game.Host.LocalAvatar.GetComponent<EyeZoomController>();
        try
        {
            game.Run("90");
            // Called while idle, the new value is taken as the camera's FOV and kept over the next
            // 30 frames.
            controller.OnExternalFovChange(90f);
            game.Run("30");
            Assert.Equal(90f, GameFixture.Fov);

            // During the zoom's transition, then after it
            game.Run($"5 {GameFixture.Key}");
            controller.OnExternalFovChange(100f);
            game.Run($"30 {GameFixture.Key}");
            // The zoom retargets from the new base: 0.8 of 100 is 80.
            Assert.Equal(80f, GameFixture.Fov, 3);
            controller.OnExternalFovChange(75f);
            game.Run($"30 {GameFixture.Key}");
            // After the transition too: 0.8 of 75 is 60.
            Assert.Equal(60f, GameFixture.Fov, 3);
        }
        finally
        {
            game.Run("90");
            // Puts the base back to 70 after easing out; the idle frames that start the next test
            // let the camera settle there.
            controller.OnExternalFovChange(70f);
        }
    }

    // The other players see the pupils change
    [Fact]
    public void TheOtherPlayersCopy_FollowsPressStepAndRelease_WithTheSendersInversion()
    {
        game.Run("90", $"90 {GameFixture.Key}");
        Assert.Equal(ZoomyEyesPlugin.DefaultPupilSize.Value, game.RemotePupils, 3);
        game.Run($"90 {GameFixture.Key} up");
        // Up is zoomed-in, and with the sender's inversion on the copy shows the zoomed-out size,
        // not one of its own choosing.
        Assert.Equal(ZoomyEyesPlugin.ZoomedOutPupilSize.Value, game.RemotePupils, 3);
        game.Run("90");
        Assert.Equal(1f, game.RemotePupils, 3);
    }

    [Fact]
    public void AMessageToTheCopy_TakesTheSendersSizes_AndNeverChangesTheFov()
    {
        EyeZoomController copy = game.Host.RemoteAvatar.GetComponent<EyeZoomController>();
        game.Run("90");
        // With the state ZoomedOut and inversion off, the copy takes the last size sent, 3.5, and
        // not the sizes in its own settings.
        copy.SyncEyeZoom(true, (int)ZoomState.ZoomedOut, false, 2f, 0.3f, 3.5f);
        game.Run("90");
        Assert.Equal(3.5f, game.RemotePupils, 3);
        Assert.Equal(70f, GameFixture.Fov);
        copy.SyncEyeZoom(false, (int)ZoomState.ZoomedOut, false, 2f, 0.3f, 3.5f);
        game.Run("90");
        Assert.Equal(1f, game.RemotePupils, 3);
    }

    [Fact]
    public void NoMessageIsSent_OutsideARoom()
    {
        PhotonNetwork.InRoom = false;
        try
        {
            game.Run("90", $"90 {GameFixture.Key}", $"90 {GameFixture.Key} up");
            Assert.NotEqual(1f, game.Pupils);
            // Exactly 1: with no room the copy never got a message, so it never began to ease.
            Assert.Equal(1f, game.RemotePupils);
        }
        finally
        {
            PhotonNetwork.InRoom = true;
            game.Run("90");
        }
    }

    // The menu avatar follows the zoom
    [Fact]
    public void TheMenuAvatarsPupils_EaseToTheZoomWithinItsTransition()
    {
        game.Run("90", $"5 {GameFixture.Key}");
        // Five frames in, the menu eyes are on their way from 1 to 2.2, at neither end.
        Assert.InRange(game.Host.MenuEyes.pupilSizeMultiplier, 1.01f, 2.19f);
        game.Run($"15 {GameFixture.Key}");
        // By frame 20 the transition has finished, so the size is exact.
        Assert.Equal(ZoomyEyesPlugin.DefaultPupilSize.Value, game.Host.MenuEyes.pupilSizeMultiplier);
        game.Run($"20 {GameFixture.Key} up");
        Assert.Equal(ZoomyEyesPlugin.ZoomedOutPupilSize.Value, game.Host.MenuEyes.pupilSizeMultiplier);
        game.Run("20");
        Assert.Equal(1f, game.Host.MenuEyes.pupilSizeMultiplier);
    }

    [Fact]
    public void AMenuMadeWhileZooming_TakesTheZoomOnMenuManagerStart()
    {
        PlayerAvatarMenu menu = PlayerAvatarMenu.instance;
        GameObject newMenu = new GameObject("New Menu Avatar");
        try
        {
            // No menu avatar while the zoom starts
            PlayerAvatarMenu.instance = null;
            // The key is held for 30 frames with no menu avatar, so the zoom starts with none to
            // follow it.
            game.Run("90", $"30 {GameFixture.Key}");
            PlayerEyes eyes = newMenu.AddComponent<PlayerEyes>();
            newMenu.AddComponent<PlayerAvatarVisuals>();
            newMenu.AddComponent<PlayerAvatarMenu>();
            // The new MenuManager has not started yet; its Start runs in the next frame step, and
            // that is when the patch hands the current zoom to the new menu's eyes.
            newMenu.AddComponent<MenuManager>();
            game.Run($"30 {GameFixture.Key}");
            Assert.Equal(ZoomyEyesPlugin.DefaultPupilSize.Value, eyes.pupilSizeMultiplier);
        }
        finally
        {
            PlayerAvatarMenu.instance = menu;
            UnityEngine.Object.Destroy(newMenu);
            game.Run("90");
        }
    }
}
