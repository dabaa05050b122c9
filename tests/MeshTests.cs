/*
 * Checks the client meshes from FigurineMesher and SpecialMesher. It covers vertex counts, texture
 * coordinates inside the material's atlas slot, sizes in block units, the hand mesh fitted to one
 * block, building deferred in ground storage, unknown creatures cached as failed, and the caches
 * emptied once the game is disposed.
 */
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace Figurines.Tests;

public class MeshTests
{
    /// <summary>
    /// Returns the bounding box's width, height and depth plus its lowest Y. Vertex v is read from
    /// xyz at v * 3 + axis, and Aggregate without a seed throws for a mesh with no vertices.
    /// </summary>
    static (float X, float Y, float Z, float MinY) Size(MeshData mesh)
    {
        float Extent(int axis, bool max) => Enumerable.Range(0, mesh.VerticesCount).Select(v => mesh.xyz[v * 3 + axis]).Aggregate((a, b) => max ? System.Math.Max(a, b) : System.Math.Min(a, b));
        return (Extent(0, true) - Extent(0, false), Extent(1, true) - Extent(1, false), Extent(2, true) - Extent(2, false), Extent(1, false));
    }

    static FigurineData Data(string creature, string pose = "normal", string material = "wood") => new() { Creature = creature, Pose = pose, Material = material };

    [Fact]
    public void AFigurineIsItsCreaturesModelPosedStrippedAndSizedOnTheFloor()
    {
        using var boot = Game.Boot();
        var capi = (ICoreClientAPI)boot.Client.Api;
        var wolf = FigurineMesher.Get(capi, Data("wolf-male", material: "copper"));
        // Five boxes less the eye: 4 x 24 vertices, every one painted with the copper texture.
        Assert.Equal(96, wolf.VerticesCount);
        var copper = capi.BlockTextureAtlas[new AssetLocation("game:block/metal/ingot/copper")];
        // Only U, the even entries of Uv, is checked, against the copper slot's x1..x2 range in
        // the block atlas.
        Assert.All(Enumerable.Range(0, 96), v => Assert.InRange(wolf.Uv[v * 2], copper.x1, copper.x2));
        // 28 x 16 x 8 sixteenths, turned to face south: the longest side, 1.75 x 0.12 scale, runs along Z.
        var size = Size(wolf);
        Assert.Equal(0.21f, size.Z, 4);
        Assert.Equal(0.12f, size.Y, 4);
        Assert.Equal(0.06f, size.X, 4);
        // A lowest Y of 0 means the figurine stands on the block's floor.
        Assert.Equal(0, size.MinY, 4);
        // A creature's own Size overrides the settings.
        Assert.Equal(0.3f, Size(FigurineMesher.Get(capi, Data("bear-brown"))).Z, 4);

        // Sitting lowers the body and what hangs off it by four sixteenths: 12 of 16 high, at the same scale.
        Assert.Equal(0.75f * 0.12f, Size(FigurineMesher.Get(capi, Data("wolf-male", "sit"))).Y, 4);

        // The antlers are added to the deer; their texture goes into the atlas.
        Assert.Equal(5 * 24, FigurineMesher.Get(capi, Data("deer")).VerticesCount);
        Assert.NotNull(capi.BlockTextureAtlas[new AssetLocation("game:entity/gear/antler")]);
    }

    [Fact]
    public void InTheHandTheFigurineIsFittedIntoOneBlock()
    {
        using var boot = Game.Boot();
        var capi = (ICoreClientAPI)boot.Client.Api;
        var stack = boot.Client.Figurine("deer");
        var info = new ItemRenderInfo();
        // Assert.Same proves that OnBeforeRender hands out the cached item ref from GetItemRef,
        // not a fresh model.
        stack.Collectible.OnBeforeRender(capi, stack, EnumItemRenderTarget.Gui, ref info);
        Assert.Same(FigurineMesher.GetItemRef(capi, FigurineData.Of(stack)), info.ModelRef);
        var size = Size(info.ModelRef.Mesh);
        // The largest of the three extents is scaled to exactly one block.
        Assert.Equal(1, new[] { size.X, size.Y, size.Z }.Max(), 4);
        // The cached world mesh keeps its own size.
        Assert.True(Size(FigurineMesher.TryGet(capi, FigurineData.Of(stack))).Z < 0.5f);
    }

    [Fact]
    public void InGroundStorageTheMeshIsBuiltOnTheMainThreadThenRedrawn()
    {
        using var boot = Game.Boot();
        var pos = CarveTests.ReadyToCarve(boot);
        boot.InteractBlock(pos, 5);
        // The deer's antlers go into the atlas, which waits for the main thread; the game draws blocks off it.
        var storage = (BlockEntityGroundStorage)boot.Client.World.GetBlockEntity(pos);
        // Until the main thread has run, the slot has no mesh and its key carries the "|wait"
        // suffix. After one tick the deer's 120 vertices (5 boxes × 24) are in place, the suffix
        // is gone and the position is listed for redraw.
        Assert.Null(storage.Meshes[0]);
        Assert.Equal("figurines:figurine|deer|normal|wood|wait", storage.MeshKeys[0]);
        // Cleared here so that the Contains check below only sees redraws caused by this tick.
        boot.Client.World.Redrawn.Clear();
        boot.Tick();
        Assert.Equal(120, storage.Meshes[0].VerticesCount);
        Assert.Equal("figurines:figurine|deer|normal|wood", storage.MeshKeys[0]);
        Assert.Contains(pos, boot.Client.World.Redrawn);
    }

    [Fact]
    public void AnUnknownCreatureIsWarnedOnceAndCachedAsFailed()
    {
        using var boot = Game.Boot();
        var capi = (ICoreClientAPI)boot.Client.Api;
        Assert.Null(FigurineMesher.Get(capi, Data("dragon")));
        Assert.True(FigurineMesher.IsDone(capi, Data("dragon")));
        // A second pose of the same unknown creature also gives null without another warning, so
        // the warning is per creature, not per mesh key.
        Assert.Null(FigurineMesher.Get(capi, Data("dragon", "sit")));
        Assert.Single(boot.Client.Log.Lines, l => l.Contains("No creature 'dragon'"));
        var item = (ItemFigurine)boot.Client.World.GetItem(new AssetLocation("figurines:figurine"));
        // The failed mesh counts as done, so the item's cache key has no "|wait" suffix.
        Assert.Equal("figurines:figurine|dragon|normal|wood", item.GetMeshCacheKey(new ItemSlot(null) { Itemstack = boot.Client.Figurine("dragon") }));
    }

    [Fact]
    public void DesignsAreBuiltAtLevelFinalizeAndClearedOnLeavingTheWorld()
    {
        // No `using`, because the test disposes of the game partway through to check the cleanup.
        var boot = Game.Boot();
        var capi = (ICoreClientAPI)boot.Client.Api;
        var mod = boot.Client.System<FigurinesModSystem>();
        Assert.Contains("[Client Event] [Figurines] 6 trader / chess / Dave model(s) built", boot.Client.Log.Lines);
        // The first five insertions into the atlas are the material textures, in the order of
        // Materials.Values.
        Assert.Equal(mod.Materials.Values.Select(m => new AssetLocation(m.Texture)), ((TextureAtlas)capi.BlockTextureAtlas).Inserted.Take(5));

        var king = ItemFigurineSpecial.Make(boot.Client.World, mod.Special(new AssetLocation("figurines:chess"), "king"));
        var item = (ItemFigurineSpecial)king.Collectible;
        var slot = new ItemSlot(null) { Itemstack = king };
        var info = new ItemRenderInfo();
        item.OnBeforeRender(capi, king, EnumItemRenderTarget.HandTp, ref info);
        Assert.Equal(1, Size(info.ModelRef.Mesh).Y, 4);
        // Set on the floor at the design's scale: 12 sixteenths tall, times 1.2.
        Assert.Equal((0.9f, 0f), (Size(item.GenMesh(slot, capi.BlockTextureAtlas, null)).Y, Size(item.GenMesh(slot, null, null)).MinY), new Tolerance());
        Assert.Equal("figurines:chess|king", item.GetMeshCacheKey(slot));

        // Builds the deer mesh so that there is a cache entry for the disposal to clear.
        FigurineMesher.Get(capi, Data("deer"));
        boot.Dispose();
        Assert.False(FigurineMesher.IsDone(capi, Data("deer")));
        Assert.False(SpecialMesher.IsDone(mod.Special(new AssetLocation("figurines:chess"), "king")));
        Assert.True(info.ModelRef.Disposed);
        // Once the design is unbuilt, its cache key goes back to the "|wait" form.
        Assert.Equal("figurines:chess|king|wait", item.GetMeshCacheKey(slot));
    }

    /// <summary>
    /// Compares both floats to within 1e-4. GetHashCode is constant, so every pair falls through to
    /// Equals.
    /// </summary>
    sealed class Tolerance : System.Collections.Generic.IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) a, (float, float) b) => System.Math.Abs(a.Item1 - b.Item1) < 1e-4 && System.Math.Abs(a.Item2 - b.Item2) < 1e-4;
        public int GetHashCode((float, float) obj) => 0;
    }
}
