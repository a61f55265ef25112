/*
 * Tests the brake lights through the example's Game. While the brakes are on, a light that was
 * switched on shows intensity 1.80 and an unlit one is forced on at 1.00. Releasing the brakes
 * gives both lights back their own state at 1.00.
 */
using Omicron;
using UnityEngine;
using Xunit;

public class BrakeLightsTests
{
    [Fact]
    public void BrakesBoostTheLitLightAndForceTheOtherOnUntilReleased()
    {
        Game game = Flight.Start();
        game.Do("light 1 on");
        game.Do("brakes on");
        game.Do("fly 0.1");
        Assert.Contains("light 1 on 1.80 | light 2 on 1.00", game.State());
        game.Do("brakes off");
        game.Do("fly 0.1");
        Assert.Contains("light 1 on 1.00 | light 2 off 1.00", game.State());
    }

    [Fact]
    public void BrakesOnAtStartForceOnlyTheNamedLight()
    {
        Game game = Flight.Start(g =>
        {
            g.vessel.ActionGroups[KSPActionGroup.Brakes] = true;
            g.part.FindModulesImplementing<ModuleOmicronBreakLights>()[0].lightName = "light2";
        });
        Assert.Contains("light 1 off 1.00 | light 2 on 1.00", game.State());
        game.Do("brakes off");
        Assert.Contains("light 1 off 1.00 | light 2 off 1.00", game.State());
    }

    [Fact]
    public void BoostIsHeldEachFrameWhileBraking()
    {
        Game game = Flight.Start();
        game.Do("light 1 on");
        game.Do("brakes on");
        // Putting the intensity back to 1 between frames shows that the 1.80 boost is applied
        // again on each frame the brakes are held, not only once when they go on.
        game.part.FindModelTransform("light1").GetComponent<Light>().intensity = 1f;
        game.Frame();
        Assert.Contains("light 1 on 1.80", game.State());
    }
}
