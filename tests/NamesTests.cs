/*
 * Checks display names, held-item descriptions and handbook pages for figurines, moulds, boxes and
 * the blank. Info gathers held-item text through GetHeldItemInfo. Lang reads keys in the figurines
 * domain, so the expected guide text follows the loaded language file rather than a fixed string.
 */
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace Figurines.Tests;

public class NamesTests
{
    static string Info(GameSide side, ItemStack stack)
    {
        var dsc = new StringBuilder();
        // The stack is wrapped in a slot with no inventory, since GetHeldItemInfo takes a slot.
        stack.Collectible.GetHeldItemInfo(new ItemSlot(null) { Itemstack = stack }, dsc, side.World, false);
        return dsc.ToString().Trim();
    }

    [Fact]
    public void FigurinesAreNamedByMaterialAndCreature()
    {
        using var boot = Game.Boot();
        var side = boot.Client;
        Assert.Equal("Copper male wolf figurine", side.Figurine("wolf-male", material: "copper").GetName());
        // The game's creature name, without what stands in brackets; the creature's own Name key.
        Assert.Equal("Wooden brown bear figurine", side.Figurine("bear-brown").GetName());
        Assert.Equal("Silver rooster figurine", side.Figurine("chicken-rooster", material: "silver").GetName());
        // Neither name known: the codes, the material's capitalised.
        Assert.Equal("Lead serpent-sea figurine", side.Figurine("serpent-sea", material: "lead").GetName());

        var item = side.World.GetItem(new AssetLocation("figurines:figurine"));
        var onlyMaterial = new ItemStack(item);
        // With only a material under the "figurine" tree the name is "Gold figurine", and with no
        // attributes at all it is plain "Figurine".
        onlyMaterial.Attributes.GetOrAddTreeAttribute("figurine").SetString("material", "gold");
        Assert.Equal("Gold figurine", onlyMaterial.GetName());
        Assert.Equal("Figurine", new ItemStack(item).GetName());
    }

    [Fact]
    public void FigurineInfoSaysHowItWasMadeOrWhichBoxGivesIt()
    {
        using var boot = Game.Boot();
        var side = boot.Client;
        // A carvable pose in wood reads as carved, and the normal pose in copper as cast. Reward
        // poses instead name the box that holds them.
        Assert.Equal("Carved from wood by hand.", Info(side, side.Figurine("wolf-male", "sit")));
        Assert.Equal("Cast in copper.", Info(side, side.Figurine("wolf-male", material: "copper")));
        // Gold is in both boxes: the trader's comes first. Copper only in the ruin's, tin in none.
        Assert.Equal("A collector's piece, found in traders' figurine boxes.", Info(side, side.Figurine("wolf-male", "howl", "gold")));
        Assert.Equal("A collector's piece, found in old figurine boxes.", Info(side, side.Figurine("chicken-rooster", "strut", "copper")));
        Assert.Equal("A collector's piece.", Info(side, side.Figurine("deer", "proud", "tin")));
    }

    [Fact]
    public void MouldsAndTheBlankNameAndDescribeTheirDesign()
    {
        using var boot = Game.Boot();
        var side = boot.Server;
        var raw = side.Block("figurines:figurinemold-raw");
        var fired = side.Block("figurines:figurinemold-fired");
        var sitting = new ItemStack(raw);
        // Only creature and pose are written under MoldKey; no material is set.
        new FigurineData { Creature = "wolf-male", Pose = "sit" }.WriteTo(sitting, FigurineData.MoldKey);
        Assert.Equal("Raw figurine mould (Male wolf, sitting)", sitting.GetName());
        // Carriage returns are removed so that the comparison holds whatever line ending the game
        // uses.
        Assert.Equal("Imprinted with: Male wolf, sitting\nReady to be fired in a pit kiln.", Info(side, sitting).Replace("\r", ""));
        Assert.Equal("Blank: press a wooden figurine into it.", Info(side, new ItemStack(raw)));
        Assert.Equal("Raw figurine mould", new ItemStack(raw).GetName());

        var standing = new ItemStack(fired);
        new FigurineData { Creature = "deer" }.WriteTo(standing, FigurineData.MoldKey);
        Assert.Equal("Fired figurine mould (Deer)", standing.GetName());
        // The fired mould only names its imprint, with no kiln hint.
        Assert.Equal("Imprinted with: Deer", Info(side, standing));

        var blank = boot.Place("figurines:figurineblank");
        Assert.Equal("Right-click to choose what to carve.", boot.Client.Block("figurines:figurineblank").GetPlacedBlockInfo(boot.Client.World, blank, boot.Client.Player).Trim());
    }

    [Fact]
    public void HandbookGroupsFigurinesByFamilyWithTheirSections()
    {
        // The extra asset folder from the tests brings in creatures and metals beyond the shipped
        // ones, such as the golem, mithril and orichalcum.
        using var boot = Game.Boot(Path.Combine(Game.Root, "tests", "data", "assets"));
        var capi = (ICoreClientAPI)boot.Client.Api;
        var pages = HandbookPages.Of(capi, boot.Client.World.GetItem(new AssetLocation("figurines:figurine")));
        // Families: a creaturegroup name, a creature's own name, the code with its dashes as spaces.
        Assert.Equal(new[] { "Bear figurines", "Farm bird figurines", "Deer figurines", "Golem figurines", "Sea serpent figurines", "Wolf pack figurines" },
            pages.Select(p => p.Title));
        var wolves = pages.Last();
        // Creative stacks (wood, copper and the first other mod's metal) and requirements (every other castable metal).
        Assert.Equal(3 + 5 + 4 * 2, wolves.Stacks.Count);
        Assert.Contains(wolves.Stacks, s => FigurineData.Of(s).MeshKey == "wolf-female|normal|orichalcum");
        // The expected metals stand in alphabetical order.
        Assert.Contains("Castable metals\nCopper, Gold, Mithril, Orichalcum, Silver, Tin\nMaking figurines\n", wolves.Text);
        // The golem's only pose is a reward: its page lists no metals.
        var golem = pages.Single(p => p.Title == "Golem figurines");
        Assert.Equal("golem|rare|mithril", FigurineData.Of(golem.Stacks.Single()).MeshKey);
        Assert.DoesNotContain("Castable metals", golem.Text);

        // Every page of a block is joined with "|", so a block with more than one page would show
        // all of them.
        string Text(string code) => string.Join("|", HandbookPages.Of(capi, boot.Client.Block(code)).Select(p => p.Text));
        Assert.Equal("Metals inside\n75% Silver, 25% Gold\nMaking figurines\n" + Lang("handbook-guide-text"), Text("figurines:figurinebox-trader"));
        Assert.StartsWith("Metals inside\n67% Copper, 33% Gold\n", Text("figurines:figurinebox-ruin"));
        Assert.Contains("Castable metals\nCopper, Gold, Mithril, Orichalcum, Silver, Tin\nMaking figurines", Text("figurines:figurinemold-raw"));
        Assert.Equal("Making figurines\n" + Lang("handbook-guide-text"), Text("figurines:figurineblank"));
        var chess = HandbookPages.Of(capi, boot.Client.World.GetItem(new AssetLocation("figurines:chess")));
        // The chess item gets one page per piece, in this order, and each page ends with the guide
        // text.
        Assert.Equal(new[] { "King", "Queen", "Pawn" }, chess.Select(p => p.Title));
        Assert.All(chess, p => Assert.EndsWith(Lang("handbook-guide-text"), p.Text));
    }

    static string Lang(string key) => Vintagestory.API.Config.Lang.Get("figurines:" + key);
}
