/*
 * Pins the calling thread to one fast core through Windows affinity calls, after watching which
 * logical processors it ran on. Tick samples the current processor on successive calls, then Table
 * reads core and cache records from Windows, and Choose turns them and the samples into a mask.
 * Turning the option off restores the mask Windows returned when pinning. Refresh sets pending so
 * the next Tick acts on a changed setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using GalroBex;
namespace UltimateTweaks{internal static class MainThread{
[DllImport("kernel32.dll")]static extern IntPtr GetCurrentThread();
[DllImport("kernel32.dll")]static extern UIntPtr SetThreadAffinityMask(IntPtr thread,UIntPtr mask);
[DllImport("kernel32.dll")]static extern uint GetCurrentProcessorNumber();
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetLogicalProcessorInformationEx(int relationship,IntPtr buffer,ref uint length);
const int Count=2000;
static int[] seen;static int counted;
static UIntPtr pinned,before;static bool isPinned,pending;
internal static void Refresh(){pending=true;}
/// <summary>
/// Returns early once pinned, or when the option is off and nothing is pending; pending is set
/// again below to keep sampling.
/// </summary>
internal static void Tick(){if(!pending&&(!TweaksPlugin.PinOn||isPinned))return;pending=false;
try{
IntPtr me=GetCurrentThread();
if(!TweaksPlugin.PinOn){if(isPinned){if(before!=UIntPtr.Zero)SetThreadAffinityMask(me,before);isPinned=false;TweaksPlugin.Log.LogInfo("MainThreadPin: the main thread may run on any processor again");}
seen=null;counted=0;return;}
if(isPinned)return;
if(seen==null){seen=new int[64];counted=0;}
uint now=GetCurrentProcessorNumber();if(now<64)seen[now]++;
if(++counted<Count){pending=true;return;}
List<KeyValuePair<ulong,int>> cores,caches;Table(out cores,out caches);
string why;ulong mask=Choose(cores,caches,seen,out why);
// A zero mask still sets isPinned, so Tick stops retrying. A refused mask leaves isPinned false,
// so sampling starts over.
if(mask==0){TweaksPlugin.Log.LogInfo("MainThreadPin: not pinned, "+why);seen=null;isPinned=true;before=UIntPtr.Zero;return;}
before=SetThreadAffinityMask(me,new UIntPtr(mask));
if(before==UIntPtr.Zero){TweaksPlugin.Log.LogWarning("MainThreadPin: Windows refused the processor mask "+mask.ToString("X"));seen=null;return;}
pinned=new UIntPtr(mask);isPinned=true;
TweaksPlugin.Log.LogInfo("MainThreadPin: the main thread stays on processors "+mask.ToString("X")+" from now on ("+why+")");seen=null;
}catch(Exception e){GalroBexPlugin.LogErrorOnce(e,"Tick",550);}}
/// <summary>
/// Fast cores are those with the highest value in cores, skipping any whose mask includes processor
/// 0. For example, cores 0x3 with value 0, and 0xC and 0x30 with value 1, give fast 0x3C. If
/// seen[2]=900 and seen[4]=1100, processor 4 wins and its core mask 0x30 is returned.
/// </summary>
internal static ulong Choose(List<KeyValuePair<ulong,int>> cores,List<KeyValuePair<ulong,int>> caches,int[] seen,out string why){
int level=-1;foreach(KeyValuePair<ulong,int> c in cores)level=Math.Max(level,c.Value);
ulong fast=0;int fastCores=0;
foreach(KeyValuePair<ulong,int> c in cores)if(c.Value==level&&(c.Key&1)==0){fast|=c.Key;fastCores++;}
if(fast==0){why="no fast core besides the first";return 0;}
why=fastCores+" fast cores besides the first";
int caching=0;foreach(KeyValuePair<ulong,int> c in caches)if((c.Key&fast)!=0)caching++;
// When several caches cover fast cores, this keeps the largest, with ties going to the one with
// the most samples.
if(caching>1){
ulong inner=0;int deep=-1,hit=-1;
foreach(KeyValuePair<ulong,int> c in caches)if((c.Key&fast)!=0){int taken=0;for(int i=0;i<64;i++)if(((long)c.Key&(1L<<i))!=0)taken+=seen[i];
if(c.Value>deep||(c.Value==deep&&taken>hit)){inner=c.Key;deep=c.Value;hit=taken;}}
fast&=inner;why+=", L3 cache of "+(deep>>20)+" MB of "+caching;}
int core=-1;for(int i=0;i<64;i++)if(((long)fast&(1L<<i))!=0)if(core<0||seen[i]>seen[core])core=i;
why+=", on processor "+core+" for "+seen[core]+" of "+Count+" frames";
foreach(KeyValuePair<ulong,int> c in cores)if(((long)c.Key&(1L<<core))!=0)return c.Key;
return 1UL<<core;}
static void Table(out List<KeyValuePair<ulong,int>> cores,out List<KeyValuePair<ulong,int>> caches){
cores=new List<KeyValuePair<ulong,int>>();caches=new List<KeyValuePair<ulong,int>>();
// The first call only learns the buffer size.
uint need=0;GetLogicalProcessorInformationEx(65535,IntPtr.Zero,ref need);
if(need==0)return;
IntPtr buffer=Marshal.AllocHGlobal((int)need);
try{if(!GetLogicalProcessorInformationEx(65535,buffer,ref need))return;
int at=0;
// Records vary in length; a non-positive length ends the walk instead of looping forever.
while(at<need){
int type=Marshal.ReadInt32(buffer,at),length=Marshal.ReadInt32(buffer,at+4);
if(length<=0)return;
if(type==0&&Marshal.ReadInt16(buffer,at+40)==0)cores.Add(new KeyValuePair<ulong,int>((ulong)Marshal.ReadInt64(buffer,at+32),Marshal.ReadByte(buffer,at+9)));
else if(type==2&&Marshal.ReadByte(buffer,at+8)==3&&Marshal.ReadInt16(buffer,at+48)==0)caches.Add(new KeyValuePair<ulong,int>((ulong)Marshal.ReadInt64(buffer,at+40),Marshal.ReadInt32(buffer,at+12)));
at+=length;}}
finally{Marshal.FreeHGlobal(buffer);}}}}
