/*
 * Camera and flashlight tests drive the Camera tab through Harness. They check the camera's
 * rendered position and field of view, which must move while the transform and fieldOfView the
 * game reads stay at the pose of 0,1.6,0 with FOV 60. OpenCameraTab resets the view first, so each
 * test starts from that pose.
 */
using System.Linq;
using RepoMenu;
using UnityEngine;
using Xunit;

public class ViewTests
{
    static Camera Cam => GameDirector.instance.MainCamera;
    static readonly Vector3 Pose = new Vector3(0f, 1.6f, 0f);
    /// <summary>
    /// How far the rendered camera sits from the player's pose.
    /// </summary>
    static float Pulled => Vector3.Distance(Cam.renderedPosition, Pose);

    static void OpenCameraTab()
    {
        Harness.Fresh();
        Harness.Run("key F1", "click Camera", "click Reset view");
    }

    [Fact]
    public void ThirdPersonAndFovChangeOnlyWhatIsRenderedUntilReset()
    {
        OpenCameraTab();
        Harness.Run("click Third-person camera");
        // The offset 0,0.357,-2.979 has a length of about 3.0, which matches the default distance
        // of 3 restored by Reset view.
        Assert.True(Vector3.Distance(new Vector3(0f, 1.957f, -2.979f), Cam.renderedPosition) < 0.001f);
        Assert.Equal(Pose, Cam.transform.position);
        Assert.True(PlayerAvatar.instance.playerAvatarVisuals.ShowingSelf);
        Harness.Slide("Distance", 0f);
        // The Distance slider at 0 gives a pull of 0.8.
        Assert.Equal(0.8f, Pulled, 3);

        Harness.Run("click Custom FOV", "click \"Fisheye 170\"");
        Assert.Equal((170f, 60f), (Cam.renderedFieldOfView, Cam.fieldOfView));
        Harness.Run("click \"Tiny 10\"");
        Assert.Equal(10f, Cam.renderedFieldOfView);
        Harness.Slide("FOV", 0f);
        // The FOV slider at 0 gives 5.
        Assert.Equal(5f, Cam.renderedFieldOfView);

        Harness.Run("click Reset view");
        Assert.Equal((Pose, 60f), (Cam.renderedPosition, Cam.renderedFieldOfView));
        Assert.Equal((3f, 75f), (CameraFx.Distance, CameraFx.Fov));
        Assert.False(PlayerAvatar.instance.playerAvatarVisuals.ShowingSelf);
    }

    [Fact]
    public void AWallBehindPullsTheCameraInFrontOfIt()
    {
        OpenCameraTab();
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0f, 1.6f, -2f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
        Harness.Run("click Third-person camera");
        // A wall whose near face is at z -1.9 cuts the pull from 3 to 1.6625. Moving the wall to
        // -0.4 cuts it to 0.3, below the slider's 0.8.
        Assert.Equal(1.6625f, Pulled, 3);
        wall.transform.position = new Vector3(0f, 1.6f, -0.4f);
        Harness.Run("wait 0.05");
        Assert.Equal(0.3f, Pulled, 3);
    }

    [Fact]
    public void TheShiftNeverReachesTheGamesOwnLogic()
    {
        OpenCameraTab();
        Harness.Run("click Third-person camera", "click Custom FOV");
        // The pre-cull hook shifts the transform for rendering, and Tick puts back the pose and
        // FOV of 60 before game logic reads them.
        Camera.onPreCull(Cam);
        Assert.NotEqual(Pose, Cam.transform.position);
        CameraFx.Tick();
        Assert.Equal((Pose, 60f), (Cam.transform.position, Cam.fieldOfView));
    }

    [Fact]
    public void AResetDropsTogglesMadeInTheSameFrame()
    {
        OpenCameraTab();
        Harness.Run("click Third-person camera");
        // Both clicks land in the same frame, and the reset wins over the FOV toggle.
        EngineHost.Click(Harness.Where("Custom FOV").center);
        EngineHost.Click(Harness.Where("Reset view").center);
        Harness.Run("wait 0.05");
        Assert.False(CameraFx.ThirdPerson || CameraFx.FovOn);
        Assert.Equal(Pose, Cam.renderedPosition);
    }

    [Fact]
    public void AFlashlightThatWasOffIsOffAgainAfterTheFlicker()
    {
        Harness.Fresh();
        var light = PlayerAvatar.instance.flashlightController.spotlight;
        light.enabled = false;
        Rules.TestRule(Harness.Rule(27, 36));
        // Sampling every 20 ms shows the light on at some point during the flicker, and 10 s later
        // it is off again.
        Assert.Contains(true, Enumerable.Range(0, 15).Select(i => { Harness.Run("wait 0.02"); return light.enabled; }));
        Harness.Run("wait 10");
        Assert.False(light.enabled);

        Rules.TestRule(Rules.RuleList[0]);
        Harness.Run("wait 1");
        // Rebuilding the level mid-flicker must not switch off the new level's light, which starts
        // on.
        LevelBuilder.Build();   // a new level, whose light is on, during the flicker
        var next = PlayerAvatar.instance.flashlightController.spotlight;
        Harness.Run("wait 10");
        Assert.True(next.enabled);
    }
}
