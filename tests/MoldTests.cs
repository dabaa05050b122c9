/*
 * Follows a mould through the game's own interactions: imprinting a raw mould with a wooden
 * figurine, firing it in a pit kiln, pouring molten metal into a fired mould, taking out the cast
 * and breaking the mould. Hold only fills slot 0 and relies on Game.Place having made that slot
 * active, so every test places a block before it holds anything.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace Figurines.Tests;

public class MoldTests
{
    static void Hold(GameBoot boot, ItemStack stack)
    {
        boot.Server.Player.Inventory[0].Itemstack = stack;
        boot.Server.Player.Inventory[0].MarkDirty();
    }

    /// <summary>
    /// Trailing whitespace and carriage returns are stripped so that the expected strings can use
    /// "\n" only.
    /// </summary>
    static string Info(GameSide side, BlockPos pos) => side.World.GetBlock(pos).GetPlacedBlockInfo(side.World, pos, side.Player).Trim().Replace("\r", "");
    static ItemStack Ingot(GameSide side, string metal) => new(side.World.GetItem(new AssetLocation("game:ingot-" + metal)));

    [Fact]
    public void AWoodenFigurineImprintsARawMouldThatFiresInAPitKiln()
    {
        using var boot = Game.Boot();
        var pos = boot.Place("figurines:figurinemold-raw");
        // A sitting pose shows that the pose carries from figurine to raw mould to fired mould.
        Hold(boot, boot.Server.Figurine("wolf-male", "sit"));
        Assert.True(boot.InteractBlock(pos));
        Assert.Equal("Imprinted with: Male wolf, sitting\nReady to be fired in a pit kiln.", Info(boot.Client, pos));
        Assert.Equal("Raw figurine mould (Male wolf, sitting)", boot.Client.World.GetBlock(pos).GetPlacedBlockName(boot.Client.World, pos));

        boot.Give("game:drygrass");
        Assert.True(boot.InteractBlock(pos));
        var kiln = Assert.IsType<BlockEntityPitKiln>(boot.Server.World.GetBlockEntity(pos));
        // Fire is called directly on the server's kiln instead of waiting for it to burn.
        kiln.Fire();
        var fired = ((BlockEntityGroundStorage)boot.Client.World.GetBlockEntity(pos)).Inventory[0].Itemstack;
        Assert.Equal("figurines:figurinemold-fired", fired.Collectible.Code.ToString());
        // The fired mould keeps its design under MoldKey, and the material stays wood.
        Assert.Equal("wolf-male|sit|wood", FigurineData.Of(fired, FigurineData.MoldKey).MeshKey);
    }

    [Fact]
    public void RefusedImprintsAndKilnsChangeNothing()
    {
        using var boot = Game.Boot();
        var pos = boot.Place("figurines:figurinemold-raw");
        boot.Give("game:drygrass");
        // Dry grass on a blank mould counts as handled, yet it only raises the first error listed
        // below, and the mould stays blank.
        Assert.True(boot.InteractBlock(pos));
        Hold(boot, boot.Server.Figurine("deer", material: "copper"));
        Assert.False(boot.InteractBlock(pos));
        Assert.Equal("Blank: press a wooden figurine into it.", Info(boot.Server, pos));
        Hold(boot, boot.Server.Figurine("deer"));
        // A wooden deer takes, so the bear after it hits a mould that already holds an imprint.
        boot.InteractBlock(pos);
        Hold(boot, boot.Server.Figurine("bear-brown"));
        Assert.False(boot.InteractBlock(pos));
        // The client's in-game errors are listed in the order they were raised.
        Assert.Equal(new[] { "A blank mould is not worth firing.", "Only a wooden figurine leaves an imprint.", "This mould already holds an imprint." }, boot.ClientApi.IngameErrors);
        Assert.StartsWith("Imprinted with: Deer\n", Info(boot.Server, pos));
    }

    [Fact]
    public void AnEmptyHandPicksTheMouldUpWithItsDesign()
    {
        using var boot = Game.Boot();
        var pos = boot.Place("figurines:figurinemold-raw");
        Hold(boot, boot.Server.Figurine("deer"));
        boot.InteractBlock(pos);
        Hold(boot, null);
        Assert.True(boot.InteractBlock(pos));
        // Block id 0 on the client means the mould has been taken out of the world.
        Assert.Equal(0, boot.Client.World.GetBlock(pos).BlockId);
        var picked = boot.Server.Player.Inventory[0].Itemstack;
        Assert.Equal("deer|normal|wood", FigurineData.Of(picked, FigurineData.MoldKey).MeshKey);
        // Placing the picked-up stack elsewhere brings the imprint back, which shows the design
        // travels with the item.
        boot.Place("figurines:figurinemold-raw", x: 3, stack: picked);
        Assert.Equal("Imprinted with: Deer\nReady to be fired in a pit kiln.", Info(boot.Client, new BlockPos(3, 1, 0)));
    }

    /// <summary>
    /// Boots a fresh game and returns it, so the caller must dispose of it. A null design gives a
    /// blank fired mould.
    /// </summary>
    static (GameBoot, BlockPos, ILiquidMetalSink) FiredMould(FigurineData design)
    {
        var boot = Game.Boot();
        var stack = new ItemStack(boot.Server.Block("figurines:figurinemold-fired"));
        design?.WriteTo(stack, FigurineData.MoldKey);
        var pos = boot.Place("figurines:figurinemold-fired", stack: stack);
        return (boot, pos, (ILiquidMetalSink)boot.Server.World.GetBlockEntity(pos));
    }

    static void Pour(ILiquidMetalSink sink, ItemStack metal, int units)
    {
        Assert.True(sink.CanReceive(metal));
        // The units are passed by ref and the metal is poured at 1100 degrees.
        sink.ReceiveLiquidMetal(metal, ref units, 1100);
    }

    [Fact]
    public void MetalPouredIntoAFiredMouldHardensIntoTheFigurine()
    {
        var (boot, pos, sink) = FiredMould(new FigurineData { Creature = "wolf-male", Pose = "sit" });
        using var _ = boot;
        Pour(sink, Ingot(boot.Server, "copper"), 60);
        Pour(sink, Ingot(boot.Server, "copper"), 60);
        // Two pours of 60 end at 100/100, so the second pour only fills what is left.
        Assert.StartsWith("Imprinted with: Male wolf, sitting\n100/100 units of", Info(boot.Client, pos));
        // Taking the cast fails while the metal is still molten, and works after the long tick.
        Assert.False(boot.InteractBlock(pos));
        boot.Tick(20000);
        Assert.True(boot.InteractBlock(pos));
        Assert.Equal("wolf-male|sit|copper", FigurineData.Of(boot.Client.Player.Inventory[0].Itemstack).MeshKey);
        var mould = (BEFigurineMoldFired)boot.Server.World.GetBlockEntity(pos);
        // Taking the cast empties the mould's metal and fill level.
        Assert.Equal((null, 0), (mould.MetalContent, mould.FillLevel));
    }

    [Fact]
    public void AMouldTakesOnlyCastableMetalOfOneKindUntilFull()
    {
        var (boot, _, sink) = FiredMould(new FigurineData { Creature = "deer" });
        using var __ = boot;
        Assert.False(sink.CanReceive(Ingot(boot.Server, "lead")));
        Pour(sink, Ingot(boot.Server, "tin"), 50);
        // Once it holds tin, a different metal is refused.
        Assert.False(sink.CanReceive(Ingot(boot.Server, "copper")));
        Pour(sink, Ingot(boot.Server, "tin"), 50);
        // Full at 100 units, so even more tin is refused.
        Assert.False(sink.CanReceive(Ingot(boot.Server, "tin")));

        var (blankBoot, _, blank) = FiredMould(null);
        using var ___ = blankBoot;
        Assert.False(blank.CanReceive(Ingot(blankBoot.Server, "tin")));
    }

    [Fact]
    public void BreakingAMouldDropsItUnlessShatteredAndAnyCastFigurine()
    {
        var (boot, pos, sink) = FiredMould(new FigurineData { Creature = "deer" });
        using var _ = boot;
        Pour(sink, Ingot(boot.Server, "gold"), 100);
        boot.Tick(20000);
        boot.BreakBlock(pos);
        // The mould drops before the cast figurine, which keeps the gold the mould was filled
        // with.
        Assert.Equal(new[] { "figurines:figurinemold-fired", "figurines:figurine" }, boot.Server.World.Dropped.Select(d => d.Itemstack.Collectible.Code.ToString()));
        Assert.Equal("deer|normal|gold", FigurineData.Of(boot.Server.World.Dropped[1].Itemstack).MeshKey);

        var mould = boot.Server.World.Dropped[0].Itemstack;
        boot.Server.World.Dropped.Clear();
        boot.Place("figurines:figurinemold-fired", stack: mould);
        ((BEFigurineMoldFired)boot.Server.World.GetBlockEntity(pos)).Shattered = true;
        boot.BreakBlock(pos);
        Assert.Empty(boot.Server.World.Dropped);
    }
}
