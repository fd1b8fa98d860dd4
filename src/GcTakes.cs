/*
 * Keeps Unity's garbage collector disabled during each take, meaning each stretch where the local
 * player can move outside the menu, and forces a collection when a take or the countdown ends.
 * Tick drives this from changes in the moving flag, and Stop turns the collector back on if heap
 * growth since the take began passes the configured cap.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;
using GalroBex;
namespace UltimateTweaks{internal static class GcTakes{static bool off,moving,capHit;static long startHeap,peak;static float nextCheck;static int take;
internal static void Countdown(){if(!TweaksPlugin.GcTakes)return;Stop("the countdown");try{GC.Collect();}catch(Exception e){GalroBexPlugin.LogErrorOnce(e,"Countdown",459);}}
internal static void Tick(){if(!TweaksPlugin.GcTakes)return;bool can=!TweaksPlugin.InMenu&&Patches.LocalCanMove();
// Checks at most four times a second; nextCheck is set to 0 at a take's start, so the first check
// runs on the next call.
if(can==moving){if(off&&Time.unscaledTime>=nextCheck){nextCheck=Time.unscaledTime+0.25f;
long now=GC.GetTotalMemory(false);if(now>peak)peak=now;
// The cap is in MB and is shifted to bytes as a long, so a cap of 512 becomes 536870912 bytes.
if(now-startHeap>(long)GalroBexPlugin.GcBetweenTakesCap.Value<<20){capHit=true;Stop("the cap");
TweaksPlugin.Log.LogInfo("GcBetweenTakes: take "+take+" reached the cap of "+GalroBexPlugin.GcBetweenTakesCap.Value+" MB, so the collector is back on until the take ends");}}}
else if(can){moving=true;take++;capHit=false;startHeap=peak=GC.GetTotalMemory(false);nextCheck=0;
try{GarbageCollector.GCMode=GarbageCollector.Mode.Disabled;off=true;}catch(Exception e){GalroBexPlugin.LogErrorOnce(e,"Tick",481);}}
else{moving=false;
long now=GC.GetTotalMemory(false);if(now>peak)peak=now;
bool wasOff=off;Stop("the end of the take");
if(take>0)TweaksPlugin.Log.LogInfo("GcBetweenTakes: take "+take+", the heap grew "+((peak-startHeap)/1048576f).ToString("0.0")+" MB while you could move, cap hit: "+(capHit?"yes":"no")+(wasOff||capHit?"":", collector was on"));
try{GC.Collect();}catch(Exception e){GalroBexPlugin.LogErrorOnce(e,"Tick",488);}}}
internal static void Stop(string why){if(!off)return;off=false;
try{GarbageCollector.GCMode=GarbageCollector.Mode.Enabled;}catch(Exception e){GalroBexPlugin.LogErrorOnce(e,"Stop",496);}
GalroBexPlugin.Note("GcBetweenTakes: collector on again at "+why);}}}
