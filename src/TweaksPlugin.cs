/*
 * The mod's shared state: its two options from the settings file, the game's menu flag, the mod's log
 * written through Unity's, and what the game reports of the local player.
 */
using System;
using UnityEngine;
namespace UltimateTweaks{internal static class TweaksPlugin{internal static bool GcTakes,PinOn,InMenu;
internal static class Log{internal static void LogInfo(string line){Debug.Log(line);}internal static void LogWarning(string line){Debug.LogWarning(line);}internal static void LogError(string line){Debug.LogError(line);}}}
internal static class Patches{internal static Func<bool> LocalCanMove=()=>false;}}
