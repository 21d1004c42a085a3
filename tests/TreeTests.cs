/*
 * Tests how Civs.TreeFor picks a tech tree under the europereskin.tree player option. With the
 * option off it gives the game's own TechTree. With it on it gives a tree with techs moved as the
 * data lists. Bad data falls back to the game's own tree. Tests that change the data reset
 * CivBuilder's cached tree through reflection so that it is built again.
 */
using System.Reflection;
using DiceKingdoms.CivTemplate;
using DiceKingdoms.Game;
using UnityEngine;
using Xunit;
using Civs = DiceModders.ModCore.ModCore.Civilizations;

namespace CivTemplate.Tests;

public class TreeTests
{
    private static (string, int, int)[] Places(TechTree tree) => tree.techs.Select(t => (t.name, t.column, t.row)).ToArray();

    public TreeTests() => _ = Host.Plugin;

    private static DiceModders.ModCore.PlayerOption Option => Civs.Options.Single(o => o.Key == "europereskin.tree");

    /// <summary>Lets CivBuilder build its tree anew, as in a new session.</summary>
    private static void ForgetTree()
    {
        // Both fields are reset so the next TreeFor call starts as in a new session.
        typeof(CivBuilder).GetField("_tree", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        typeof(CivBuilder).GetField("_treeTried", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }

    [Fact]
    public void The_match_tree_with_the_option_on_moves_the_listed_techs_and_leaves_the_rest()
    {
        var option = Option;
        option.On = false;
        var own = Resources.FindObjectsOfTypeAll<TechTree>().First();
        Assert.Same(own, Civs.TreeFor(0));
        option.On = true;

        Assert.Equal(new[] { ("Farming", 0, 0), ("Sailing", 0, 1), ("Masonry", 2, 0), ("Archery", 0, 2), ("Chivalry", 2, 1) }, Places(Civs.TreeFor(0)));
        // The game's own tree still has Masonry at column 1, so the moved layout is held in a
        // separate tree.
        Assert.Equal(("Masonry", 1, 0), Places(own)[2]);
    }

    [Fact]
    public void An_unknown_tech_is_logged_once_and_gives_no_tree_also_when_asked_again()
    {
        Option.On = true;
        var json = Data.Json;
        Data.Json = """{ "techTree": [ { "tech": "Masonry", "column": 2, "row": 0 }, { "tech": "Gunpowder", "column": 1, "row": 1 } ] }""";
        ForgetTree();
        try
        {
            var own = Resources.FindObjectsOfTypeAll<TechTree>().First();
            Assert.Same(own, Civs.TreeFor(0));
            Assert.Same(own, Civs.TreeFor(0));
            // Two calls give only one FAIL entry, so the failed build is not tried again.
            Assert.Equal(1, Host.Count("tech tree FAIL"));
            Assert.Contains("unknown tech \"Gunpowder\"", Host.Log);
        }
        finally
        {
            // Restoring the data and forgetting the tree again lets later tests build from the
            // real data.
            Data.Json = json;
            ForgetTree();
        }
    }
}
