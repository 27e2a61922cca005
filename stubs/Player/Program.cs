// The Player: stands in for the Unity player. It starts the project through the runner, then reads typed
// lines from standard input, one at a time: frames N, click NAME, type NAME TEXT, screen, link URL, quit.
using System;
using System.Reflection;
using UnityEngine;

Runner.Start(Assembly.Load("QuanoRen"));
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!Runner.Execute(line, Console.Out)) break;
}
if (!Runner.QuitRequested) Runner.Quit();
