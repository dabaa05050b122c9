/*
 * Clay figurine moulds come in two blocks that share the Mold helpers and keep their design in a
 * "figurinemold" tree attribute, both on stacks and on block entities. A placed raw mould stores
 * its design in BEFigurineMoldRaw. Right-clicking it with a wooden figurine imprints the figurine,
 * with dry grass it swaps the mould into ground storage under a pit kiln, and with an empty hand
 * it picks the mould up. Firing goes through the raw block's combustible properties, which write
 * the design into the fired stack. The fired mould builds on the game's tool mould: placing it
 * copies the design into its block entity, and breaking it drops the mould, unless shattered,
 * along with any cast figurine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Figurines;

/// <summary>
/// Both mould blocks use these helpers, so stacks, names and info text work the same way for raw
/// and fired moulds.
/// </summary>
internal static class Mold {
    /// <summary>The design a mould stack carries, whichever of the two blocks it is.</summary>
    public static FigurineData DesignOf(ItemStack stack) => FigurineData.Of(stack, FigurineData.MoldKey);

    public static ItemStack StackWith(Block block, FigurineData design) {
        var stack = new ItemStack(block);
        // With a null design the stack gets no "figurinemold" attribute, which makes it a blank
        // mould.
        design?.WriteTo(stack, FigurineData.MoldKey);
        return stack;
    }

    /// <summary>"Bear, crouching" - the creature's name, with the pose after it unless it is the normal one.</summary>
    public static string DesignName(FigurineData design) {
        var name = ItemFigurine.CreatureName(design.Creature);
        // Only the first letter is raised, and an empty name is left as it is so the index does
        // not fail.
        name = name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
        // The pose text comes from the pose-<code> language key, and the "normal" pose adds
        // nothing.
        return design.Pose == "normal" ? name : $"{name}, {Lang.Get("figurines:pose-" + design.Pose)}";
    }

    /// <summary>A mould's own name: its block's, with what it is imprinted with once it is.</summary>
    public static string Name(Block block, FigurineData design) {
        // The language key follows the block's code path, so each mould block names itself.
        var kind = Lang.Get("figurines:block-" + block.Code.Path);
        return design == null ? kind : Lang.Get("figurines:mold-name-with", kind, DesignName(design));
    }

    /// <summary>What a mould's info shows: what it is imprinted with, and for a raw one
    /// whether it is blank or ready.</summary>
    public static void Info(StringBuilder dsc, FigurineData design, bool raw) {
        if (design != null) dsc.AppendLine(Lang.Get("figurines:mold-design", DesignName(design)));
        // The blank or ready line is shown only for raw moulds, because a fired mould always comes
        // from an imprinted one.
        if (raw) dsc.AppendLine(Lang.Get(design == null ? "figurines:mold-blank" : "figurines:mold-ready"));
    }

    /// <summary>The angle about Y towards the player, snapped to the nearest quarter turn.</summary>
    public static float FacingPlayer(IPlayer player, BlockSelection sel) {
        // When the selection was shifted onto the neighbouring block, the position steps back
        // along the face to the clicked block.
        var pos = sel.DidOffset ? sel.Position.AddCopy(sel.Face.Opposite) : sel.Position;
        var dx = player.Entity.Pos.X - (pos.X + sel.HitPosition.X);
        var dz = player.Entity.Pos.Z - (pos.Z + sel.HitPosition.Z);
        // The player's angle is divided by a quarter turn, rounded and multiplied back. For dx=2
        // and dz=1, atan2 gives 1.107, which divides to 0.705, rounds to 1 and comes out as π/2.
        return (float)Math.Round(Math.Atan2(dx, dz) / GameMath.PIHALF) * GameMath.PIHALF;
    }

    public static void Give(IWorldAccessor world, IPlayer player, ItemStack stack, BlockPos pos) {
        // When the inventory is full, the stack is dropped just above the block's centre.
        if (!player.InventoryManager.TryGiveItemstack(stack)) world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.2, 0.5));
    }
}

/// <summary>Clay, unfired: takes the imprint of a wooden figurine, then is fired in a pit kiln.</summary>
public sealed class BlockFigurineMoldRaw : Block {
    static readonly AssetLocation ClaySound = new("game:sounds/effect/clayform");

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
        // Both checks fail quietly, so the interaction falls back to the default handling.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEFigurineMoldRaw be) return false;
        if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;
        var held = byPlayer.InventoryManager.ActiveHotbarSlot;
        // This is null on the server, so the in-game error messages below appear only on the
        // client.
        var capi = world.Api as ICoreClientAPI;

        if (held.Itemstack?.Collectible is ItemFigurine) {
            var data = FigurineData.Of(held.Itemstack, FigurineData.Key);
            // Only a full wooden figurine can imprint, so metal figurines and stacks without data
            // are refused.
            if (data == null || data.Material != "wood") {
                capi?.TriggerIngameError(this, "notwood", Lang.Get("figurines:mold-needs-wood"));
                return false;
            }
            if (be.Design != null) { capi?.TriggerIngameError(this, "imprinted", Lang.Get("figurines:mold-already")); return false; }
            world.PlaySoundAt(ClaySound, blockSel.Position, 0, byPlayer, true);
            // Only the server records the design, and SetDesign then syncs it to clients. Both
            // sides return true, so the click counts as handled.
            if (world.Side == EnumAppSide.Server) be.SetDesign(data.In("wood"));
            return true;
        }

        if (held.Itemstack?.Collectible is ItemDryGrass) {
            // A blank mould still takes the click, so the grass is not used for anything else, but
            // only shows the error.
            if (be.Design == null) { capi?.TriggerIngameError(this, "notfireable", Lang.Get("figurines:mold-kiln-blank")); return true; }
            StartKiln(world, byPlayer, blockSel, be.Design);
            return true;
        }

        if (held.Empty) {
            // Picks the mould up, with whatever it is imprinted with, and leaves air behind.
            if (world.Side == EnumAppSide.Server) { Mold.Give(world, byPlayer, Mold.StackWith(this, be.Design), blockSel.Position); world.BlockAccessor.SetBlock(0, blockSel.Position); }
            return true;
        }
        return false;
    }

    // Puts the mould into a ground-storage pile in its place and tries to build a pit kiln
    // over it; if that fails, the imprinted mould is put back as it was.
    void StartKiln(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, FigurineData design) {
        var pos = blockSel.Position;
        // When the game's ground storage or pit kiln block is missing, nothing happens and the
        // mould stays where it is.
        if (world.GetBlock(new AssetLocation("groundstorage")) is not BlockGroundStorage storage
            || world.GetBlock(new AssetLocation("pitkiln")) is not BlockPitkiln kiln) return;
        // The mould's own ground-storable behaviour supplies the storage layout, and without it no
        // kiln is started.
        if (GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps is not { } props) return;

        // Replacing the block discards the mould's block entity, so the design parameter is the
        // only copy left to write into the stored stack.
        world.BlockAccessor.SetBlock(storage.BlockId, pos);
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityGroundStorage be) {
            // Forcing the props makes the pile use the mould's layout, whatever stack it would
            // normally infer.
            be.ForceStorageProps(props);
            be.MeshAngle = Mold.FacingPlayer(byPlayer, blockSel);
            be.Inventory[0].Itemstack = Mold.StackWith(this, design);
            be.Inventory[0].MarkDirty();
            // On success the pile and kiln stay. Otherwise control falls through and the mould is
            // restored.
            if (kiln.TryCreateKiln(world, byPlayer, pos)) return;
        }

        // This restores the raw mould and its design, whether the ground storage entity was
        // missing or the kiln could not be built.
        world.BlockAccessor.SetBlock(BlockId, pos);
        (world.BlockAccessor.GetBlockEntity(pos) as BEFigurineMoldRaw)?.SetDesign(design);
    }

    // A placed mould keeps the design its stack carried.
    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack) {
        var placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        // A stack without a design passes null, so the placed mould starts blank.
        if (placed && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEFigurineMoldRaw be) be.SetDesign(Mold.DesignOf(byItemStack));
        return placed;
    }

    // The design of the mould placed at a position, if any.
    static FigurineData DesignAt(IWorldAccessor world, BlockPos pos) =>
        (world.BlockAccessor.GetBlockEntity(pos) as BEFigurineMoldRaw)?.Design;

    /// <summary>
    /// Always drops exactly one mould with its design, and the quantity multiplier is not used.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) =>
        new[] { Mold.StackWith(this, DesignAt(world, pos)) };

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => Mold.StackWith(this, DesignAt(world, pos));
    public override string GetHeldItemName(ItemStack itemStack) => Mold.Name(this, Mold.DesignOf(itemStack));
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => Mold.Name(this, DesignAt(world, pos));

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        Mold.Info(dsc, Mold.DesignOf(inSlot.Itemstack), raw: true);
    }

    // Only an imprinted mould can be fired; what it fires into carries its design along.
    public override CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) {
        var baseProps = base.GetCombustibleProperties(world, stack, pos);
        // Queries with no stack get the block's own properties unchanged.
        if (stack == null) return baseProps;
        // Returning null for a blank mould, or one with no resolved fired stack, means it cannot
        // be fired.
        if (Mold.DesignOf(stack) == null || baseProps?.SmeltedStack?.ResolvedItemstack is not { } smelted) return null;
        // Both the properties and the resolved stack are cloned, so writing the design never
        // changes the block's shared combustible data.
        var props = baseProps.Clone();
        var copy = smelted.Clone();
        Mold.DesignOf(stack).WriteTo(copy, FigurineData.MoldKey);
        props.SmeltedStack.ResolvedItemstack = copy;
        return props;
    }

    // Imprinting while blank, kilning with dry grass once imprinted, and picking it up.
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) {
        var help = new List<WorldInteraction>();
        if (DesignAt(world, selection.Position) == null) {
            // The example figurine comes from the first creature, or "bear" if there is none, and
            // is shown as the item to imprint with.
            var stack = ItemFigurine.Make(world, new FigurineData { Creature = world.Api.ModLoader.GetModSystem<FigurinesModSystem>(true).Creatures.FirstOrDefault()?.Code ?? "bear" });
            help.Add(new WorldInteraction { ActionLangCode = "figurines:mold-help-imprint", MouseButton = EnumMouseButton.Right, Itemstacks = new[] { stack } });
        } else if (world.GetItem(new AssetLocation("drygrass")) is { } grass)
            help.Add(new WorldInteraction { ActionLangCode = "figurines:mold-help-kiln", MouseButton = EnumMouseButton.Right, Itemstacks = new[] { new ItemStack(grass) } });
        // Pickup is always offered, and it needs an empty hand to match the empty-hand branch of
        // the interaction.
        help.Add(new WorldInteraction { ActionLangCode = "figurines:mold-help-pickup", MouseButton = EnumMouseButton.Right, RequireFreeHand = true });
        // The mould's own hints come first, followed by the base block's.
        return help.Concat(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer)).ToArray();
    }
}

/// <summary>The design imprinted in a placed raw mould.</summary>
public sealed class BEFigurineMoldRaw : BlockEntity {
    /// <summary>
    /// Null means the mould is blank.
    /// </summary>
    public FigurineData Design { get; private set; }

    /// <summary>
    /// MarkDirty(true) sends the change to clients and redraws the block.
    /// </summary>
    public void SetDesign(FigurineData design) { Design = design; MarkDirty(true); }

    public override void ToTreeAttributes(ITreeAttribute tree) {
        base.ToTreeAttributes(tree);
        // The design is written under the same key that mould stacks use, and nothing is written
        // for a blank mould.
        Design?.WriteTo(tree.GetOrAddTreeAttribute(FigurineData.MoldKey));
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Reads back the subtree that ToTreeAttributes wrote, so a reload or client sync restores
        // the design.
        Design = FigurineData.FromTree(tree.GetTreeAttribute(FigurineData.MoldKey));
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) {
        base.GetBlockInfo(forPlayer, dsc);
        Mold.Info(dsc, Design, raw: true);
    }
}

/// <summary>Fired clay: a tool mould that casts the figurine it is imprinted with.</summary>
public sealed class BlockFigurineMoldFired : BlockToolMold {
    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack) {
        var placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        // Works the same as the raw mould: the placed mould takes its design from the stack.
        if (placed && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEFigurineMoldFired be) be.SetDesign(Mold.DesignOf(byItemStack));
        return placed;
    }

    // The mould with its design unless it shattered, and whatever figurine was cast in it.
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) {
        // Without its block entity, the block drops a plain mould with no design.
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEFigurineMoldFired be) return new[] { new ItemStack(this) };
        var drops = new List<ItemStack>();
        // A shattered mould drops nothing of itself, but a cast figurine is still returned when
        // CastFigurine gives one.
        if (!be.Shattered) drops.Add(Mold.StackWith(this, be.Design));
        var cast = be.CastFigurine();
        if (cast != null) drops.Add(cast);
        return drops.ToArray();
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) =>
        Mold.StackWith(this, (world.BlockAccessor.GetBlockEntity(pos) as BEFigurineMoldFired)?.Design);

    public override string GetHeldItemName(ItemStack itemStack) => Mold.Name(this, Mold.DesignOf(itemStack));
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) =>
        Mold.Name(this, (world.BlockAccessor.GetBlockEntity(pos) as BEFigurineMoldFired)?.Design);

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // Passing raw: false leaves out the blank or ready line, so only the design is shown.
        Mold.Info(dsc, Mold.DesignOf(inSlot.Itemstack), raw: false);
    }

    /// <summary>The codes of every material marked castable; empty if the mod system is not there.</summary>
    public static string[] CastableMetals(Block block) =>
        FigurinesModSystem.Instance?.Materials.Values.Where(m => m.Castable).Select(m => m.Code).ToArray() ?? Array.Empty<string>();
}
