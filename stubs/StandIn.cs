// Stand-in for the game itself: the boot that plays the game's part. It reads the asset folders,
// builds a server side and a client side (each with its API, world and one player), runs the
// mods' lifecycle on both, turns a small game loop, and passes on what the server sends a client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public class ConsoleLogger : ILogger
    {
        readonly string side;
        public ConsoleLogger(string side) { this.side = side; }
        public List<string> Lines { get; } = new();

        void Log(string level, string format, object[] args)
        {
            string line = $"[{side} {level}] {(args.Length == 0 ? format : string.Format(format, args))}";
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Event(string format, params object[] args) => Log("Event", format, args);
    }

    /// <summary>Every file below each asset folder's domain folders, read into memory.</summary>
    public class AssetManager : IAssetManager
    {
        readonly List<Asset> assets = new();

        public AssetManager(IEnumerable<string> folders)
        {
            foreach (var domainDir in folders.SelectMany(Directory.GetDirectories).OrderBy(d => d, StringComparer.Ordinal))
                foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    assets.Add(new Asset(new AssetLocation(Path.GetFileName(domainDir), Path.GetRelativePath(domainDir, file).Replace('\\', '/')), File.ReadAllBytes(file)));
        }

        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
            => assets.Where(a => a.Location.Path.StartsWith(pathBegins) && (domain == null || a.Location.Domain == domain)).Cast<IAsset>().ToList();

        public IAsset TryGet(AssetLocation location, bool loadAsset = true) => assets.FirstOrDefault(a => a.Location.Equals(location));
    }

    public class ModLoader : IModLoader
    {
        public List<ModSystem> Systems { get; } = new();
        public Dictionary<string, Mod> Mods { get; } = new();
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
        public Mod GetMod(string modID) => Mods.GetValueOrDefault(modID);
    }

    public abstract class CoreAPIBase : ICoreAPI
    {
        public abstract EnumAppSide Side { get; }
        public ILogger Logger { get; protected init; }
        public IAssetManager Assets { get; set; }
        public GameWorld GameWorld { get; set; }
        public IWorldAccessor World => GameWorld;
        public ModLoader Loader { get; } = new();
        public IModLoader ModLoader => Loader;
        public Dictionary<string, object> ObjectCache { get; } = new();
        public Dictionary<string, Type> ItemClasses { get; } = new();
        public Dictionary<string, Type> BlockClasses { get; } = new();
        public Dictionary<string, Type> BlockEntityClasses { get; } = new();
        public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
    }

    public class ServerCoreAPI : CoreAPIBase, ICoreServerAPI
    {
        public ServerCoreAPI() { Logger = new ConsoleLogger("Server"); }
        public override EnumAppSide Side => EnumAppSide.Server;
    }

    /// <summary>The client's API: events, network, drawing and GUI in one place, recording what was asked.</summary>
    public class ClientCoreAPI : CoreAPIBase, ICoreClientAPI, IClientEventAPI, IClientNetworkAPI, IRenderAPI, IGuiAPI
    {
        readonly Queue<Action> mainThreadTasks = new();
        readonly Dictionary<long, (Action<float> Handler, int Interval, long Next)> tickListeners = new();
        long nextListenerId = 1;

        public ClientCoreAPI() { Logger = new ConsoleLogger("Client"); }
        public override EnumAppSide Side => EnumAppSide.Client;
        IClientWorldAccessor ICoreClientAPI.World => GameWorld;
        public IClientEventAPI Event => this;
        public ITesselatorAPI Tesselator { get; } = new Tesselator();
        public IRenderAPI Render => this;
        public ITextureAtlasAPI BlockTextureAtlas { get; } = new TextureAtlas();
        public IClientNetworkAPI Network => this;
        public IGuiAPI Gui => this;
        public List<GuiDialog> OpenedGuis { get; } = new();
        public List<string> IngameErrors { get; } = new();
        public List<string> ChatMessages { get; } = new();
        public List<MultiTextureMeshRef> Uploaded { get; } = new();
        /// <summary>The server side, which the client's packets reach.</summary>
        public GameSide Server { get; set; }

        public event Action LeaveWorld;
        public event Action LevelFinalize;
        public void OnLevelFinalize() => LevelFinalize?.Invoke();
        public void OnLeaveWorld() => LeaveWorld?.Invoke();

        /// <summary>
        /// Like the game, this runs the task later on the main thread. Here that happens at the
        /// next RunLoop turn, and the code argument is not used.
        /// </summary>
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            // Elapsed time only moves in 100 ms turns here, so a listener is late by up to one
            // turn. For example, a 250 ms listener registered at 0 is due at 250, first fires at
            // the 300 turn, and is then due at 550.
            tickListeners[nextListenerId] = (onGameTick, millisecondInterval, GameWorld.ElapsedMilliseconds + millisecondInterval + initialDelayOffsetMs);
            return nextListenerId++;
        }

        public void UnregisterGameTickListener(long listenerId) => tickListeners.Remove(listenerId);

        /// <summary>One turn of the game loop: due tick listeners, then the queued main-thread tasks.</summary>
        public void RunLoop()
        {
            foreach (var (id, listener) in tickListeners.ToList())
            {
                if (!tickListeners.ContainsKey(id) || listener.Next > GameWorld.ElapsedMilliseconds) continue;
                tickListeners[id] = listener with { Next = GameWorld.ElapsedMilliseconds + listener.Interval };
                // The handler always gets the listener's interval in seconds (0.25 for 250 ms).
                // The game passes the time that actually went by since the last call.
                listener.Handler(listener.Interval / 1000f);
            }
            for (int n = mainThreadTasks.Count; n > 0; n--) mainThreadTasks.Dequeue()();
        }

        /// <summary>
        /// The server's block entity gets the packet at once, inside this call, as the server's
        /// only player. In the game the packet goes over the network and arrives later.
        /// </summary>
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
            => Server.World.GetBlockEntity(pos)?.OnReceivedClientPacket(Server.Player, packetId, data);

        /// <summary>
        /// Nothing reaches a graphics card. The mesh is only wrapped and recorded, unlike the game,
        /// which uploads it to the GPU.
        /// </summary>
        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            var uploaded = new MultiTextureMeshRef(data);
            Uploaded.Add(uploaded);
            return uploaded;
        }

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(dialogName, bounds);
        /// <summary>
        /// The error text is only recorded, and the sender and error code are dropped. The game
        /// shows the error on screen.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(text);
        public void ShowChatMessage(string message) => ChatMessages.Add(message);
    }

    /// <summary>Gives each inserted texture its own position in a 32 x 32 grid.</summary>
    public class TextureAtlas : ITextureAtlasAPI
    {
        readonly Dictionary<AssetLocation, TextureAtlasPosition> positions = new();
        public TextureAtlasPosition this[AssetLocation textureLocation] => positions.GetValueOrDefault(textureLocation);
        public Size2i Size { get; } = new(2048, 2048);
        public TextureAtlasPosition UnknownTexturePosition { get; } = new() { x1 = 0, y1 = 0, x2 = 1 / 32f, y2 = 1 / 32f };
        public IReadOnlyCollection<AssetLocation> Inserted => positions.Keys;

        /// <summary>
        /// No image is read or packed, and alphaTest is ignored. Positions come from insertion
        /// order on a fixed grid instead. The first texture gets n = 1, so x1 = 1/32, y1 = 0, x2 =
        /// 2/32 and y2 = 1/32. Cell 0 is left to UnknownTexturePosition. The game packs the real
        /// bitmaps.
        /// </summary>
        public bool GetOrInsertTexture(CompositeTexture texture, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0.005f)
        {
            if (!positions.TryGetValue(texture.Base, out texPos))
            {
                int n = positions.Count + 1;
                positions[texture.Base] = texPos = new TextureAtlasPosition { atlasTextureId = n, x1 = n % 32 / 32f, y1 = n / 32 / 32f, x2 = (n % 32 + 1) / 32f, y2 = (n / 32 + 1) / 32f };
            }
            textureSubId = texPos.atlasTextureId;
            return true;
        }
    }

    /// <summary>Turns each shape element (and its children) into a box of 24 vertices in block units.</summary>
    public class Tesselator : ITesselatorAPI
    {
        static readonly (string Face, float[] Normal)[] Faces =
        {
            ("north", new[] { 0f, 0, -1 }), ("east", new[] { 1f, 0, 0 }), ("south", new[] { 0f, 0, 1 }),
            ("west", new[] { -1f, 0, 0 }), ("up", new[] { 0f, 1, 0 }), ("down", new[] { 0f, -1, 0 }),
        };

        /// <summary>
        /// Every block becomes one full 16 x 16 x 16 cube here, whatever its shape. The game
        /// tesselates the block's own shape.
        /// </summary>
        public void TesselateBlock(Block block, out MeshData modeldata)
        {
            var cube = new ShapeElement { Name = "cube", From = new double[] { 0, 0, 0 }, To = new double[] { 16, 16, 16 } };
            modeldata = Build(new[] { cube }, null, null, false);
        }

        public void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata)
            => modeldata = Build(shapeBase.Elements, shapeBase, meta.TexSource, meta.WithJointIds);

        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource)
            => modeldata = Build(shapeBase.Elements, shapeBase, texSource, false);

        /// <summary>
        /// Boxes are placed only by From, To and the parents' offsets. Each face spans its
        /// texture's whole atlas rectangle. The game also applies element rotations and per-face
        /// UVs.
        /// </summary>
        static MeshData Build(ShapeElement[] elements, Shape shape, ITexPositionSource texSource, bool withJointIds)
        {
            var xyz = new List<float>();
            var uv = new List<float>();
            var flags = new List<int>();
            var joints = new List<int>();
            var indices = new List<int>();
            string firstTexture = shape?.Textures.Keys.FirstOrDefault() ?? "all";

            void Add(ShapeElement[] level, double ox, double oy, double oz, int parentJoint)
            {
                foreach (var e in level ?? Array.Empty<ShapeElement>())
                {
                    int joint = e.JointId != 0 ? e.JointId : parentJoint;
                    float[] min = { (float)(ox + e.From[0]) / 16, (float)(oy + e.From[1]) / 16, (float)(oz + e.From[2]) / 16 };
                    float[] max = { (float)(ox + e.To[0]) / 16, (float)(oy + e.To[1]) / 16, (float)(oz + e.To[2]) / 16 };
                    foreach (var (face, n) in Faces)
                    {
                        string code = e.Faces?.GetValueOrDefault(face)?.Texture?.TrimStart('#') ?? firstTexture;
                        var tex = texSource?[code] ?? new TextureAtlasPosition { x2 = 1, y2 = 1 };
                        int axis = n[0] != 0 ? 0 : n[1] != 0 ? 1 : 2, u = (axis + 1) % 3, v = (axis + 2) % 3;
                        int start = xyz.Count / 3;
                        foreach (var (a, b) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                        {
                            var p = new float[3];
                            p[axis] = n[axis] > 0 ? max[axis] : min[axis];
                            p[u] = a == 0 ? min[u] : max[u];
                            p[v] = b == 0 ? min[v] : max[v];
                            xyz.AddRange(p);
                            uv.Add(a == 0 ? tex.x1 : tex.x2);
                            uv.Add(b == 0 ? tex.y1 : tex.y2);
                            flags.Add(VertexFlags.PackNormal(n[0], n[1], n[2]));
                            joints.Add(joint);
                        }
                        indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    }
                    Add(e.Children, ox + e.From[0], oy + e.From[1], oz + e.From[2], joint);
                }
            }

            Add(elements, 0, 0, 0, 0);
            return new MeshData
            {
                xyz = xyz.ToArray(), Uv = uv.ToArray(), Flags = flags.ToArray(), Indices = indices.ToArray(), VerticesCount = flags.Count,
                RenderPassesAndExtraBits = new short[flags.Count],
                CustomInts = withJointIds ? new CustomMeshDataPartInt { Values = joints.ToArray(), Count = joints.Count } : null,
            };
        }
    }

    /// <summary>
    /// No audio plays. Start, Stop and Dispose only set the flags that can be checked afterwards.
    /// </summary>
    class LoadedSound : ILoadedSound
    {
        public LoadedSound(SoundParams param) { Params = param; }
        public SoundParams Params { get; }
        public bool IsPlaying { get; private set; }
        public bool Disposed { get; private set; }
        public void Start() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        public void Dispose() => Disposed = true;
    }

    /// <summary>One side's world: its block and item types, the blocks placed by position, and what was dropped and played.</summary>
    public class GameWorld : IClientWorldAccessor, IBlockAccessor, ILandClaimAPI
    {
        readonly Dictionary<BlockPos, (Block Block, BlockEntity Entity)> placed = new();
        readonly CoreAPIBase api;

        public GameWorld(CoreAPIBase api)
        {
            this.api = api;
            Blocks.Add(new Block { Code = new AssetLocation("game", "air"), BlockId = 0 });
        }

        /// <summary>The client's world, which what the server sends reaches.</summary>
        public GameWorld Partner { get; set; }
        public ICoreAPI Api => api;
        public EnumAppSide Side => api.Side;
        public ILogger Logger => api.Logger;
        public IBlockAccessor BlockAccessor => this;
        public ILandClaimAPI Claims => this;
        public Random Rand { get; set; } = new();
        public long ElapsedMilliseconds { get; set; }
        public IList<Block> Blocks { get; } = new List<Block>();
        public IList<Item> Items { get; } = new List<Item>();
        public IList<CollectibleObject> Collectibles => Blocks.Cast<CollectibleObject>().Concat(Items).ToList();
        public Dictionary<AssetLocation, EntityProperties> EntityTypes { get; } = new();
        public List<EntityItem> Dropped { get; } = new();
        public List<string> Sounds { get; } = new();
        public List<ILoadedSound> LoadedSounds { get; } = new();
        public List<BlockPos> Redrawn { get; } = new();
        public int Particles { get; private set; }

        public Item GetItem(AssetLocation code) => Items.FirstOrDefault(i => i.Code.Equals(code));
        public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code.Equals(code));
        public Block GetBlock(int blockId) => Blocks[blockId];
        public EntityProperties GetEntityType(AssetLocation code) => EntityTypes.GetValueOrDefault(code);
        /// <summary>
        /// Access is always granted here. The game checks land claims.
        /// </summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;

        /// <summary>
        /// No particles appear. Only the requested quantities are summed.
        /// </summary>
        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) => Particles += quantity;
        /// <summary>The client hears its own calls; a server call reaches it unless its player is the dual caller, who played it already.</summary>
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => (Partner is null ? this : dualCallByPlayer is null ? Partner : null)?.Sounds.Add(location.ToString());

        public ILoadedSound LoadSound(SoundParams param)
        {
            var sound = new LoadedSound(param);
            LoadedSounds.Add(sound);
            return sound;
        }

        /// <summary>
        /// The velocity is ignored, and the entity is only recorded, never moved or simulated,
        /// unlike the game.
        /// </summary>
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var entity = new EntityItem { World = this, Itemstack = itemstack };
            (entity.Pos.X, entity.Pos.Y, entity.Pos.Z) = (position.X, position.Y, position.Z);
            Dropped.Add(entity);
            return entity;
        }

        public Block GetBlock(BlockPos pos) => placed.TryGetValue(pos, out var at) ? at.Block : Blocks[0];
        public BlockEntity GetBlockEntity(BlockPos pos) => placed.TryGetValue(pos, out var at) ? at.Entity : null;

        /// <summary>
        /// The block reaches the client's world within this same call. The game sends it to clients
        /// over the network. The position is copied first, so a caller that changes its BlockPos
        /// later does not move the stored block.
        /// </summary>
        public void SetBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            placed.Remove(pos);
            var block = Blocks[blockId];
            if (blockId != 0)
            {
                BlockEntity entity = null;
                if (block.EntityClass != null && api.BlockEntityClasses.TryGetValue(block.EntityClass, out var type))
                {
                    entity = (BlockEntity)Activator.CreateInstance(type);
                    entity.Pos = pos;
                    entity.Block = block;
                }
                placed[pos] = (block, entity);
                entity?.Initialize(api);
            }
            Partner?.SetBlock(blockId, pos);
            MarkBlockDirty(pos);
        }

        public void MarkBlockDirty(BlockPos pos) => Redrawn.Add(pos.Copy());

        public void MarkBlockEntityDirty(BlockPos pos)
        {
            // The client's block entity gets the server's state at once, through a cloned tree, so
            // the two sides share no attribute objects. In the game this goes out as a packet.
            if (Partner != null && GetBlockEntity(pos) is { } entity && Partner.GetBlockEntity(pos) is { } copy)
            {
                var tree = new TreeAttribute();
                entity.ToTreeAttributes(tree);
                copy.FromTreeAttributes(tree.Clone(), Partner);
                // The client makes a display's meshes off the main thread, as the game's tesselator does.
                if (copy is BlockEntityDisplay display)
                {
                    var tesselator = new Thread(display.updateMeshes);
                    tesselator.Start();
                    // Waiting for the thread here means the meshes are ready when the call
                    // returns. The game does not wait for its tesselator.
                    tesselator.Join();
                }
                Partner.MarkBlockDirty(pos);
            }
        }
    }

    /// <summary>A player: ten hotbar slots and the left hand (slot 10).</summary>
    public class Player : IServerPlayer, IPlayerInventoryManager
    {
        public Player(GameWorld world)
        {
            Inventory = new InventoryBase(11, world);
            Entity = new EntityPlayer { World = world, Player = this, LeftHandItemSlot = Inventory[10] };
            (Entity.Pos.X, Entity.Pos.Y, Entity.Pos.Z) = (0.5, 1, 3.5);
        }

        /// <summary>
        /// Every player here has this same fixed id. The game gives each player its own.
        /// </summary>
        public string PlayerUID => "player1";
        public EntityPlayer Entity { get; }
        public IPlayerInventoryManager InventoryManager => this;
        public InventoryBase Inventory { get; }
        public int ActiveSlotNumber { get; set; }
        public ItemSlot ActiveHotbarSlot => Inventory[ActiveSlotNumber];

        /// <summary>Adds to a slot holding the same stack, else fills the first empty hotbar slot.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            // Unlike the game, a stack is never split over slots, and the given stack itself is
            // not changed. A stack that fits nowhere whole either lands in the first empty hotbar
            // slot as a copy, or gives false.
            var hotbar = Enumerable.Range(0, 10).Select(i => Inventory[i]).ToList();
            var slot = hotbar.FirstOrDefault(s => !s.Empty && s.Itemstack.Collectible.Equals(s.Itemstack, itemstack)
                && s.StackSize + itemstack.StackSize <= s.Itemstack.Collectible.MaxStackSize);
            if (slot != null) slot.Itemstack.StackSize += itemstack.StackSize;
            else if ((slot = hotbar.FirstOrDefault(s => s.Empty)) != null) slot.Itemstack = itemstack.Clone();
            else return false;
            slot.MarkDirty();
            return true;
        }

        public void BroadcastPlayerData()
        {
            foreach (var slot in Inventory.Slots) slot.MarkDirty();
        }
    }

    public class GameSide
    {
        public CoreAPIBase Api { get; init; }
        public GameWorld World { get; init; }
        public Player Player { get; init; }
        public ConsoleLogger Log => (ConsoleLogger)Api.Logger;
        public T System<T>() where T : ModSystem => Api.ModLoader.GetModSystem<T>();
    }

    /// <summary>Boots the mods in a server side and a client side and plays the game's part for them.</summary>
    public sealed class GameBoot : IDisposable
    {
        static readonly Dictionary<string, Type> GameItemClasses = new()
        {
            ["ItemKnife"] = typeof(ItemKnife), ["ItemDryGrass"] = typeof(ItemDryGrass), ["ItemWearableAttachment"] = typeof(ItemWearableAttachment),
            ["BlockGroundStorage"] = typeof(BlockGroundStorage), ["BlockPitkiln"] = typeof(BlockPitkiln), ["BlockToolMold"] = typeof(BlockToolMold),
        };
        static readonly Dictionary<string, Type> GameBlockEntityClasses = new()
        {
            ["GroundStorage"] = typeof(BlockEntityGroundStorage), ["PitKiln"] = typeof(BlockEntityPitKiln), ["ToolMold"] = typeof(BlockEntityToolMold),
        };

        public GameSide Server { get; private set; }
        public GameSide Client { get; private set; }
        public ClientCoreAPI ClientApi => (ClientCoreAPI)Client.Api;

        /// <summary>Boots every mod system of the assembly on both sides, with the assets of the folders.</summary>
        public static GameBoot Start(Assembly modAssembly, params string[] assetFolders)
        {
            RuntimeEnv.MainThreadId = Environment.CurrentManagedThreadId;
            var boot = new GameBoot();
            var mods = new Dictionary<string, Mod> { ["game"] = new Mod { Info = new ModInfo { ModID = "game", Name = "Game" } } };
            foreach (var folder in assetFolders)
            {
                foreach (var lang in Directory.GetDirectories(folder).Select(d => (Domain: Path.GetFileName(d), File: Path.Combine(d, "lang", "en.json"))).Where(l => File.Exists(l.File)))
                    Lang.Load(lang.Domain, JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lang.File)));
                var modinfo = Path.Combine(folder, "..", "modinfo.json");
                if (File.Exists(modinfo) && JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(modinfo)) is { ModID: not null } info) mods[info.ModID] = new Mod { Info = info };
            }

            GameSide Make(CoreAPIBase api)
            {
                api.GameWorld = new GameWorld(api);
                foreach (var (key, mod) in mods) api.Loader.Mods[key] = mod;
                foreach (var (name, type) in GameBlockEntityClasses) api.BlockEntityClasses[name] = type;
                api.Loader.Systems.AddRange(modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).Select(t => (ModSystem)Activator.CreateInstance(t)));
                return new GameSide { Api = api, World = api.GameWorld, Player = new Player(api.GameWorld) };
            }

            boot.Server = Make(new ServerCoreAPI());
            boot.Client = Make(new ClientCoreAPI { Server = boot.Server });
            boot.Server.World.Partner = boot.Client.World;
            boot.Server.Player.Inventory.Partner = boot.Client.Player.Inventory;
            boot.Server.Player.Entity.WatchedAttributes.Partner = boot.Client.Player.Entity.WatchedAttributes;

            foreach (var side in new[] { boot.Server, boot.Client }) RunLifecycle(side.Api, assetFolders);
            boot.ClientApi.OnLevelFinalize();
            return boot;
        }

        static void RunLifecycle(CoreAPIBase api, string[] assetFolders)
        {
            var systems = api.Loader.Systems;
            foreach (var system in systems) system.Start(api);
            foreach (var system in systems)
                if (api is ICoreServerAPI sapi) system.StartServerSide(sapi); else system.StartClientSide((ICoreClientAPI)api);
            api.Assets = new AssetManager(assetFolders);
            foreach (var system in systems) system.AssetsLoaded(api);
            LoadTypes(api);
            foreach (var system in systems) system.AssetsFinalize(api);
        }

        static JToken Field(JObject json, string name) => json.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>Makes the item, block and entity types that the JSON under itemtypes/, blocktypes/ and entities/ describes.</summary>
        static void LoadTypes(CoreAPIBase api)
        {
            var world = api.GameWorld;
            foreach (var (folder, isBlock) in new[] { ("itemtypes/", false), ("blocktypes/", true) })
                foreach (var asset in api.Assets.GetMany(folder))
                {
                    var json = JObject.Parse(((Asset)asset).ToText());
                    string cls = (string)Field(json, "class");
                    var classes = isBlock ? api.BlockClasses : api.ItemClasses;
                    var type = cls != null && (classes.TryGetValue(cls, out var registered) || GameItemClasses.TryGetValue(cls, out registered)) ? registered : isBlock ? typeof(Block) : typeof(Item);
                    var made = (CollectibleObject)Activator.CreateInstance(type);
                    made.Code = new AssetLocation(asset.Location.Domain, (string)Field(json, "code"));
                    made.Class = cls;
                    made.Attributes = Field(json, "attributes") is { } attributes ? new JsonObject(attributes) : null;
                    foreach (var part in (Field(json, "variant") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) made.Variant[part.Name] = (string)part.Value;
                    made.Tool = Enum.TryParse((string)Field(json, "tool"), true, out EnumTool tool) ? tool : null;
                    made.Durability = (int?)Field(json, "durability") ?? 0;
                    made.MaxStackSize = (int?)Field(json, "maxStackSize") ?? 64;
                    made.ShapeLocation = Field(json, "shape") is { } shape ? new AssetLocation((string)shape) : null;
                    made.CombustibleProps = Field(json, "combustibleProps")?.ToObject<CombustibleProperties>();
                    made.CollectibleBehaviors = (Field(json, "behaviors") as JArray ?? new JArray()).OfType<JObject>().Select(b =>
                    {
                        var behavior = (string)Field(b, "name") == "GroundStorable" ? new CollectibleBehaviorGroundStorable(made) : null;
                        behavior?.Initialize(new JsonObject(Field(b, "properties")));
                        return (CollectibleBehavior)behavior;
                    }).Where(b => b != null).ToArray();
                    if (made is Block block)
                    {
                        block.EntityClass = (string)Field(json, "entityClass");
                        block.BlockId = world.Blocks.Count;
                        world.Blocks.Add(block);
                    }
                    else
                    {
                        ((Item)made).ItemId = world.Items.Count + 1;
                        world.Items.Add((Item)made);
                    }
                }

            foreach (var asset in api.Assets.GetMany("entities/"))
            {
                var type = asset.ToObject<EntityProperties>();
                type.Code = new AssetLocation(asset.Location.Domain, type.Code.Path);
                if (type.Client?.ShapeLocation is { } shape)
                    type.Client.LoadedShape = Shape.TryGet(api, shape.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
                world.EntityTypes[type.Code] = type;
            }

            foreach (var collectible in world.Collectibles.Skip(1))
            {
                collectible.OnLoaded(api);
                collectible.CombustibleProps?.SmeltedStack?.Resolve(world, collectible.Code.ToString());
            }
        }

        /// <summary>Turns the game loop for that long, 100 ms a turn.</summary>
        public void Tick(int milliseconds = 100)
        {
            for (int done = 0; done < milliseconds; done += 100)
            {
                Server.World.ElapsedMilliseconds += 100;
                Client.World.ElapsedMilliseconds += 100;
                ClientApi.RunLoop();
            }
        }

        GameSide[] Sides => new[] { Client, Server };

        /// <summary>
        /// Right-clicks the block on both sides (client first) and holds for up to that many seconds,
        /// stepping every 100 ms while the block wants to go on; then stops, or cancels. True where
        /// the server's block took up the hold.
        /// </summary>
        public bool InteractBlock(BlockPos pos, float seconds = 0, bool cancel = false)
        {
            var sel = new BlockSelection { Position = pos.Copy() };
            var blocks = Sides.Select(s => s.World.GetBlock(pos)).ToArray();
            var started = Sides.Select((s, i) => blocks[i].OnBlockInteractStart(s.World, s.Player, sel)).ToArray();
            return Hold(started, seconds, (i, t) => blocks[i].OnBlockInteractStep(t, Sides[i].World, Sides[i].Player, sel), (i, t) =>
            {
                if (cancel) blocks[i].OnBlockInteractCancel(t, Sides[i].World, Sides[i].Player, sel, EnumItemUseCancelReason.ReleasedMouse);
                else blocks[i].OnBlockInteractStop(t, Sides[i].World, Sides[i].Player, sel);
            });
        }

        /// <summary>
        /// Uses the item in the active hotbar slot on both sides for up to that many seconds, as
        /// InteractBlock holds a block. True where the server handled it.
        /// </summary>
        public bool UseHeldItem(float seconds = 0, bool cancel = false)
        {
            var slots = Sides.Select(s => s.Player.ActiveHotbarSlot).ToArray();
            var items = slots.Select(s => s.Itemstack?.Collectible).ToArray();
            var started = Sides.Select((s, i) =>
            {
                var handling = EnumHandHandling.NotHandled;
                items[i]?.OnHeldInteractStart(slots[i], s.Player.Entity, null, null, true, ref handling);
                return handling != EnumHandHandling.NotHandled;
            }).ToArray();
            return Hold(started, seconds, (i, t) => items[i].OnHeldInteractStep(t, slots[i], Sides[i].Player.Entity, null, null), (i, t) =>
            {
                if (cancel) items[i].OnHeldInteractCancel(t, slots[i], Sides[i].Player.Entity, null, null, EnumItemUseCancelReason.ReleasedMouse);
                else items[i].OnHeldInteractStop(t, slots[i], Sides[i].Player.Entity, null, null);
            });
        }

        bool Hold(bool[] started, float seconds, Func<int, float, bool> step, Action<int, float> end)
        {
            var going = (bool[])started.Clone();
            float t = 0;
            // Steps come every 0.1 s of game time, with a 100 ms Tick between them. The game steps
            // on every frame instead. With seconds = 0.25, the steps get t = 0, 0.1, 0.2 and 0.3,
            // the loop breaks at 0.3, and each side that started gets its end call with 0.3. A
            // side whose step returns false gets no further steps.
            for (int turn = 0; going.Any(g => g); t = ++turn * 0.1f)
            {
                for (int i = 0; i < 2; i++) if (going[i]) going[i] = step(i, t);
                if (t >= seconds) break;
                Tick();
            }
            for (int i = 0; i < 2; i++) if (started[i]) end(i, t);
            return started[1];
        }

        /// <summary>The server player places the block of the active hotbar slot there, using up one.</summary>
        public bool PlaceBlock(BlockPos pos)
        {
            var slot = Server.Player.ActiveHotbarSlot;
            string failureCode = null;
            if (slot.Itemstack?.Block is not { } block || !block.TryPlaceBlock(Server.World, Server.Player, slot.Itemstack, new BlockSelection { Position = pos.Copy() }, ref failureCode)) return false;
            slot.TakeOut(1);
            slot.MarkDirty();
            return true;
        }

        /// <summary>The server player breaks the block there.</summary>
        public void BreakBlock(BlockPos pos) => Server.World.GetBlock(pos).OnBlockBroken(Server.World, pos, Server.Player);

        /// <summary>Puts a stack of that item or block into the server player's slot (sent to the client).</summary>
        public ItemStack Give(string code, int slotId = 0, int quantity = 1)
        {
            var location = new AssetLocation(code);
            CollectibleObject collectible = (CollectibleObject)Server.World.GetItem(location) ?? Server.World.GetBlock(location);
            var slot = Server.Player.Inventory[slotId];
            slot.Itemstack = new ItemStack(collectible, quantity);
            slot.MarkDirty();
            return slot.Itemstack;
        }

        public void Dispose()
        {
            ClientApi.OnLeaveWorld();
            foreach (var system in Server.Api.Loader.Systems.Concat(Client.Api.Loader.Systems)) system.Dispose();
        }
    }
}
