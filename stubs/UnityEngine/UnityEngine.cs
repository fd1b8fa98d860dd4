/*
 * Plain stand-in for the Unity engine, with only what the mod calls: lines it logs are printed, and the
 * garbage collector's mode is kept and each change printed.
 */
using System;
using System.Diagnostics;
namespace UnityEngine{public class MonoBehaviour{}
public static class Time{static readonly Stopwatch clock=Stopwatch.StartNew();public static float unscaledTime{get{return (float)clock.Elapsed.TotalSeconds;}}}
public static class Debug{public static void Log(object line){Console.WriteLine(line);}public static void LogWarning(object line){Console.WriteLine("Warning: "+line);}public static void LogError(object line){Console.WriteLine("Error: "+line);}}}
namespace UnityEngine.Scripting{public static class GarbageCollector{public enum Mode{Disabled,Enabled}static Mode mode=Mode.Enabled;
public static Mode GCMode{get{return mode;}set{if(value!=mode)Console.WriteLine("GarbageCollector.GCMode: "+value);mode=value;}}}}
