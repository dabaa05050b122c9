// Stand-in for the game's content classes (Vintagestory.GameContent): the knife, dry grass, wearable
// gear, ground storage, the pit kiln, the tool mould, and the smallest handbook. Each does the
// plain real thing its name says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A knife: holding use swings it for a second.</summary>
    public class ItemKnife : Item
    {
        /// <summary>
        /// The stub plays the same cut animation whatever is aimed at and ends after one second
        /// with no effect, while the game's knife acts on its target, such as harvesting a dead
        /// animal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            byEntity.StartAnimation("knifecut");
            handling = EnumHandHandling.PreventDefault;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => secondsUsed < 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => byEntity.StopAnimation("knifecut");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            byEntity.StopAnimation("knifecut");
            return true;
        }
    }

    /// <summary>Dry grass, the kindling a pit kiln is lit with.</summary>
    public class ItemDryGrass : Item { }

    /// <summary>Gear that an entity wears, drawn with the shape its item type names.</summary>
    public class ItemWearableAttachment : Item, IAttachableToEntity
    {
        public AssetLocation GetAttachedShape(ItemStack stack, string slotCode) => ShapeLocation;
    }

    public static class EntityBehaviorContainer
    {
        /// <summary>Adds the gear's shape elements and textures to the entity's shape.</summary>
        public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta,
            string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> textures, Dictionary<string, CompositeTexture> overrideTextures)
        {
            // Gear elements are appended at the top level of the shape, and willDeleteElements and
            // overrideTextures are left unused here; the game's method hangs each gear element
            // under the entity element its StepParentName names.
            var location = iatta.GetAttachedShape(stack, slotCode)?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            if (location == null || Shape.TryGet(api, location) is not { } gear)
            {
                api.Logger.Warning("Gear shape {0} for {1} not found", location, shapePathForLogging);
                return entityShape;
            }
            entityShape.Elements = (entityShape.Elements ?? Array.Empty<ShapeElement>()).Concat(gear.Elements ?? Array.Empty<ShapeElement>()).ToArray();
            foreach (var (code, texture) in gear.Textures)
            {
                entityShape.Textures[code] = texture;
                textures[code] = new CompositeTexture(texture);
                targetAtlas.GetOrInsertTexture(textures[code], out _, out _);
            }
            return entityShape;
        }
    }

    public enum EnumGroundStorageLayout { SingleCenter, Halves, WallHalves, Quadrants, Stacking }

    public class GroundStorageProperties
    {
        public EnumGroundStorageLayout Layout { get; set; } = EnumGroundStorageLayout.SingleCenter;
        public GroundStorageProperties Clone() => new() { Layout = Layout };
    }

    public interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
        string GetMeshCacheKey(ItemSlot slot);
    }

    public class DisplayableAttributes { }

    public interface IDisplayableProps
    {
        DisplayableAttributes GetDisplayableProps(ItemSlot inSlot, string displayType);
    }

    /// <summary>A block entity that shows what its inventory holds.</summary>
    public abstract class BlockEntityDisplay : BlockEntity
    {
        public InventoryBase Inventory { get; protected set; }
        /// <summary>The mesh of each slot, as its collectible gave it, and the key it was asked for under.</summary>
        public MeshData[] Meshes { get; private set; } = Array.Empty<MeshData>();
        public string[] MeshKeys { get; private set; } = Array.Empty<string>();

        /// <summary>On the client, asks each contained mesh source for its mesh.</summary>
        public virtual void updateMeshes()
        {
            if (Api is not ICoreClientAPI capi || Inventory == null) return;
            Meshes = Inventory.Slots.Select(slot => (slot.Itemstack?.Collectible as IContainedMeshSource)?.GenMesh(slot, capi.BlockTextureAtlas, Pos)).ToArray();
            MeshKeys = Inventory.Slots.Select(slot => (slot.Itemstack?.Collectible as IContainedMeshSource)?.GetMeshCacheKey(slot)).ToArray();
        }
    }

    public class BlockGroundStorage : Block
    {
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage)?.Inventory.Slots.Where(s => !s.Empty).Select(s => s.Itemstack.Clone()).ToArray()
               ?? Array.Empty<ItemStack>();
    }

    /// <summary>Items put down on the ground, laid out as their storage properties say.</summary>
    public class BlockEntityGroundStorage : BlockEntityDisplay
    {
        bool forced;
        public GroundStorageProperties StorageProps { get; private set; }
        public float MeshAngle { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory ??= new InventoryBase(4, api.World);
        }

        public void ForceStorageProps(GroundStorageProperties props)
        {
            StorageProps = props;
            forced = true;
        }

        /// <summary>Unless forced, takes the layout from the given (or the first) stack's ground-storable behaviour.</summary>
        public void DetermineStorageProperties(ItemSlot sourceSlot)
        {
            if (forced) return;
            var stack = sourceSlot?.Itemstack ?? Inventory.Slots.FirstOrDefault(s => !s.Empty)?.Itemstack;
            StorageProps = stack?.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps ?? StorageProps;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("meshAngle", MeshAngle);
            tree.SetBool("forcedProps", forced);
            if (StorageProps != null) tree.SetString("layout", StorageProps.Layout.ToString());
            for (int i = 0; i < Inventory.Count; i++) tree.SetItemstack("slot" + i, Inventory[i].Itemstack);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MeshAngle = tree.GetFloat("meshAngle");
            forced = tree.GetBool("forcedProps");
            if (Enum.TryParse(tree.GetString("layout"), out EnumGroundStorageLayout layout)) StorageProps = new GroundStorageProperties { Layout = layout };
            Inventory ??= new InventoryBase(4, worldAccessForResolve);
            for (int i = 0; i < Inventory.Count; i++) Inventory[i].Itemstack = tree.GetItemstack("slot" + i)?.Clone().ResolveBlockOrItem(worldAccessForResolve);
        }

        /// <summary>Replaces this with the given block, whose ground storage takes the layout, the angle and these stacks.</summary>
        public BlockEntityGroundStorage MoveInto(int blockId, ItemStack[] stacks)
        {
            var (props, angle) = (StorageProps, MeshAngle);
            Api.World.BlockAccessor.SetBlock(blockId, Pos);
            if (Api.World.BlockAccessor.GetBlockEntity(Pos) is not BlockEntityGroundStorage storage) return null;
            storage.ForceStorageProps(props);
            storage.MeshAngle = angle;
            for (int i = 0; i < stacks.Length; i++) storage.Inventory[i].Itemstack = stacks[i];
            storage.MarkDirty(true);
            return storage;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var slot in Inventory.Slots.Where(s => !s.Empty)) dsc.AppendLine(slot.Itemstack.GetName());
        }
    }

    public class BlockPitkiln : Block
    {
        /// <summary>Builds a kiln over the filled ground storage at the position: it takes over the stacks.</summary>
        public bool TryCreateKiln(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            // byPlayer is ignored, so any non-empty ground storage becomes a kiln, while the
            // game's kiln also needs its building material in the player's hand.
            if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityGroundStorage storage || storage.Inventory.Slots.All(s => s.Empty)) return false;
            return storage.MoveInto(BlockId, storage.Inventory.Slots.Select(s => s.Itemstack).ToArray()) is BlockEntityPitKiln;
        }
    }

    /// <summary>A lit pit kiln: firing turns each stack into what its combustible properties smelt it to, left in ground storage.</summary>
    public class BlockEntityPitKiln : BlockEntityGroundStorage
    {
        /// <summary>
        /// Firing is instant here, with no fuel or burn time, while the game's pit kiln burns for
        /// hours of game time before its stacks are fired.
        /// </summary>
        public void Fire()
        {
            var world = Api.World;
            var fired = Inventory.Slots.Select(slot => slot.Itemstack is { } stack
                && stack.Collectible.GetCombustibleProperties(world, stack, Pos)?.SmeltedStack?.ResolvedItemstack is { } smelted
                    ? new ItemStack(smelted.Collectible, stack.StackSize) { Attributes = smelted.Attributes.Clone() } : slot.Itemstack).ToArray();
            MoveInto(world.GetBlock(new AssetLocation("groundstorage")).BlockId, fired);
        }
    }

    public interface ILiquidMetalSink
    {
        bool CanReceive(ItemStack key);
        void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temperature);
    }

    /// <summary>Right-click takes what the tool mould holds.</summary>
    public class BlockToolMold : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityToolMold be && be.OnPlayerInteract(byPlayer);
    }

    /// <summary>
    /// A mould that molten metal is poured into: its block's requiredUnits fill it, and the metal
    /// hardens as it cools, 50 degrees a second of game time.
    /// </summary>
    public class BlockEntityToolMold : BlockEntity
    {
        const float CoolingPerSecond = 50, HardenedBelow = 300;
        float pourTemperature;
        long pouredAtMs;

        public ItemStack MetalContent { get; set; }
        public int FillLevel { get; set; }
        public int RequiredUnits { get; private set; } = 100;
        public bool Shattered { get; set; }
        public bool IsFull => FillLevel >= RequiredUnits;
        public float Temperature => MetalContent == null ? 20 : Math.Max(20, pourTemperature - (Api.World.ElapsedMilliseconds - pouredAtMs) / 1000f * CoolingPerSecond);
        public bool IsHardened => Temperature < HardenedBelow;
        /// <summary>How often the contents were redrawn.</summary>
        public int RendererUpdates { get; private set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RequiredUnits = Block.Attributes?["requiredUnits"].AsInt(100) ?? 100;
        }

        public void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temperature)
        {
            if (MetalContent == null) { MetalContent = key.Clone(); MetalContent.StackSize = 1; }
            int taken = Math.Min(transferedAmount, RequiredUnits - FillLevel);
            FillLevel += taken;
            transferedAmount -= taken;
            pourTemperature = temperature;
            pouredAtMs = Api.World.ElapsedMilliseconds;
            MarkDirty(true);
        }

        /// <summary>
        /// In this stub this always ends in false, while the game's mould, once full and hardened,
        /// gives the player the cast item.
        /// </summary>
        public bool OnPlayerInteract(IPlayer byPlayer) => TryTakeContents(byPlayer);

        /// <summary>The plain mould casts nothing of its own to take out.</summary>
        protected virtual bool TryTakeContents(IPlayer byPlayer) => false;

        /// <summary>
        /// This only counts calls here, while the game's mould hands its current contents to a
        /// renderer that draws them.
        /// </summary>
        public void UpdateRenderer() => RendererUpdates++;

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetItemstack("contents", MetalContent);
            tree.SetInt("fillLevel", FillLevel);
            tree.SetBool("shattered", Shattered);
            tree.SetFloat("pourTemperature", pourTemperature);
            tree.SetString("pouredAtMs", pouredAtMs.ToString());
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MetalContent = tree.GetItemstack("contents")?.Clone().ResolveBlockOrItem(worldAccessForResolve);
            FillLevel = tree.GetInt("fillLevel");
            Shattered = tree.GetBool("shattered");
            pourTemperature = tree.GetFloat("pourTemperature");
            pouredAtMs = long.TryParse(tree.GetString("pouredAtMs"), out var at) ? at : 0;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (MetalContent == null) return;
            dsc.AppendLine($"{FillLevel}/{RequiredUnits} units of {MetalContent.GetName()}");
            dsc.AppendLine(IsHardened ? "Hardened" : "Liquid");
        }
    }

    // -- The handbook -----------------------------------------------------

    public class HandbookPage
    {
        public string Title;
        public List<ItemStack> Stacks = new();
        public string Text;
    }

    public static class HandbookPages
    {
        /// <summary>A collectible's handbook pages: one a creative stack (or its plain stack), titled with its name, with its info as text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<HandbookPage> Of(ICoreClientAPI capi, CollectibleObject collectible)
        {
            var stacks = collectible.CreativeInventoryStacks?.SelectMany(list => list.Stacks).Select(s => s.ResolvedItemstack).Where(s => s != null).ToList();
            if (!(stacks?.Count > 0)) stacks = new List<ItemStack> { new(collectible) };
            return stacks.Select(stack =>
            {
                var dsc = new StringBuilder();
                collectible.GetHeldItemInfo(new ItemSlot(null) { Itemstack = stack }, dsc, capi.World, false);
                return new HandbookPage { Title = stack.GetName(), Stacks = new List<ItemStack> { stack }, Text = dsc.ToString() };
            }).ToList();
        }
    }
}
