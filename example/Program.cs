// The host's part: creates the plug-in as the chainloader does, runs frames and prints what came up.
using System;
using Ellavex.Worldcraft;
using UnityEngine;

var host = new GameObject("BepInEx_Manager");
host.AddComponent<WorldcraftPlugin>();
Engine.Run(120);
Console.WriteLine("ValhAllCraft started: settings in " + host.GetComponent<WorldcraftPlugin>().Config.ConfigFilePath);
