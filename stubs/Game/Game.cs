/*
 * Stand-in for the game, its mod loader and Unity's frame loop: creates the mod's plugin as the loader
 * does, then runs typed commands, one a line, until "quit" or the end of input.
 */
using System;
using System.Collections.Generic;
using GalroBex;
namespace UltimateTweaks{internal static class Game{
static void Main(){GalroBexPlugin plugin=new GalroBexPlugin();plugin.Awake();bool canMove=false;Patches.LocalCanMove=()=>canMove;
List<byte[]> kept=new List<byte[]>();string line;int number;
while((line=Console.ReadLine())!=null&&line!="quit"){string[] words=line.Split(' ');
if(line=="menu on"||line=="menu off")TweaksPlugin.InMenu=line=="menu on";
else if(line=="move on"||line=="move off")canMove=line=="move on";
else if(line=="countdown")GcTakes.Countdown();
else if(words.Length==2&&words[0]=="alloc"&&int.TryParse(words[1],out number))for(int i=0;i<number;i++)kept.Add(new byte[1048576]);
else if(words.Length==2&&words[0]=="frames"&&int.TryParse(words[1],out number))for(int i=0;i<number;i++)plugin.Update();
else Console.WriteLine("The game does not know \""+line+"\"");}}}}
