// The host's part: creates the plug-in as the chainloader does, builds the stand-in world, runs frames and
// prints what came up.
using System;
using System.Linq;
using Ellavex.Worldcraft;
using UnityEngine;

World.Start();
Engine.Run(120);
var player = World.Player;
var pieces = Catalogue.Entries.Where(p => World.Hammer.m_itemData.m_shared.m_buildPieces.m_pieces.Contains(p.gameObject)).ToList();
var locked = pieces.Where(p => !Knowledge.CanSelect(player, p)).ToList();
Console.WriteLine("ValhAllCraft started: settings in " + World.Plugin.Config.ConfigFilePath);
Console.WriteLine($"{pieces.Count} catalogue pieces on the hammer, {locked.Count} locked:");
foreach (var piece in locked) Console.WriteLine("  " + Words.Local(piece.m_name) + ": " + Knowledge.LockText(player, piece, Catalogue.ByToken[piece.m_name]));
