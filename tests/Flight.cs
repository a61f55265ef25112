using System;
using System.IO;
using Xunit;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Flight
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    private static string FindRoot(string dir)
    {
        // Climbs from the build output to the folder holding src/GameData; with none, it reaches a
        // null folder and Path.Combine throws.
        return Directory.Exists(Path.Combine(dir, "src", "GameData")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }

    // The example's craft on the mod's own GameData, started in flight after the changes made before its start.
    public static Game Start(Action<Game> beforeStart = null)
    {
        var game = new Game(Path.Combine(Root, "src", "GameData"));
        beforeStart?.Invoke(game);
        game.Start();
        return game;
    }
}
