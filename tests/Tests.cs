/*
 * Tests of the mod's jobs, driven as the game drives them: the settings file, Awake, then Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Scripting;
using GalroBex;
using Xunit;
using Records=System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ulong,int>>;
namespace UltimateTweaks{public class Tests{
/// <summary>
/// The tests write their settings to this path and expect the plugin to read the same file; output
/// is replaced on every Begin, so each test sees only its own log lines.
/// </summary>
static readonly string file=Path.Combine(AppContext.BaseDirectory,"UltimateTweaks.cfg");static StringWriter output;
// Ends what an earlier test left under way, then starts the plugin on these settings.
static GalroBexPlugin Begin(string settings){TweaksPlugin.InMenu=false;Patches.LocalCanMove=()=>false;TweaksPlugin.GcTakes=true;TweaksPlugin.PinOn=false;
MainThread.Refresh();GcTakes.Tick();MainThread.Tick();GC.Collect();
// The console is redirected only after Awake, so output holds what happens after start, including
// any later Awake calls a test makes.
File.WriteAllText(file,settings);GalroBexPlugin plugin=new GalroBexPlugin();plugin.Awake();Console.SetOut(output=new StringWriter());return plugin;}
/// <summary>
/// Sets what the game reports about the local player, then runs exactly one frame.
/// </summary>
static void Move(GalroBexPlugin plugin,bool can){Patches.LocalCanMove=()=>can;plugin.Update();}
static bool Off(){return GarbageCollector.GCMode==GarbageCollector.Mode.Disabled;}
/// <summary>
/// Reads the calling thread's allowed-processor mask from Linux's status file; the hex groups are
/// comma-separated, so "ff,ffffffff" becomes 0xffffffffff.
/// </summary>
static ulong Allowed(){return Convert.ToUInt64(Regex.Match(File.ReadAllText("/proc/thread-self/status"),@"Cpus_allowed:\s*(\S+)").Groups[1].Value.Replace(",",""),16);}
/// <summary>
/// Runs 2000 frames, then parses the hex mask from the plugin's pin announcement.
/// </summary>
static ulong Frames(GalroBexPlugin plugin){for(int i=0;i<2000;i++)plugin.Update();return Convert.ToUInt64(Regex.Match(output.ToString(),"stays on processors (\\w+) from now on").Groups[1].Value,16);}
[Fact]public void Start(){GalroBexPlugin plugin=Begin("GcBetweenTakes = false\nGcBetweenTakesCap = 7\nMainThreadPin = true");
Assert.True(!TweaksPlugin.GcTakes&&TweaksPlugin.PinOn&&GalroBexPlugin.GcBetweenTakesCap.Value==7);Move(plugin,true);Assert.False(Off());}
[Fact]public void Take(){GalroBexPlugin plugin=Begin("GcBetweenTakesCap = 512");Move(plugin,true);Assert.True(Off());
// KeepAlive keeps the 16 MB array reachable until after the frame that reports heap growth.
byte[] kept=new byte[16<<20];Move(plugin,false);GC.KeepAlive(kept);Assert.False(Off());
Assert.Matches("heap grew 16\\.\\d MB while you could move, cap hit: no",output.ToString());}
/// <summary>
/// A 2 MB array (2&lt;&lt;20 bytes) passes the 1 MB cap, so the next frame turns the collector back
/// on while the player can still move.
/// </summary>
[Fact]public void Cap(){GalroBexPlugin plugin=Begin("GcBetweenTakesCap = 1");Move(plugin,true);byte[] kept=new byte[2<<20];plugin.Update();
Assert.False(Off());Assert.Contains("reached the cap of 1 MB",output.ToString());Move(plugin,false);GC.KeepAlive(kept);Assert.Contains("cap hit: yes",output.ToString());}
[Fact]public void Countdown(){Move(Begin("GcBetweenTakesCap = 512"),true);GcTakes.Countdown();Assert.False(Off());Assert.Contains("collector on again at the countdown",output.ToString());}
[Fact]public void Pin(){Assert.Equal(Frames(Begin("MainThreadPin = true")),Allowed());}
[Fact]public void Unpin(){GalroBexPlugin plugin=Begin("MainThreadPin = true");ulong before=Allowed();Frames(plugin);
// The sleep lets Update's once-a-second look fall due, so it sees the new write time.
File.WriteAllText(file,"MainThreadPin = false");System.Threading.Thread.Sleep(1100);plugin.Update();
Assert.Contains("the main thread may run on any processor again",output.ToString());Assert.Equal(before,Allowed());}
static KeyValuePair<ulong,int> Pair(ulong key,int value){return new KeyValuePair<ulong,int>(key,value);}
[Fact]public void Choose(){int[] seen=new int[64];seen[2]=900;seen[4]=1100;string why;
Assert.Equal(0x30UL,MainThread.Choose(new Records{Pair(0x3,0),Pair(0xC,1),Pair(0x30,1)},new Records(),seen,out why));
Assert.Equal(0UL,MainThread.Choose(new Records{Pair(0x3,1),Pair(0xC,0)},new Records(),seen,out why));Assert.Equal("no fast core besides the first",why);
Records cores=new Records{Pair(0x1,0),Pair(0x2,1),Pair(0x4,1),Pair(0x8,1)};seen=new int[64];seen[1]=100;seen[2]=5;seen[3]=10;
// The test expects the 16 MB group 0xC to win, and within it core 3, whose seen count of 10 beats
// core 2's 5.
Assert.Equal(0x8UL,MainThread.Choose(cores,new Records{Pair(0x3,8<<20),Pair(0xC,16<<20)},seen,out why));
// With equal sizes, the test expects core 1 (seen 100) from the first-listed group 0xC... rather
// group 0x3.
Assert.Equal(0x2UL,MainThread.Choose(cores,new Records{Pair(0xC,8<<20),Pair(0x3,8<<20)},seen,out why));}
/// <summary>
/// Awake runs twice on the bad value: the earlier 7 must survive, and error id 601 must be logged
/// only once.
/// </summary>
[Fact]public void BadValue(){GalroBexPlugin plugin=Begin("GcBetweenTakesCap = 7");File.WriteAllText(file,"GcBetweenTakesCap = lots");plugin.Awake();plugin.Awake();
Assert.Equal(7,GalroBexPlugin.GcBetweenTakesCap.Value);Assert.Single(Regex.Matches(output.ToString(),"Error: Read GcBetweenTakesCap"));}}}
