// Boots the mod in the stand-in game for a test, with the mod's assets, the game's and any extra folders.
using System;
using System.IO;
using System.Linq;
using Figurines;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Figurines.Tests;

public static class Game
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "modinfo.json")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static GameBoot Boot(params string[] extraFolders)
        => GameBoot.Start(typeof(FigurinesModSystem).Assembly, new[] { Path.Combine(Root, "assets"), Path.Combine(Root, "stubs", "assets") }.Concat(extraFolders).ToArray());

    public static ItemStack Figurine(this GameSide side, string creature, string pose = "normal", string material = "wood")
        => ItemFigurine.Make(side.World, new FigurineData { Creature = creature, Pose = pose, Material = material });

    public static Block Block(this GameSide side, string code) => side.World.GetBlock(new AssetLocation(code));

    /// <summary>Places the block there through the game's own placing, from the server player's first slot.</summary>
    public static BlockPos Place(this GameBoot boot, string code, int x = 0, ItemStack stack = null)
    {
        var pos = new BlockPos(x, 1, 0);
        boot.Server.Player.Inventory[0].Itemstack = stack ?? new ItemStack(boot.Server.Block(code));
        boot.Server.Player.ActiveSlotNumber = 0;
        Assert.True(boot.PlaceBlock(pos));
        return pos;
    }
}
