// Stand-in for the game's API (Vintagestory.API.Common and .Common.Entities): the core types a mod
// builds on. Each member does the plain thing its name says; the boot in StandIn.cs plays the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumItemClass { Block, Item }
    public enum EnumTool { Knife, Axe, Pickaxe }
    [Flags] public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumItemUseCancelReason { ReleasedMouse, ChangeSlot, Death, OutOfRange, Destroyed, MovedAway }
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }

    public interface ILogger
    {
        void Error(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Event(string format, params object[] args);
    }

    /// <summary>A domain and a path, written "domain:path"; no domain means the game's.</summary>
    [JsonConverter(typeof(AssetLocationConverter))]
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; set; }
        public string Path { get; set; }

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? "game" : domainAndPath[..colon].ToLowerInvariant();
            Path = colon < 0 ? domainAndPath : domainAndPath[(colon + 1)..];
        }

        public AssetLocation(string domain, string path) { Domain = domain ?? "game"; Path = path; }

        public AssetLocation Clone() => new(Domain, Path);
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix)) Path += appendix; return this; }
        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    class AssetLocationConverter : JsonConverter<AssetLocation>
    {
        public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.Value is string s ? new AssetLocation(s) : null;
        public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; set; }
        T ToObject<T>(JsonSerializerSettings settings = null);
    }

    public class Asset : IAsset
    {
        public Asset(AssetLocation location, byte[] data) { Location = location; Data = data; }
        public AssetLocation Location { get; }
        public byte[] Data { get; set; }
        public string ToText() => Encoding.UTF8.GetString(Data).TrimStart('\uFEFF');
        /// <summary>Json.NET reads property names case-insensitively and allows comments and unquoted keys.</summary>
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public interface IAssetManager
    {
        /// <summary>Every asset whose path begins so, in every domain or the one given.</summary>
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IAssetManager Assets { get; }
        IWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
    }

    public class ModInfo
    {
        public string ModID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        Mod GetMod(string modID);
    }

    /// <summary>What a mod adds to the game; the game calls these in the order they are listed.</summary>
    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        /// <summary>Puts the block there, replacing what was, with a new block entity where the block names one.</summary>
        void SetBlock(int blockId, BlockPos pos);
        void MarkBlockDirty(BlockPos pos);
        /// <summary>Saves the block entity and, on the server, sends its tree to the clients.</summary>
        void MarkBlockEntityDirty(BlockPos pos);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IList<CollectibleObject> Collectibles { get; }
        Item GetItem(AssetLocation code);
        Block GetBlock(AssetLocation code);
        Block GetBlock(int blockId);
        EntityProperties GetEntityType(AssetLocation code);
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    /// <summary>A fixed number of slots; a server inventory with a partner sends each changed slot to it.</summary>
    public class InventoryBase
    {
        readonly ItemSlot[] slots;

        public InventoryBase(int quantitySlots, IWorldAccessor world)
        {
            World = world;
            slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot(this)).ToArray();
        }

        public IWorldAccessor World { get; }
        /// <summary>The same inventory on the client.</summary>
        public InventoryBase Partner { get; set; }
        public int Count => slots.Length;
        public ItemSlot this[int slotId] => slots[slotId];
        public IEnumerable<ItemSlot> Slots => slots;

        public void OnSlotDirty(ItemSlot slot)
        {
            // A slot change reaches the client at once in this stub: the partner's slot at the
            // same index gets a clone resolved against the partner's world. The game's inventories
            // send slot changes to the other side as network packets.
            if (Partner != null) Partner[Array.IndexOf(slots, slot)].Itemstack = slot.Itemstack?.Clone().ResolveBlockOrItem(Partner.World);
        }
    }

    public class ItemSlot
    {
        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public InventoryBase Inventory { get; }
        public ItemStack Itemstack { get; set; }
        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        public void MarkDirty() => Inventory?.OnSlotDirty(this);

        /// <summary>Takes up to that many items out of the slot, emptying it when none are left.</summary>
        public ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }
    }

    public class ItemStack
    {
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
        }

        public CollectibleObject Collectible { get; set; }
        public EnumItemClass Class => Collectible is Block ? EnumItemClass.Block : EnumItemClass.Item;
        public Block Block => Collectible as Block;
        public int StackSize { get; set; }
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();

        public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };
        public string GetName() => Collectible.GetHeldItemName(this);

        /// <summary>Points the stack at the collectible of the same code in that world (the other side's).</summary>
        public ItemStack ResolveBlockOrItem(IWorldAccessor world)
        {
            // This stub returns the stack itself, and a code that world lacks leaves Collectible
            // null. The game's ResolveBlockOrItem returns a bool that says whether the collectible
            // was found.
            Collectible = Class == EnumItemClass.Block ? world.GetBlock(Collectible.Code) : world.GetItem(Collectible.Code);
            return this;
        }

        public override string ToString() => $"{StackSize}x {Collectible?.Code} {Attributes.ToJsonToken()}";
    }

    /// <summary>A stack as JSON writes it, resolved into an ItemStack once the collectibles exist.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type { get; set; }
        public AssetLocation Code { get; set; }
        public int StackSize { get; set; } = 1;
        public JsonObject Attributes { get; set; }
        [JsonIgnore] public ItemStack ResolvedItemstack { get; set; }

        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging = null)
        {
            CollectibleObject found = Type == EnumItemClass.Block ? world.GetBlock(Code) : world.GetItem(Code);
            if (found == null) { world.Logger.Warning("JsonItemStack of {0}: no {1} {2}", sourceForErrorLogging, Type, Code); return false; }
            ResolvedItemstack = new ItemStack(found, StackSize) { Attributes = TreeAttribute.FromJson(Attributes?.Token as JObject) };
            return true;
        }

        public JsonItemStack Clone() => new() { Type = Type, Code = Code?.Clone(), StackSize = StackSize, Attributes = Attributes, ResolvedItemstack = ResolvedItemstack?.Clone() };
    }

    public class CreativeTabAndStackList
    {
        public string[] Tabs { get; set; }
        public JsonItemStack[] Stacks { get; set; }
    }

    public class BlockDropItemStack
    {
        public BlockDropItemStack(ItemStack stack, float quantity = 1) { ResolvedItemstack = stack; Quantity = quantity; }
        public ItemStack ResolvedItemstack { get; }
        public float Quantity { get; }
    }

    /// <summary>How a collectible burns and what it turns into when fired or smelted.</summary>
    public class CombustibleProperties
    {
        public int BurnTemperature { get; set; }
        public int MeltingPoint { get; set; }
        public JsonItemStack SmeltedStack { get; set; }
        public CombustibleProperties Clone() => new() { BurnTemperature = BurnTemperature, MeltingPoint = MeltingPoint, SmeltedStack = SmeltedStack?.Clone() };
    }

    /// <summary>The variant parts of a code; a missing part reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key] { get => TryGetValue(key, out var value) ? value : null; set => base[key] = value; }
    }

    public class WorldInteraction
    {
        public string ActionLangCode { get; set; }
        public EnumMouseButton MouseButton { get; set; }
        public ItemStack[] Itemstacks { get; set; }
        public bool RequireFreeHand { get; set; }
    }

    public class BlockSelection
    {
        public BlockPos Position { get; set; }
        public BlockFacing Face { get; set; } = BlockFacing.UP;
        public Vec3d HitPosition { get; set; } = new(0.5, 1, 0.5);
        public bool DidOffset { get; set; }
    }

    public class EntitySelection
    {
        public Entity Entity { get; set; }
    }

    public abstract class CollectibleBehavior
    {
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        protected readonly CollectibleObject collObj;
        public virtual void Initialize(JsonObject properties) { }
    }

    /// <summary>Lets a collectible be put down on the ground, laid out as its storage properties say.</summary>
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }
        public GroundStorageProperties StorageProps { get; private set; }
        public override void Initialize(JsonObject properties) => StorageProps = properties.AsObject<GroundStorageProperties>() ?? new GroundStorageProperties();
    }

    public interface IRotatable
    {
        void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis);
    }

    /// <summary>An item or a block type.</summary>
    public abstract class CollectibleObject
    {
        public AssetLocation Code { get; set; }
        public string Class { get; set; }
        public JsonObject Attributes { get; set; }
        public VariantDictionary Variant { get; set; } = new();
        public EnumTool? Tool { get; set; }
        public int Durability { get; set; }
        public int MaxStackSize { get; set; } = 64;
        public AssetLocation ShapeLocation { get; set; }
        public CombustibleProperties CombustibleProps { get; set; }
        public CollectibleBehavior[] CollectibleBehaviors { get; set; } = Array.Empty<CollectibleBehavior>();
        public CreativeTabAndStackList[] CreativeInventoryStacks { get; set; }
        protected ICoreAPI api;

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }

        /// <summary>The code part counted from the right: "ingot-copper" ends in "copper".</summary>
        public string LastCodePart(int posFromRight = 0) { var parts = Code.Path.Split('-'); return parts[parts.Length - 1 - posFromRight]; }

        public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();

        public virtual string GetHeldItemName(ItemStack itemStack) => Lang.GetMatching(Code.Domain + ":" + (this is Block ? "block-" : "item-") + Code.Path);

        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // Only the durability line is written in this stub. The game's GetHeldItemInfo adds
            // further lines about the stack.
            if (Durability > 0 && inSlot.Itemstack != null) dsc.AppendLine($"Durability: {GetRemainingDurability(inSlot.Itemstack)} / {Durability}");
        }

        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", Durability);

        /// <summary>Wears the stack in the slot down; at no durability left it breaks and the slot empties.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            if (itemslot?.Itemstack == null || Durability <= 0) return;
            int left = GetRemainingDurability(itemslot.Itemstack) - amount;
            itemslot.Itemstack.Attributes.SetInt("durability", left);
            // A worn-out tool only empties the slot here. The game's DamageItem also plays a
            // breaking sound for a player.
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        /// <summary>Same collectible and attributes, leaving out the named subtrees.</summary>
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees)
            => thisStack.Collectible.Code.Equals(otherStack?.Collectible?.Code)
               && ((TreeAttribute)thisStack.Attributes).Equals(otherStack.Attributes, ignoreAttributeSubTrees);

        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) => CombustibleProps;

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
    }

    public class Item : CollectibleObject
    {
        public int ItemId { get; set; }
    }

    public class Block : CollectibleObject
    {
        public int BlockId { get; set; }
        public string EntityClass { get; set; }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => Array.Empty<WorldInteraction>();

        /// <summary>Places the block where the selection points, when nothing stands there.</summary>
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Only air (block id 0) gives way in this stub. The game's placement lets any
            // replaceable block be built over and first checks whether the player may build there.
            if (world.BlockAccessor.GetBlock(blockSel.Position).BlockId != 0) { failureCode = "notreplaceable"; return false; }
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position);
            return true;
        }

        /// <summary>
        /// This stub always drops one stack of the block itself. The game's GetDrops rolls the
        /// drops listed in the block's JSON.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => new[] { new ItemStack(this) };

        public virtual BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer) => new[] { new BlockDropItemStack(new ItemStack(this)) };

        /// <summary>On the server: drops what GetDrops gives at the block and leaves air.</summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // This stub has no game-mode check, break sound or particles. The game's OnBlockBroken
            // gives no drops to a player in creative mode.
            if (world.Side != EnumAppSide.Server) return;
            foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier)) world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new(this);

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));

        /// <summary>The block info text: what its block entity says of itself.</summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var dsc = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, dsc);
            return dsc.ToString();
        }
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api { get; set; }
        public BlockPos Pos { get; set; }
        public Block Block { get; set; }

        public virtual void Initialize(ICoreAPI api) { Api = api; }

        /// <summary>Saves the state; the server sends it to the clients, which redraw the block.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);

        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        /// <summary>
        /// Only the block code is written in this stub. The game's ToTreeAttributes also stores the
        /// position as posx, posy and posz.
        /// </summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree) => tree.SetString("blockCode", Block?.Code?.ToString());
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }

    // -- Shapes and animations -------------------------------------------

    public class CompositeTexture
    {
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation baseLocation) { Base = baseLocation; }
        public AssetLocation Base { get; set; }
        public CompositeTexture Clone() => new(Base?.Clone());
    }

    public class ShapeElementFace
    {
        public string Texture { get; set; }
    }

    /// <summary>One box of a shape, in 1/16 block units from its parent's From corner.</summary>
    public class ShapeElement
    {
        public string Name { get; set; }
        public double[] From { get; set; } = new double[3];
        public double[] To { get; set; } = new double[3];
        public Dictionary<string, ShapeElementFace> Faces { get; set; }
        public ShapeElement[] Children { get; set; }
        [JsonIgnore] public int JointId { get; set; }
    }

    public class AnimationKeyFrameElement
    {
        public double? OffsetX { get; set; }
        public double? OffsetY { get; set; }
        public double? OffsetZ { get; set; }
    }

    public class AnimationKeyFrame
    {
        public int Frame { get; set; }
        public Dictionary<string, AnimationKeyFrameElement> Elements { get; set; } = new();
    }

    public class Animation
    {
        public string Code { get; set; }
        public int QuantityFrames { get; set; }
        public AnimationKeyFrame[] KeyFrames { get; set; }
    }

    public class AnimationJoint
    {
        public int JointId { get; set; }
        public ShapeElement Element { get; set; }
    }

    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures { get; set; } = new();
        public ShapeElement[] Elements { get; set; }
        public Animation[] Animations { get; set; }
        [JsonIgnore] public Dictionary<int, AnimationJoint> JointsById { get; set; } = new();

        public static Shape TryGet(ICoreAPI api, AssetLocation location) => api.Assets.TryGet(location)?.ToObject<Shape>();

        public Shape Clone() => JsonConvert.DeserializeObject<Shape>(JsonConvert.SerializeObject(this));

        /// <summary>Gives a joint (numbered from 1) to each element that an animation moves.</summary>
        public void InitForAnimations(ILogger logger, string shapeNameForLogging)
        {
            if (Elements == null) throw new InvalidOperationException(shapeNameForLogging + " has no elements");
            var moved = (Animations ?? Array.Empty<Animation>()).SelectMany(a => a.KeyFrames ?? Array.Empty<AnimationKeyFrame>())
                .SelectMany(k => k.Elements.Keys).ToHashSet();
            JointsById = new();
            void Walk(ShapeElement[] elements)
            {
                foreach (var e in elements ?? Array.Empty<ShapeElement>())
                {
                    if (e.Name != null && moved.Contains(e.Name))
                    {
                        e.JointId = JointsById.Count + 1;
                        JointsById[e.JointId] = new AnimationJoint { JointId = e.JointId, Element = e };
                    }
                    Walk(e.Children);
                }
            }
            Walk(Elements);
        }
    }

    public class AnimationMetaData
    {
        public string Code { get; set; }
        public string Animation { get; set; }
        public float Weight { get; set; } = 1;
        public float AnimationSpeed { get; set; } = 1;
        public float EaseInSpeed { get; set; } = 1;
        public float EaseOutSpeed { get; set; } = 1;
        public EnumAnimationBlendMode BlendMode { get; set; }
        public float StartFrameOnce { get; set; }
        public AnimationMetaData Init() { Animation ??= Code; return this; }
    }

    public class RunningAnimation
    {
        public Animation Animation { get; set; }
        public AnimationMetaData MetaData { get; set; }
        public float CurrentFrame { get; set; }
        public float EasingFactor { get; set; }
    }

    /// <summary>
    /// Plays animations on a shape's joints. Its matrices (16 floats a joint, column by column, joint 0
    /// unmoved) move each joint by its keyframe offset at the current frame; rotation is left out.
    /// </summary>
    public class ClientAnimator
    {
        readonly Animation[] animations;
        readonly Dictionary<int, AnimationJoint> jointsById;
        readonly Dictionary<string, RunningAnimation> running = new();

        public ClientAnimator(Func<double> walkSpeedSupplier, Animation[] animations, ShapeElement[] rootElements, Dictionary<int, AnimationJoint> jointsById)
        {
            this.animations = animations ?? Array.Empty<Animation>();
            this.jointsById = jointsById ?? new();
            Matrices = new float[16 * (this.jointsById.Keys.DefaultIfEmpty(0).Max() + 1)];
        }

        public float[] Matrices { get; }

        public RunningAnimation GetAnimationState(string code) => running.GetValueOrDefault(code);

        public void OnFrame(Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode, float dt)
        {
            foreach (var meta in activeAnimationsByAnimCode.Values)
            {
                if (running.TryGetValue(meta.Animation, out var state))
                    state.CurrentFrame = (state.CurrentFrame + dt * 30 * meta.AnimationSpeed) % Math.Max(1, state.Animation.QuantityFrames);
                else if (animations.FirstOrDefault(a => a.Code == meta.Animation) is { } animation)
                    running[meta.Animation] = new RunningAnimation { Animation = animation, MetaData = meta, CurrentFrame = meta.StartFrameOnce };
            }

            for (int i = 0; i < Matrices.Length; i++) Matrices[i] = i % 16 % 5 == 0 ? 1 : 0;
            foreach (var state in running.Values)
            {
                // Keyframes are not blended in this stub: the last keyframe at or before the
                // current frame holds until the next one, and earlier frames take the first
                // keyframe. The game's animator interpolates between keyframes.
                var frame = state.Animation.KeyFrames.Where(k => k.Frame <= state.CurrentFrame).OrderBy(k => k.Frame).LastOrDefault() ?? state.Animation.KeyFrames[0];
                foreach (var joint in jointsById.Values)
                {
                    if (!frame.Elements.TryGetValue(joint.Element.Name, out var offset)) continue;
                    int at = joint.JointId * 16;
                    // EasingFactor is never raised in this stub, so it stays 0 and these offsets
                    // add nothing. The game's animator eases it toward 1 at EaseInSpeed.
                    Matrices[at + 12] += (float)(offset.OffsetX ?? 0) / 16 * state.EasingFactor;
                    Matrices[at + 13] += (float)(offset.OffsetY ?? 0) / 16 * state.EasingFactor;
                    Matrices[at + 14] += (float)(offset.OffsetZ ?? 0) / 16 * state.EasingFactor;
                }
            }
        }
    }

    /// <summary>Something an entity can wear, drawn with the shape it names.</summary>
    public interface IAttachableToEntity
    {
        AssetLocation GetAttachedShape(ItemStack stack, string slotCode);
        /// <summary>
        /// Only a collectible whose class implements the interface counts in this stub. The game's
        /// FromCollectible can also build one from the collectible's attachable attributes.
        /// </summary>
        static IAttachableToEntity FromCollectible(CollectibleObject collectible) => collectible as IAttachableToEntity;
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public Vec3d XYZ => new(X, Y, Z);
    }

    public class EntityControls
    {
        /// <summary>The sneak key; ShiftKey reads the same key.</summary>
        public bool Sneak { get; set; }
        /// <summary>
        /// One flag serves both in this stub. The game's EntityControls keeps the shift key apart
        /// from the sneak action.
        /// </summary>
        public bool ShiftKey { get => Sneak; set => Sneak = value; }
    }

    public class EntityClientProperties
    {
        [JsonProperty("shape")] public AssetLocation ShapeLocation { get; set; }
        public Dictionary<string, CompositeTexture> Textures { get; set; } = new();
        public float Size { get; set; } = 1;
        [JsonIgnore] public Shape LoadedShape { get; set; }
    }

    public class EntityProperties
    {
        public AssetLocation Code { get; set; }
        public EntityClientProperties Client { get; set; }
    }

    public class Entity
    {
        public IWorldAccessor World { get; set; }
        public ICoreAPI Api => World?.Api;
        public EntityPos Pos { get; } = new();
        public TreeAttribute Attributes { get; } = new();
        public SyncedTreeAttribute WatchedAttributes { get; } = new();
    }

    /// <summary>An item lying in the world.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack { get; set; }
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls { get; } = new();
        public virtual ItemSlot LeftHandItemSlot { get; set; }
        /// <summary>The animations playing now.</summary>
        public HashSet<string> Animations { get; } = new();
        /// <summary>
        /// Starting an animation only adds its code to this set. The game's StartAnimation plays it
        /// through the entity's animation manager.
        /// </summary>
        public void StartAnimation(string code) => Animations.Add(code);
        public void StopAnimation(string code) => Animations.Remove(code);
        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player { get; set; }
        public override bool TryGiveItemStack(ItemStack itemstack) => Player.InventoryManager.TryGiveItemstack(itemstack);
    }
}
