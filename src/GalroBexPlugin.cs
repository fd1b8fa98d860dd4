/*
 * The mod's start, the MonoBehaviour that the mod loader creates. Awake reads UltimateTweaks.cfg beside
 * the mod's dll into the options; Update drives both jobs each frame and reads the file again when its
 * write time changes, looked at no more than once a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UltimateTweaks;
namespace GalroBex{public class GalroBexPlugin:MonoBehaviour{internal class Entry{internal int Value;}
internal static readonly Entry GcBetweenTakesCap=new Entry{Value=512};
static readonly string file=Path.Combine(Path.GetDirectoryName(typeof(GalroBexPlugin).Assembly.Location),"UltimateTweaks.cfg");
static readonly HashSet<int> logged=new HashSet<int>();static DateTime written;static float nextLook;
internal void Awake(){Read();}
internal void Update(){if(Time.unscaledTime>=nextLook){nextLook=Time.unscaledTime+1;
if(File.GetLastWriteTimeUtc(file)!=written){Read();MainThread.Refresh();if(!TweaksPlugin.GcTakes)GcTakes.Stop("the settings change");}}
GcTakes.Tick();MainThread.Tick();}
static void Read(){try{written=File.GetLastWriteTimeUtc(file);
foreach(string line in File.ReadAllLines(file)){int at=line.IndexOf('=');if(at<0||line.TrimStart().StartsWith("#"))continue;
string key=line.Substring(0,at).Trim(),value=line.Substring(at+1).Trim();
try{if(key=="GcBetweenTakes")TweaksPlugin.GcTakes=bool.Parse(value);else if(key=="GcBetweenTakesCap")GcBetweenTakesCap.Value=int.Parse(value);else if(key=="MainThreadPin")TweaksPlugin.PinOn=bool.Parse(value);}
catch(Exception e){LogErrorOnce(e,"Read "+key,601);}}}
catch(Exception e){LogErrorOnce(e,"Read",602);}}
internal static void LogErrorOnce(Exception e,string where,int id){if(logged.Add(id))TweaksPlugin.Log.LogError(where+": "+e.Message);}
internal static void Note(string line){TweaksPlugin.Log.LogInfo(line);}}}
