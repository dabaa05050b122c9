/*
 * Figurine items keep their creature, pose and material in a "figurine" tree attribute on the
 * stack, and the name, tooltip and mesh are all derived from that data. A stack without full data
 * is still named from any material it carries, and is drawn as an example built from the first
 * creature. In the hand, OnBeforeRender looks up the data once per attribute tree and swaps in the
 * mesher's model. In containers, GenMesh returns null until the mesher has finished the mesh,
 * queues one main-thread build per mesh key, and remembers which positions to redraw afterwards.
 * GetMeshCacheKey changes once the mesh is built, so containers drop their placeholder.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Figurines;

/// <summary>The finished figurine: one item whose creature, pose and material live in the
/// stack's attributes, and whose mesh is built for that combination.</summary>
public sealed class ItemFigurine : Item, IContainedMeshSource, IDisplayableProps {
    /// <summary>A figurine item carrying this figurine; null if the figurine item is unregistered.</summary>
    public static ItemStack Make(IWorldAccessor world, FigurineData data) {
        // Returns null when the item is not registered, so every caller has to cope with a null
        // stack.
        if (world.GetItem(new AssetLocation("figurines:figurine")) is not { } item) return null;
        var stack = new ItemStack(item, 1);
        data.WriteTo(stack, FigurineData.Key);
        return stack;
    }

    /// <summary>The material set on a stack that carries no full figurine yet.</summary>
    static string AnyMaterialOf(ItemStack stack) =>
        FigurineData.Of(stack, FigurineData.Key) == null ? stack?.Attributes?.GetTreeAttribute(FigurineData.Key)?.GetString("material") : null;

    /// <summary>Its figurine, or - for a stack without one - an example built from the
    /// first creature, so it still has something to show.</summary>
    FigurineData DataOrExample(ItemStack stack) {
        if (FigurineData.Of(stack, FigurineData.Key) is { } data) return data;
        // With no creatures loaded there is nothing to show as an example, and the caller keeps
        // the default model.
        if (api.ModLoader.GetModSystem<FigurinesModSystem>(true).Creatures.FirstOrDefault() is not { } creature) return null;
        var material = AnyMaterialOf(stack) ?? "wood";
        // A copper stack, for example, shows the first non-carvable pose whose RewardMaterial is
        // "copper"; if there is no such pose, it shows "normal".
        var pose = creature.Poses.FirstOrDefault(p => !p.Carvable && p.RewardMaterial == material);
        return new FigurineData { Creature = creature.Code, Material = material, Pose = pose?.Code ?? "normal" };
    }

    // The figurine takes its name from what it is made of and what creature it is.
    public override string GetHeldItemName(ItemStack itemStack) {
        // A stack with only a material is named with figurine-any, and a stack with neither data
        // nor material keeps the base name.
        if (FigurineData.Of(itemStack, FigurineData.Key) is not { } data) {
            var any = AnyMaterialOf(itemStack);
            return any == null ? base.GetHeldItemName(itemStack) : Lang.Get("figurines:figurine-any", MaterialName(any));
        }
        return Lang.Get("figurines:figurine-name", MaterialName(data.Material), CreatureName(data.Creature));
    }

    /// <summary>The creature's own name.</summary>
    public static string CreatureName(string code) {
        // Lookups run in order: the creature's own Name key, then the mod's creature-<code> key,
        // then the game's creature item name, then the raw code.
        var creature = FigurinesModSystem.Instance?.Creature(code);
        if (creature?.Name != null && Lang.HasTranslation(creature.Name))
            return Lang.Get(creature.Name);
        if (Lang.HasTranslation("figurines:creature-" + code)) return Lang.Get("figurines:creature-" + code);
        if (creature?.Entity != null) {
            var entity = new AssetLocation(creature.Entity);
            var named = Lang.GetMatching($"{entity.Domain}:item-creature-{entity.Path}");
            // GetMatching hands back the key itself when no translation exists, so results that
            // still contain "item-creature-" are rejected.
            if (!string.IsNullOrEmpty(named) && !named.StartsWith("item-creature-") && !named.Contains(":item-creature-"))
                return Regex.Replace(named, @"\s*\([^)]*\)\s*$", "").Trim().ToLowerInvariant();
        }
        return code;
    }

    /// <summary>A material's name - ours first, then the game's own, then capitalising the code.</summary>
    public static string MaterialName(string code) =>
        Lang.HasTranslation("figurines:material-" + code) ? Lang.Get("figurines:material-" + code)
        : Lang.HasTranslation($"game:material-{code}") ? Lang.Get($"game:material-{code}")
        : string.IsNullOrEmpty(code) ? code : char.ToUpperInvariant(code[0]) + code[1..];

    // A collector's figurine says which box takes it; any other says what it is carved or cast in.
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        if (FigurineData.Of(inSlot.Itemstack, FigurineData.Key) is not { } data) return;
        var pose = FigurinesModSystem.Instance?.Creature(data.Creature)?.PoseByCode(data.Pose);
        // True when the pose is unknown or carvable. Such figurines say "carved" for wood, or
        // "cast" with the lowercased material name for anything else, while non-carvable poses
        // name their collector box.
        if (!(pose is { Carvable: false })) dsc.AppendLine(data.Material == "wood" ? Lang.Get("figurines:figurine-carved") : Lang.Get("figurines:figurine-cast", MaterialName(data.Material).ToLowerInvariant()));
        else {
            var box = CollectorBox(world, data.Material);
            // With no box tier listing the material, the generic collector line is shown.
            dsc.AppendLine(Lang.Get(box == null ? "figurines:figurine-collector" : $"figurines:figurine-collector-{box}"));
        }
    }

    // The first box tier whose "metals" attribute lists the material, or null.
    static string CollectorBox(IWorldAccessor world, string material) {
        // "trader" is checked before "ruin", so a material listed in both reports trader. Each
        // tier needs an existing "metals" attribute that holds a key for the material.
        foreach (var tier in new[] { "trader", "ruin" })
            if (world?.GetBlock(new AssetLocation("figurines:figurinebox-" + tier))?.Attributes is { } atts
                && atts["metals"] is { Exists: true } metals && metals[material].Exists)
                return tier;
        return null;
    }

    // The figurine each stack's attributes stand for, kept by reference so it goes with them.
    static readonly ConditionalWeakTable<ITreeAttribute, FigurineData> drawn = new();

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) {
        var attrs = itemstack?.Attributes;
        FigurineData data = null;
        // The table is keyed by the attribute tree's reference, so DataOrExample runs only the
        // first time a given tree is seen.
        if (attrs != null && !drawn.TryGetValue(attrs, out data)) {
            data = DataOrExample(itemstack);
            // A null result is not stored, so it is tried again on the next frame.
            if (data != null) drawn.AddOrUpdate(attrs, data);
        }
        // The default model is kept whenever the mesher has no model reference to give.
        if (data != null && FigurineMesher.GetItemRef(capi, data) is { } mesh) renderinfo.ModelRef = mesh;
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
    }

    // Mesh keys with a main-thread build already queued.
    static readonly ConcurrentDictionary<string, byte> Queued = new();
    // The positions waiting for a mesh, per mesh key, redrawn once it is built.
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<BlockPos, byte>> Pending = new();

    public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos) {
        // The server draws no meshes, so it always gets null here.
        if (api is not ICoreClientAPI capi) return null;
        if (FigurineData.Of(slot.Itemstack, FigurineData.Key) is not { } data) return null;  // keep the placeholder
        // Asks the mesher for the mesh first, which can finish it at once, before checking whether
        // it is done.
        FigurineMesher.Get(capi, data);
        // Hands back a clone, so the mesher's stored mesh is never given to the container itself.
        if (FigurineMesher.IsDone(capi, data)) return FigurineMesher.TryGet(capi, data)?.Clone();
        // Not built yet - hold the placeholder, and mark the position so it is redrawn once built.
        var positions = Pending.GetOrAdd(data.MeshKey, _ => new ConcurrentDictionary<BlockPos, byte>());
        // The position is copied because BlockPos is mutable and the caller may go on to reuse it.
        if (atBlockPos != null) positions[atBlockPos.Copy()] = 0;
        // TryAdd lets only the first caller for a mesh key queue a build, and later callers only
        // add their positions.
        if (Queued.TryAdd(data.MeshKey, 0)) {
            var key = data.MeshKey;
            capi.Event.EnqueueMainThreadTask(() => {
                FigurineMesher.Get(capi, data);
                Queued.TryRemove(key, out _);
                // The key is taken out of Queued before the positions are redrawn, so a later
                // GenMesh for the same key can queue a new build if needed.
                if (Pending.TryRemove(key, out var marked)) foreach (var at in marked.Keys) Redraw(capi, at);
            }, "figurines-mesh");
        }
        return null;  // the placeholder, until it is built
    }

    /// <summary>Forgets every queued build and every position waiting on one.</summary>
    public static void ClearPending() { Queued.Clear(); Pending.Clear(); }

    // Our own key per figurine, marked while its mesh is still being built.
    public string GetMeshCacheKey(ItemSlot slot) {
        var data = FigurineData.Of(slot.Itemstack, FigurineData.Key);
        var key = $"{Code}|{data?.MeshKey}";
        // While the mesh is unbuilt, the key ends in "|wait", for example "<code>|<meshkey>|wait".
        // Once IsDone flips the key changes, and the container calls GenMesh again instead of
        // reusing the cached placeholder.
        return data != null && api is ICoreClientAPI capi && !FigurineMesher.IsDone(capi, data) ? $"{key}|wait" : key;
    }

    static void Redraw(ICoreClientAPI capi, BlockPos pos) {
        if (pos == null) return;
        // Display block entities rebuild their own meshes first, then the block is marked dirty so
        // its chunk is drawn again.
        if (capi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityDisplay be) be.updateMeshes();
        capi.World.BlockAccessor.MarkBlockDirty(pos);
    }

    /// <summary>
    /// Figurines offer no display-specific properties, so the defaults apply.
    /// </summary>
    public DisplayableAttributes GetDisplayableProps(ItemSlot inSlot, string displayType) => null;
}
