using DiceKingdoms.CivTemplate;
using DiceKingdoms.Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CivTemplate.Tests;

/// <summary>The host's part, done once: the loader loads the plug-in, the game loads its data.</summary>
internal static class Host
{
    private static readonly StringWriter log = new();
    internal static readonly Plugin Plugin = Start();

    internal static string Log => log.ToString();

    internal static int Count(string text) => Log.Split(text).Length - 1;

    private static Plugin Start()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        var plugin = new Plugin();
        plugin.Load();
        GameData.Load();
        return plugin;
    }
}
