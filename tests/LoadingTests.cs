/*
 * Boots the mod and checks what loading leaves behind. It covers the definition lists on the
 * server and the client, the server's patched artisan trade list beside the client's unpatched
 * copy, and the order of the figurine item's creative stacks. Each test boots its own game and
 * disposes of it at the end of the method through `using`.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Xunit;

namespace Figurines.Tests;

public class LoadingTests
{
    [Fact]
    public void BootLoadsTheShippedDefinitionsOnBothSides()
    {
        using var boot = Game.Boot();
        // Both sides are checked because each keeps its own definition lists, but the summary line
        // is only ever looked up in the server's log.
        foreach (var side in new[] { boot.Server, boot.Client })
        {
            var mod = side.System<FigurinesModSystem>();
            // Codes are compared in this exact order, so a sixth creature or a change of order
            // fails the test.
            Assert.Equal(new[] { "bear-brown", "chicken-rooster", "deer", "wolf-female", "wolf-male" }, mod.Creatures.Select(c => c.Code));
            Assert.Equal(5, mod.Materials.Count);
            Assert.Equal(6, mod.Specials.Count);
            Assert.Contains("[Server Event] [Figurines] 5 creature(s), 5 material(s), 6 trader / chess / Welvavel design(s) loaded", boot.Server.Log.Lines);
            // Any log line on either side that contains "Error" or "Warning" fails the test.
            Assert.DoesNotContain(side.Log.Lines, l => l.Contains("Error") || l.Contains("Warning"));
        }
    }

    [Fact]
    public void TheServersTraderListHoldsThePatchEntries()
    {
        using var boot = Game.Boot();
        // The asset's raw bytes are read as UTF-8 JSON, so the test sees the file as patched
        // rather than any parsed trade object.
        var list = JObject.Parse(Encoding.UTF8.GetString(boot.Server.Api.Assets.TryGet(new AssetLocation("game:config/tradelists/artisan.json")).Data));
        // The game's own entry stays first and the figurine entry follows it, in both lists.
        Assert.Equal(new[] { "game:knife-flint", "figurines:figurineblank" }, list["selling"]["list"].Select(e => (string)e["code"]));
        Assert.Equal(new[] { "game:drygrass", "figurines:figurine" }, list["buying"]["list"].Select(e => (string)e["code"]));
        // The client's copy is left as it was.
        var client = JObject.Parse(Encoding.UTF8.GetString(boot.Client.Api.Assets.TryGet(new AssetLocation("game:config/tradelists/artisan.json")).Data));
        Assert.Single(client["selling"]["list"]);
    }

    [Fact]
    public void CreativeStacksAreTheCarvablePosesTheFirstInCopperAndTheRewardPosesInTheirMaterial()
    {
        using var boot = Game.Boot();
        var item = boot.Server.World.GetItem(new AssetLocation("figurines:figurine"));
        // Each stack is reduced to its "creature|pose|material" MeshKey, so both content and order
        // are compared as one sequence.
        var stacks = item.CreativeInventoryStacks.Single().Stacks.Select(s => FigurineData.Of(s.ResolvedItemstack).MeshKey);
        // For each creature in code order, the carvable poses come in wood, then the first one in
        // copper, then any reward pose in its own material. For example, wolf-male gives normal
        // and sit in wood, normal in copper and howl in gold.
        Assert.Equal(new[]
        {
            "bear-brown|normal|wood", "bear-brown|normal|copper", "bear-brown|roar|silver",
            "chicken-rooster|normal|wood", "chicken-rooster|normal|copper", "chicken-rooster|strut|copper",
            "deer|normal|wood", "deer|normal|copper", "deer|proud|tin",
            "wolf-female|normal|wood", "wolf-female|normal|copper",
            "wolf-male|normal|wood", "wolf-male|sit|wood", "wolf-male|normal|copper", "wolf-male|howl|gold",
        }, stacks);
    }
}
