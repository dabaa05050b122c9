// The start: boots the mod in the stand-in game with the mod's assets and the game's, prints the
// game's log as it goes, and shuts down.
using System;
using System.IO;
using Figurines;
using Vintagestory.StandIn;

string root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
using var boot = GameBoot.Start(typeof(FigurinesModSystem).Assembly, Path.Combine(root, "assets"), Path.Combine(root, "stubs", "assets"));
Console.WriteLine("Booted: {0} item(s), {1} block(s) on the server.", boot.Server.World.Items.Count, boot.Server.World.Blocks.Count - 1);
