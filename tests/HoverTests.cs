/*
 * Tests the hover autopilot through the example's Game. The ToggleAutopilot event or action
 * switches it, and holding PageUp or PageDown moves the target height. The craft must settle near
 * the target, the LEDs and six screen texts must follow the mode, and the target must stay within
 * 0 to 250. The last test runs the example as a separate process on tests/GameData to check what
 * Main prints.
 */
using System.Diagnostics;
using System.IO;
using Omicron;
using UnityEngine;
using Xunit;

public class HoverTests
{
    private static ModuleOmicronHover Hover(Game game) { return game.part.FindModulesImplementing<ModuleOmicronHover>()[0]; }

    [Fact]
    public void HoverHoldsTheTargetAndItsScreensShowIt()
    {
        Game game = Flight.Start();
        game.Do("event ToggleAutopilot");
        // PageUp held for 40 frames gives a target of 20.0 m, which is 0.5 m for each frame held.
        // The 4 frames in the last test likewise give 2.0 m.
        game.Do("key PageUp 40");
        game.Do("fly 20");
        Assert.EndsWith("LEDs on on | screens \"Hover mode on\" \"Altitude set\" \"20.0m\" \"Hover mode on\" \"Altitude set\" \"20.0m\"", game.State());
        Assert.InRange(game.vessel.altitude, 19, 21);
        // Home turns hover off. The "Hover mode off" text is still shown 2.5 s later but is gone
        // by 3.5 s.
        game.Do("key Home");
        Assert.EndsWith("LEDs off off | screens \"Hover mode off\" \"\" \"\" \"Hover mode off\" \"\" \"\"", game.State());
        game.Do("fly 2.5");
        Assert.Contains("\"Hover mode off\"", game.State());
        game.Do("fly 1");
        Assert.EndsWith("screens \"\" \"\" \"\" \"\" \"\" \"\"", game.State());
    }

    [Fact]
    public void HoverTurnedOnBelowItsTargetEasesTheThrottleUp()
    {
        Game game = Flight.Start();
        game.Do("key PageUp 40");
        game.Do("event ToggleAutopilot");
        // Hover starts 20 m below its target here, yet the throttle stays at 0.1 or less on the
        // first frame.
        Assert.InRange(game.vessel.ctrlState.mainThrottle, 0f, 0.1f);
    }

    [Fact]
    public void TargetStaysWithin0And250()
    {
        Game game = Flight.Start();
        game.Do("key PageDown 2");
        Assert.Equal(0f, Hover(game).targetAGL);
        game.Do("key PageUp 510");
        Assert.Equal(250f, Hover(game).targetAGL);
    }

    [Fact]
    public void OverDeepWaterTheTargetIsAboveSeaLevel()
    {
        Game game = Flight.Start(g =>
        {
            g.vessel.mainBody.ocean = true;
            // The ocean floors the craft at 0 m while the ground lies 100 m lower. Settling at 19
            // to 21 m altitude therefore means the target is held above the sea, not above the
            // seabed.
            g.ground = -100;
        });
        game.Do("event ToggleAutopilot");
        game.Do("key PageUp 40");
        game.Do("fly 20");
        Assert.InRange(game.vessel.altitude, 19, 21);
    }

    [Fact]
    public void ControlPointChangedWithin3FramesOfAToggleIsPutBack()
    {
        Game game = Flight.Start();
        Part other = new GameObject("other").AddComponent<Part>();
        game.Do("action ToggleAutopilotAction toggle");
        game.vessel.SetReferenceTransform(other);
        // This is the first frame after the toggle's own frame, so the changed control point is
        // put back.
        game.Frame();
        Assert.Same(game.part, game.vessel.GetReferenceTransformPart());
        game.Do("action ToggleAutopilotAction toggle");
        // The toggle frame, the two frames of fly 0.04 and fly's trailing frame make four frames.
        // The change on the fifth frame is kept.
        game.Do("fly 0.04");
        game.vessel.SetReferenceTransform(other);
        game.Frame();
        Assert.Same(other, game.vessel.GetReferenceTransformPart());
    }

    [Fact]
    public void KeysFromTheSettingsFileAndMistypedLines()
    {
        // The example runs as its own process so that this test reads exactly what Main writes to
        // standard output.
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Game).Assembly.Location}\" \"{Path.Combine(Flight.Root, "tests", "GameData")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process example = Process.Start(start))
        {
            example.StandardInput.Write("key End\nkey PageUp 4\njump\nkey Home\nquit\n");
            example.StandardInput.Close();
            // The output lines are: 0, the settings warning printed while loading; 1, the starting
            // state; 2 and 3, the states after End and PageUp 4; 4, the error for jump, which
            // prints no state; 5, the state after Home.
            string[] lines = example.StandardOutput.ReadToEnd().Split('\n');
            example.WaitForExit();
            Assert.Equal("[OmicronHover] Invalid key: KeyAltUp", lines[0]);
            Assert.Equal("error: unknown action: jump", lines[4]);
            Assert.EndsWith("screens \"Hover mode on\" \"Altitude set\" \"2.0m\" \"Hover mode on\" \"Altitude set\" \"2.0m\"", lines[5]);
        }
    }
}
