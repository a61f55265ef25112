/*
 * Tests the onboard camera through the example's Game. It checks which transform the flight camera
 * hangs under (FlightCameraPivot or the part's cam_locator), the field of view, and the label of
 * the toggle button. It also checks that the normal view at fov 60 comes back when the camera is
 * switched off, when its part is destroyed, or when a second part's camera takes over.
 */
using System;
using System.IO;
using Omicron;
using UnityEngine;
using Xunit;

public class CameraTests
{
    private static ModuleOmicronCamera Camera(Part part) { return part.FindModulesImplementing<ModuleOmicronCamera>()[0]; }

    [Fact]
    public void OnboardViewFollowsButtonSliderAndActionAndComesBackWhenThePartIsLost()
    {
        Game game = Flight.Start();
        game.Do("event ToggleCameraEvent");
        // The first switch shows fov 80, before any cameraFOV has been set.
        Assert.Contains("camera on cam_locator fov 80", game.State());
        Assert.Equal("Deactivate Omicron Cam", Camera(game.part).Events["ToggleCameraEvent"].guiName);
        game.Do("set cameraFOV 45");
        Assert.Contains("camera on cam_locator fov 45", game.State());
        game.Do("action ToggleCameraAction deactivate");
        Assert.Contains("camera on FlightCameraPivot fov 60", game.State());
        Assert.Equal("Activate Omicron Cam", Camera(game.part).Events["ToggleCameraEvent"].guiName);
        game.Do("action ToggleCameraAction activate");
        // The part is destroyed while its camera is on, so the view must go back to the pivot with
        // no toggle.
        game.Do("quit");
        Assert.Contains("camera on FlightCameraPivot fov 60", game.State());
    }

    [Fact]
    public void ActionModesAndSliderWhileOff()
    {
        Game game = Flight.Start();
        // A field of view set while the camera is off leaves the normal view at 60 but is used at
        // the next switch-on, giving 45.
        game.Do("set cameraFOV 45");
        Assert.Contains("camera on FlightCameraPivot fov 60", game.State());
        game.Do("action ToggleCameraAction toggle");
        // Activate on a camera that toggle has just turned on keeps it on. Later, deactivate after
        // toggle has turned it off keeps it off.
        game.Do("action ToggleCameraAction activate");
        Assert.Contains("camera on cam_locator fov 45", game.State());
        game.Do("action ToggleCameraAction toggle");
        game.Do("action ToggleCameraAction deactivate");
        Assert.Contains("camera on FlightCameraPivot fov 60", game.State());
    }

    [Fact]
    public void SecondCameraTakesOverAndTheOriginalViewComesBack()
    {
        Game game = Flight.Start();
        Part second = game.AddPart();
        // Game.Start has already run, so a part added afterwards needs its own Start message.
        second.gameObject.SendMessage("Start");
        game.Do("event ToggleCameraEvent");
        Camera(second).ToggleCameraEvent();
        Assert.False(Camera(game.part).isCameraActive);
        Assert.Equal("Activate Omicron Cam", Camera(game.part).Events["ToggleCameraEvent"].guiName);
        Assert.Same(second.FindModelTransform("cam_locator"), FlightCamera.fetch.transform.parent);
        Camera(second).ToggleCameraEvent();
        Assert.Contains("camera on FlightCameraPivot fov 60", game.State());
    }

    [Fact]
    public void WithoutCamLocatorTheViewIsThePartRootWithAWarning()
    {
        // Debug.LogWarning writes to standard output in this engine, so the console is swapped to
        // capture the warning printed at start.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        Game game = Flight.Start(g => g.part.FindModelTransform("cam_locator").name = "unnamed");
        Console.SetOut(console);
        Assert.Contains("'cam_locator' transform not found", output.ToString());
        game.Do("event ToggleCameraEvent");
        Assert.Same(game.part.transform, FlightCamera.fetch.transform.parent);
        game.Do("event ToggleCameraEvent");
    }
}
