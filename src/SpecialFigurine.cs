/*
 * Describes figurines whose models come from patch files, builds their meshes on the client, and
 * lets players carve them with a knife. SpecialDefinition entries are keyed by item code plus
 * design code. SpecialMesher turns each entry into a mesh once and caches it, then uploads one
 * render reference per key on demand. ItemFigurineSpecial reads the design code from its stack
 * attributes, looks the definition up through the mod system, and draws the cached mesh, falling
 * back to its default model until BuildAll has run. HandCarve prefixes ItemKnife's
 * held-interaction methods. While the left hand holds a matching item, a four-second knife use
 * trades one of it for the chosen piece, and sneak-use pages through the pieces.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Newtonsoft.Json.Linq;

namespace Figurines
{
    /// <summary>One shaped figurine (trader, chess piece, Dave - from a <c>SpecialFigurine</c> patch file).</summary>
    public sealed class SpecialDefinition
    {
        public string Code { get; set; }

        /// <summary>Item the mesh belongs to.</summary>
        public string Item { get; set; }
        /// <summary>
        /// A code without a domain is put in the figurines domain, so "statue" becomes
        /// "figurines:statue", while "game:statue" stays as written.
        /// </summary>
        public AssetLocation ItemCode => new(Item.Contains(':') ? Item : "figurines:" + Item);
        /// <summary>
        /// Key joins item and design code, e.g. "figurines:statue|king", so one design code can be
        /// reused under different items.
        /// </summary>
        public string Key => ItemCode + "|" + Code;

        public string Shape { get; set; }

        /// <summary>Lang key for the display name - optional.</summary>
        public string Name { get; set; }

        /// <summary>Lang key for a line under the name, shown only for these - optional.</summary>
        public string Description { get; set; }

        /// <summary>
        /// Item that has to be held in the other hand to carve this by knife - a wildcard
        /// like <c>carvable*-lime</c>. Without it this figurine can not be carved by hand.
        /// </summary>
        public string CarvedFrom { get; set; }

        /// <summary>
        /// The piece this pattern makes when there is more than one per
        /// <see cref="CarvedFrom"/>. Defaults to <see cref="Code"/>.
        /// </summary>
        public string Piece { get; set; }

        /// <summary>Shape texture code -> image. The rest come from the shape's own textures section.</summary>
        public Dictionary<string, string> Textures { get; set; } = new();

        /// <summary>
        /// Scale and RotateY default to 1.2 and 90 degrees; Build applies the turn first and the
        /// scale after the model is set on the floor.
        /// </summary>
        public float Scale { get; set; } = 1.2f;
        public float RotateY { get; set; } = 90f;
    }

    /// <summary>
    /// Tesselates the shaped figurines on the client from the shapes and textures
    /// their patch files name.
    /// </summary>
    public static class SpecialMesher
    {
        /// <summary>
        /// Holds one entry per definition key, and a failed build is stored as null, so BuildAll
        /// never retries it and IsDone still reports it as done.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MeshData> meshes = new();
        /// <summary>
        /// Uploaded render references live here until Clear disposes them, one per key, so each
        /// model is uploaded only once.
        /// </summary>
        private static readonly Dictionary<string, MultiTextureMeshRef> refs = new();

        public static void Clear()
        {
            meshes.Clear();
            // The references are disposed before the map is emptied, so no uploaded mesh stays
            // behind after a clear.
            foreach (MultiTextureMeshRef r in refs.Values) r?.Dispose();
            refs.Clear();
        }

        /// <summary>Has the model been tesselated?</summary>
        public static bool IsDone(SpecialDefinition def) => def != null && meshes.ContainsKey(def.Key);

        public static MeshData TryGet(SpecialDefinition def) =>
            def != null && meshes.TryGetValue(def.Key, out MeshData m) ? m : null;

        /// <summary>
        /// Builds every specials mesh that is not built yet - textures via the block atlas.
        /// </summary>
        public static void BuildAll(ICoreClientAPI capi, IEnumerable<SpecialDefinition> defs)
        {
            // Only meshes that actually built are counted; null entries from failures are skipped
            // in the total.
            int built = 0;
            foreach (SpecialDefinition def in defs)
            {
                // Keys already present, including failed ones, are left alone, so calling BuildAll
                // again only adds new definitions.
                if (meshes.ContainsKey(def.Key)) continue;
                MeshData mesh = null;
                // An exception while building one model is logged and stored as a null mesh, so
                // one broken patch entry does not stop the rest.
                try { mesh = Build(capi, def); }
                catch (Exception e) { capi.Logger.Error("[Figurines] Cannot build {0}: {1}", def.Key, e.Message); }
                meshes[def.Key] = mesh;
                if (mesh != null) built++;
            }
            capi.Logger.Event("[Figurines] {0} trader / chess / Dave model(s) built", built);
        }

        public static MultiTextureMeshRef GetItemRef(ICoreClientAPI capi, SpecialDefinition def)
        {
            if (def == null) return null;
            // An existing reference is reused, so the fitting and upload happen once per key.
            if (refs.TryGetValue(def.Key, out MultiTextureMeshRef existing)) return existing;
            MeshData mesh = TryGet(def);
            // Null until the model is built, or when it failed, and OnBeforeRender then keeps the
            // item's default model.
            if (mesh == null) return null;
            // Fitted to the block the same way as the other figurines.
            return refs[def.Key] = capi.Render.UploadMultiTextureMesh(FigurineMesher.FitToBlock(mesh.Clone()));
        }

        private static MeshData Build(ICoreClientAPI capi, SpecialDefinition def)
        {
            // Turns a patch entry such as "figurines:chess/king" into
            // "figurines:shapes/chess/king.json", adding the prefix and extension only when they
            // are not already there.
            AssetLocation loc = new AssetLocation(def.Shape).WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            Shape shape = Shape.TryGet(capi, loc);
            if (shape == null)
            {
                capi.Logger.Warning("[Figurines] Model {0} for {1} not found", loc, def.Key);
                return null;
            }
            // Each texture code in the shape is looked up through the Textures source below while
            // tesselating.
            capi.Tesselator.TesselateShape("figurines " + def.Key, shape, out MeshData mesh, new Textures(capi, def, shape));
            // An empty mesh counts as a failure and is stored as null like a missing shape.
            if (mesh == null || mesh.VerticesCount == 0) return null;
            // Turn, set on the floor and centre, then scale into the block.
            mesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0f, def.RotateY * GameMath.DEG2RAD, 0f);
            FigurineMesher.Bounds(mesh, out float x1, out float y1, out float z1, out float x2, out _, out float z2);
            // Centres the model on the origin horizontally and lifts its lowest point to zero;
            // e.g. bounds x 0.2 to 0.8 and lowest y 0.1 give a shift of -0.5, -0.1.
            mesh.Translate(-(x1 + x2) / 2, -y1, -(z1 + z2) / 2);
            // Scaling about the origin only after centring keeps the base on the floor and the
            // centre at x = z = 0; the last shift then puts it in the middle of the block.
            mesh.Scale(new Vec3f(0, 0, 0), def.Scale, def.Scale, def.Scale);
            mesh.Translate(0.5f, 0, 0.5f);

            // Every entry gets the same render pass value, whatever the tesselator set.
            Array.Fill(mesh.RenderPassesAndExtraBits, (short)1);
            return mesh;
        }

        private sealed class Textures : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly SpecialDefinition def;
            private readonly Shape shape;

            public Textures(ICoreClientAPI capi, SpecialDefinition def, Shape shape)
            {
                this.capi = capi;
                this.def = def;
                this.shape = shape;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string code]
            {
                get
                {
                    AssetLocation path = null;
                    // Textures named in the patch file win over the shape's own texture of the
                    // same code.
                    if (code != null && def.Textures.TryGetValue(code, out string spec)) path = new AssetLocation(spec);
                    else if (code != null && shape.Textures != null && shape.Textures.TryGetValue(code, out AssetLocation own)) path = own;
                    // A code found in neither place draws with the atlas's unknown texture instead
                    // of failing.
                    if (path == null) return capi.BlockTextureAtlas.UnknownTexturePosition;
                    // Textures are inserted into the block atlas when first asked for, so models
                    // sharing an image share one atlas slot.
                    capi.BlockTextureAtlas.GetOrInsertTexture(new CompositeTexture(path), out _, out TextureAtlasPosition pos);
                    return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
    }

    /// <summary>
    /// A figurine whose model comes from a patch file - a trader, a chess piece, Dave -
    /// rather than from its own type.
    /// </summary>
    public sealed class ItemFigurineSpecial : Item, IContainedMeshSource, IDisplayableProps
    {
        public const string DesignKey = "design";

        public static ItemStack Make(IWorldAccessor world, SpecialDefinition def, int quantity = 1)
        {
            // Returns null when the definition names an item that is not registered.
            Item item = world.GetItem(def.ItemCode);
            if (item == null) return null;
            var stack = new ItemStack(item, quantity);
            stack.Attributes.SetString(DesignKey, def.Code);
            // The design code is stored under both attribute keys; Def reads it back from
            // DesignKey.
            stack.Attributes.SetString(FigurineData.TypeAttribute, def.Code);
            return stack;
        }

        public SpecialDefinition Def(ItemStack stack)
        {
            FigurinesModSystem m = FigurinesModSystem.Instance;
            if (m == null) return null;
            string code = stack?.Attributes?.GetString(DesignKey);
            // When the stack has no design code, or the code is unknown, the item's first
            // definition is used, so a bare stack still has a model and a name.
            return (code != null ? m.Special(Code, code) : null) ?? m.SpecialsOf(Code).FirstOrDefault();
        }

        public override string GetHeldItemName(ItemStack itemStack)
        {
            SpecialDefinition def = Def(itemStack);
            if (def == null) return base.GetHeldItemName(itemStack);
            // Without a Name in the patch file, the key is built from the item code and the design
            // code, e.g. "figurines:statue-king".
            string key = def.Name ?? Code.Domain + ":" + Code.Path + "-" + def.Code;
            // The built key is only used if it is translated; otherwise the item's normal name is
            // shown.
            return Lang.HasTranslation(key, true, true) ? Lang.Get(key) : base.GetHeldItemName(itemStack);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            SpecialDefinition def = Def(inSlot.Itemstack);
            if (def == null) return;
            // As with the name, the line is only added when the description key actually has a
            // translation.
            string key = def.Description ?? Code.Domain + ":" + Code.Path + "desc-" + def.Code;
            if (Lang.HasTranslation(key, true, true)) dsc.AppendLine(Lang.Get(key));
        }

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            MultiTextureMeshRef m = SpecialMesher.GetItemRef(capi, Def(itemstack));
            // Until the model is built, or when its build failed, the item keeps the render info
            // it already had.
            if (m != null) renderinfo.ModelRef = m;
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        }

        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos) =>
            SpecialMesher.TryGet(Def(slot.Itemstack))?.Clone();

        public string GetMeshCacheKey(ItemSlot slot)
        {
            SpecialDefinition def = Def(slot.Itemstack);
            string key = Code + "|" + def?.Code;
            // The key ends in "|wait" until the mesh is done, so it changes once the model exists
            // and a mesh cached before that is not reused.
            return SpecialMesher.IsDone(def) ? key : key + "|wait";
        }

        public DisplayableAttributes GetDisplayableProps(ItemSlot inSlot, string displayType) => null;
    }

    /// <summary>
    /// Lets a piece that a patch file marks as carvable be carved with the knife from the
    /// block held in the other hand. Sneak-use cycles the pieces, telling the client which
    /// one comes off.
    ///
    /// <para>Patches <c>OnHeldInteractStart</c> / <c>Step</c> / <c>Stop</c> /
    /// <c>Cancel</c> of <see cref="ItemKnife"/>.</para>
    /// </summary>
    public static class HandCarve
    {
        private const string HarmonyId = "figurines.handcarve";
        /// <summary>
        /// Carving is a local entity attribute marking a knife swing that is a hand carve. Choice
        /// is a watched attribute, synced to the client, holding the selected piece.
        /// </summary>
        private const string Carving = "figurinesHandCarving";
        private const string Choice = "figurinesHandCarve";
        private const string Animation = "knifecut";
        private const float Seconds = 4f;
        private static readonly AssetLocation ScrapeSound = new("game:sounds/player/scrape");

        private static Harmony harmony;
        /// <summary>
        /// A single sound is shared, so starting a new scrape or ending a carve stops the previous
        /// one on this client.
        /// </summary>
        private static ILoadedSound scrape;

        public static void Apply(ICoreAPI api)
        {
            // Apply does nothing after the first call until Remove resets the instance.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            Type t = typeof(ItemKnife);
            Patch("OnHeldInteractStart", nameof(Start));
            Patch("OnHeldInteractStep", nameof(Step));
            Patch("OnHeldInteractStop", nameof(Stop));
            Patch("OnHeldInteractCancel", nameof(Cancel));

            void Patch(string method, string prefix)
            {
                System.Reflection.MethodInfo original = AccessTools.Method(t, method);
                // A missing knife method is logged and only that patch is skipped; the others
                // still apply.
                if (original == null)
                {
                    api.Logger.Error("[Figurines] ItemKnife.{0} not found - chess pieces cannot be carved in hand", method);
                    return;
                }
                // Each helper below is a prefix, and one that returns false keeps the knife's own
                // method from running.
                harmony.Patch(original, prefix: new HarmonyMethod(typeof(HandCarve), prefix));
            }
        }

        public static void Remove()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }

        private static List<SpecialDefinition> Options(EntityAgent byEntity)
        {
            // The left-hand item's code is matched against each CarvedFrom wildcard; without a
            // left-hand item or a loaded mod system, there are no options.
            AssetLocation hand = byEntity?.LeftHandItemSlot?.Itemstack?.Collectible?.Code;
            FigurinesModSystem m = FigurinesModSystem.Instance;
            if (hand == null || m == null) return new List<SpecialDefinition>();
            return m.Specials.Where(d => d.CarvedFrom != null && WildcardUtil.Match(new AssetLocation(d.CarvedFrom), hand)).ToList();
        }

        private static SpecialDefinition Chosen(EntityAgent byEntity, List<SpecialDefinition> options)
        {
            string piece = byEntity.WatchedAttributes.GetString(Choice);
            // The stored piece name is matched against Piece, or Code when Piece is unset; a
            // choice that fits none of the current options gives null.
            return options.FirstOrDefault(d => (d.Piece ?? d.Code) == piece);
        }

        /// <summary>
        /// Falls back to the raw code when the item cannot be made.
        /// </summary>
        private static string NameOf(IWorldAccessor world, SpecialDefinition def) =>
            ItemFigurineSpecial.Make(world, def)?.GetName() ?? def.Code;

        // ----- ItemKnife.OnHeldInteractStart

        public static bool Start(ItemSlot slot, EntityAgent byEntity, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only a player's first press that is not aimed at an entity.
            if (!firstEvent || entitySel != null || !(byEntity is EntityPlayer)) return true;
            // Returning true in these checks lets the knife behave as usual when nothing carvable
            // is held.
            List<SpecialDefinition> options = Options(byEntity);
            if (options.Count == 0) return true;

            SpecialDefinition chosen = Chosen(byEntity, options);

            // Sneaking pages through the patterns.
            if (byEntity.Controls.ShiftKey || chosen == null)
            {
                // Index -1 stands for no valid choice, so sneaking then starts at the first
                // option.
                int shown = chosen == null ? -1 : options.IndexOf(chosen);
                // Sneaking moves one on and wraps: with three options and index 2 shown, (2 + 1) %
                // 3 picks option 0. A plain press with no valid choice just takes the first
                // option.
                SpecialDefinition next = byEntity.Controls.ShiftKey ? options[(shown + 1) % options.Count] : options[0];
                // Only the server writes the choice, and marking the path dirty sends it to the
                // client; the client meanwhile only shows a chat message.
                if (byEntity.World.Side == EnumAppSide.Server)
                {
                    byEntity.WatchedAttributes.SetString(Choice, next.Piece ?? next.Code);
                    byEntity.WatchedAttributes.MarkPathDirty(Choice);
                }
                else (byEntity.Api as ICoreClientAPI)?.ShowChatMessage(Lang.Get("figurines:handcarve-chosen", NameOf(byEntity.World, next)));
                // A sneak press only changes the selection and is consumed without carving.
                if (byEntity.Controls.ShiftKey)
                {
                    handling = EnumHandHandling.PreventDefault;
                    return false;
                }
                chosen = next;
            }

            // The flag is set on both sides; Step and End use it to tell a hand carve from an
            // ordinary knife use.
            byEntity.Attributes.SetBool(Carving, true);
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                byEntity.StartAnimation(Animation);
                // Any scrape still playing from an earlier carve is stopped before the new one
                // starts.
                StopScrape();
                scrape = (byEntity.Api as ICoreClientAPI)?.World.LoadSound(new SoundParams
                {
                    Location = ScrapeSound,
                    ShouldLoop = false,
                    Position = byEntity.Pos.XYZ.ToVec3f(),
                    DisposeOnFinish = false,
                    Volume = 0.6f,
                    Pitch = 0.9f + (float)byEntity.World.Rand.NextDouble() * 0.2f,
                });
                scrape?.Start();
            }
            handling = EnumHandHandling.PreventDefault;
            return false;
        }

        // ----- ItemKnife.OnHeldInteractStep

        public static bool Step(float secondsUsed, ItemSlot slot, EntityAgent byEntity, ref bool __result)
        {
            // Knife uses that did not start as a hand carve go on to the knife's own step.
            if (byEntity == null || !byEntity.Attributes.GetBool(Carving)) return true;
            // Options are rebuilt every tick, so changing the left-hand item mid-carve switches
            // the piece or, with no match left, ends the carve. Without a valid choice the first
            // option is used, as Start does.
            SpecialDefinition def = Options(byEntity) is { Count: > 0 } o ? Chosen(byEntity, o) ?? o[0] : null;
            if (def == null)
            {
                // A false result stops the held interaction.
                __result = false;
                return false;
            }
            if (secondsUsed < Seconds)
            {
                // Under four seconds the interaction keeps going, and the knife's own step is
                // skipped.
                __result = true;
                return false;
            }
            // Clearing the flag before crafting means one swing yields at most one piece, even if
            // Step runs again.
            if (byEntity.World.Side == EnumAppSide.Server && byEntity.Attributes.GetBool(Carving))
            {
                byEntity.Attributes.SetBool(Carving, false);
                ItemStack stack = ItemFigurineSpecial.Make(byEntity.World, def);
                // If the item cannot be made, nothing is consumed and the knife is not damaged.
                if (stack != null)
                {
                    byEntity.LeftHandItemSlot.TakeOut(1);
                    byEntity.LeftHandItemSlot.MarkDirty();
                    slot.Itemstack?.Collectible.DamageItem(byEntity.World, byEntity, slot);
                    // A full inventory drops the piece at the entity's position instead.
                    if (!byEntity.TryGiveItemStack(stack)) byEntity.World.SpawnItemEntity(stack, byEntity.Pos.XYZ);
                    ((byEntity as EntityPlayer)?.Player as IServerPlayer)?.BroadcastPlayerData();
                }
            }
            // Once the time is up, the interaction ends on both sides.
            __result = false;
            return false;
        }

        // ----- ItemKnife.Stop / Cancel

        /// <summary>The knife swings until it is released - Stop ends the swing.</summary>
        public static bool Stop(EntityAgent byEntity) => !End(byEntity);

        public static bool Cancel(EntityAgent byEntity, ref bool __result)
        {
            // An ordinary knife use goes on to the knife's own cancel; for a hand carve, a true
            // result allows the cancel.
            if (!End(byEntity)) return true;
            __result = true;
            return false;
        }

        private static bool End(EntityAgent byEntity)
        {
            // An absent attribute means this was not a hand carve, so the knife's own handlers
            // run.
            if (byEntity == null || !byEntity.Attributes.HasAttribute(Carving)) return false;
            // On the server the flag may already be cleared by Step after crafting, so there the
            // attribute being present is enough.
            bool wasSwinging = byEntity.Attributes.GetBool(Carving) || byEntity.World.Side == EnumAppSide.Server;
            // Removing the attribute, not just clearing it, makes later knife uses ordinary again
            // until Start sets it.
            byEntity.Attributes.RemoveAttribute(Carving);
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                byEntity.StopAnimation(Animation);
                StopScrape();
            }
            return wasSwinging;
        }

        private static void StopScrape()
        {
            scrape?.Stop();
            scrape?.Dispose();
            scrape = null;
        }
    }
}
