/*
 * Checks the figurine box block: a placed box turns to face the player and is drawn turned, and
 * breaking one yields a single figurine drawn by metal weight. A fixed random roll makes that draw
 * exact. Separate cases cover a full inventory, which drops the figurine, and a box whose metals
 * offer no creature, which gives nothing and logs why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Figurines.Tests;

public class BoxTests
{
    /// <summary>
    /// Random whose NextDouble always returns the constructor value and whose Next(int) always
    /// returns 0, so a weighted draw lands on a known entry.
    /// </summary>
    sealed class Roll : Random
    {
        readonly double value;
        public Roll(double value) { this.value = value; }
        public override double NextDouble() => value;
        public override int Next(int maxValue) => 0;
    }

    /// <summary>
    /// Mesh pool that only records each mesh passed to AddMeshData, so the test can inspect what
    /// OnTesselation produced.
    /// </summary>
    sealed class Pool : ITerrainMeshPool
    {
        public readonly List<MeshData> Added = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) => Added.Add(data);
    }

    [Fact]
    public void APlacedBoxFacesThePlayerAndIsDrawnTurned()
    {
        using var boot = Game.Boot();
        (boot.Server.Player.Entity.Pos.X, boot.Server.Player.Entity.Pos.Z) = (3.5, 0.5);
        // The player is moved before placing, because the box takes its angle toward the player at
        // placement and the test expects that angle to be PIHALF.
        var pos = boot.Place("figurines:figurinebox-trader");
        var box = (BEFigurineBox)boot.Client.World.GetBlockEntity(pos);
        Assert.Equal(GameMath.PIHALF, box.MeshAngleRad, 4);

        var pool = new Pool();
        // OnTesselation must return true and add exactly one mesh; the tesselator's unturned block
        // mesh serves as the reference.
        Assert.True(box.OnTesselation(pool, null));
        ((ICoreClientAPI)boot.Client.Api).Tesselator.TesselateBlock(box.Block, out var plain);
        // A quarter turn about the centre: (x, z) becomes (z, 1 - x).
        var turned = pool.Added.Single();
        Assert.Equal(plain.xyz[2], turned.xyz[0], 4);
        Assert.Equal(1 - plain.xyz[0], turned.xyz[2], 4);

        var tree = new TreeAttribute();
        tree.SetFloat("meshAngleRad", GameMath.PIHALF);
        // Turning by 90 degrees takes PIHALF to 0, so the rotation is subtracted from the stored
        // angle.
        box.OnTransformed(boot.Client.World, tree, 90, null, null, null);
        Assert.Equal(0, tree.GetFloat("meshAngleRad"), 4);
        // A further 180 degrees from 0 gives PI rather than -PI, so the result is wrapped into a
        // positive range.
        box.OnTransformed(boot.Client.World, tree, 180, null, null, null);
        Assert.Equal(GameMath.PI, tree.GetFloat("meshAngleRad"), 4);
    }

    [Theory]
    [InlineData(0.5, "bear-brown|roar|silver")]  // 0.5 x (3 + 1) = 2 falls in silver's 3
    [InlineData(0.9, "wolf-male|howl|gold")]     // 3.6 is past silver, within gold
    public void BreakingABoxGivesOneFigurineDrawnByMetalWeight(double roll, string expected)
    {
        using var boot = Game.Boot();
        var pos = boot.Place("figurines:figurinebox-trader");
        // The fixed roll is installed after placing, so it only drives the draw made when the box
        // breaks.
        boot.Server.World.Rand = new Roll(roll);
        boot.BreakBlock(pos);
        // Block id 0 shows the box was removed.
        Assert.Equal(0, boot.Client.World.GetBlock(pos).BlockId);
        // The figurine goes straight into inventory slot 0, and its MeshKey reads
        // creature|pose|metal.
        Assert.Equal(expected, FigurineData.Of(boot.Client.Player.Inventory[0].Itemstack).MeshKey);
    }

    [Fact]
    public void ABoxWithoutRewardingMetalsGivesNothingAndAFullInventoryDropsTheFigurine()
    {
        using var boot = Game.Boot();
        var box = boot.Server.Block("figurines:figurinebox-ruin");
        // The handbook lists one figurine for each metal that has a posed creature.
        Assert.Equal(new[] { "chicken-rooster|strut|copper", "wolf-male|howl|gold" },
            box.GetDropsForHandbook(null, null).Select(d => FigurineData.Of(d.ResolvedItemstack).MeshKey));

        var pos = boot.Place("figurines:figurinebox-ruin", x: 1);
        // Slots 0 to 9 are filled so the figurine has nowhere to go and is dropped into the world.
        for (int i = 0; i < 10; i++) boot.Give("game:drygrass", i);
        boot.BreakBlock(pos);
        Assert.NotNull(FigurineData.Of(boot.Server.World.Dropped.Single().Itemstack));

        // Attributes are swapped at runtime: no creature has a lead pose, and gold's weight is 0,
        // so nothing can be drawn.
        box.Attributes = new JsonObject(JToken.Parse("{ metals: { lead: 1, gold: 0 } }"));
        boot.BreakBlock(boot.Place("figurines:figurinebox-ruin", x: 2));
        // The count stays at the one drop from the full-inventory case.
        Assert.Single(boot.Server.World.Dropped);
        Assert.Contains(boot.Server.Log.Lines, l => l.Contains("figurines:figurinebox-ruin opened but no creature has a pose for any of its metals"));
    }
}
