/*
 * Entry point of the mod: on load it hands the log and its folder to Data, reads civ.json,
 * registers the civilization and then adds the switch for its looks. Each step runs only if the
 * one before succeeded.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System.IO;
using System.Reflection;
using System.Text.Json;
using DiceModders.ModCore;
using DiceKingdoms.Game;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

/// <summary>
/// Reads civ.json, registers the civilization and adds the switch that turns
/// its looks on and off.
/// </summary>
[BepInPlugin("civ.dicemodders.europereskin", "Civilization: Europe Reskin", "1.0.0")]
[BepInDependency("DiceModders.ModCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInProcess("Dice-Kingdoms.exe")]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        Data.Log = Log;
        Data.Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";

        // A read failure logs only the message and stops, so nothing is registered from half-read
        // settings.
        try
        {
            Data.Read();
        }
        catch (Exception e)
        {
            Log.LogError("civ.json could not be read: " + e.Message);
            return;
        }

        try
        {
            // A registration failure logs the whole exception with its stack trace, and the looks
            // switch is then not added.
            CivBuilder.Register();
        }
        catch (Exception e)
        {
            Log.LogError("could not register the civilization: " + e);
            return;
        }

        ModCore.Civilizations.AddLooksSwitch(Config, CivBuilder.Skins, "Reskin", "Enabled",
            "Show the half-timbered buildings and restyled units for Europe. " +
            "Visual and on this PC only; switching works at once, also during a match.");
    }
}
