/*
 * Loads the mod's creature, material, size and design definitions from config assets, then uses
 * them to fill the creative inventory and handbook of the figurine item and the design items.
 * Start registers the block, item and entity classes and applies HandCarve on both sides. On the
 * client, handbook grouping and the mesh caches are also hooked to world events. AssetsLoaded must
 * run before AssetsFinalize and the client LevelFinalize handlers, because those read the
 * Creatures, Materials and Specials it publishes. Other classes reach the loaded data through the
 * static Instance and the lookup methods at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Figurines;

/// <summary>The Figurines core mod.</summary>
public sealed class FigurinesModSystem : ModSystem
{
    /// <summary>
    /// Set in Start so the item and block classes can reach the loaded definitions; it always
    /// refers to the system that started last.
    /// </summary>
    public static FigurinesModSystem Instance { get; private set; }

    /// <summary>
    /// Each collection starts empty rather than null, so lookups made before AssetsLoaded find
    /// nothing instead of throwing.
    /// </summary>
    public IReadOnlyList<CreatureDefinition> Creatures { get; private set; } = Array.Empty<CreatureDefinition>();
    public IReadOnlyDictionary<string, MaterialDefinition> Materials { get; private set; }
        = new Dictionary<string, MaterialDefinition>();
    public SizeSettings Sizes { get; private set; } = new();
    /// <summary>The trader / chess / Welvavel designs; these items use the Special item class.</summary>
    public IReadOnlyList<SpecialDefinition> Specials { get; private set; } = Array.Empty<SpecialDefinition>();
    // An item plays many different designs, so even the find for the shape has to know which one it is.
    Dictionary<string, SpecialDefinition> specialsByKey = new();

    public override void Start(ICoreAPI api)
    {
        Instance = this;

        api.RegisterItemClass("FigurinesFigurine", typeof(ItemFigurine));
        api.RegisterBlockClass("FigurinesBlank", typeof(BlockFigurineBlank));
        api.RegisterBlockEntityClass("FigurinesBlank", typeof(BEFigurineBlank));
        api.RegisterBlockClass("FigurinesBox", typeof(BlockFigurineBox));
        api.RegisterBlockEntityClass("FigurinesBox", typeof(BEFigurineBox));
        api.RegisterBlockClass("FigurinesMoldRaw", typeof(BlockFigurineMoldRaw));
        api.RegisterBlockEntityClass("FigurinesMoldRaw", typeof(BEFigurineMoldRaw));
        api.RegisterBlockClass("FigurinesMoldFired", typeof(BlockFigurineMoldFired));
        api.RegisterBlockEntityClass("FigurinesMoldFired", typeof(BEFigurineMoldFired));
        api.RegisterItemClass("FigurinesSpecial", typeof(ItemFigurineSpecial));
        HandCarve.Apply(api);
    }

    public override void Dispose()
    {
        HandCarve.Remove();
        Handbook.HandbookGroups.Remove();
        base.Dispose();
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        Handbook.HandbookGroups.Apply(capi, "figurines.handbookgroups", null);
        // Leaving the world drops the cached meshes and ItemFigurine's pending state, so the next
        // world rebuilds them from its own definitions.
        capi.Event.LeaveWorld += () => { FigurineMesher.Clear(capi); SpecialMesher.Clear(); ItemFigurine.ClearPending(); };
        // Textures are prepared at LevelFinalize, after AssetsLoaded has filled Materials, so
        // every material texture is known by then.
        capi.Event.LevelFinalize += () => FigurineMesher.PrepareTextures(capi, Materials.Values.Select(m => m.Texture));
        capi.Event.LevelFinalize += () => SpecialMesher.BuildAll(capi, Specials);
    }

    public override void AssetsLoaded(ICoreAPI api)
    {
        var creatures = new Dictionary<string, CreatureDefinition>();
        // Files are read in path order. When two files define the same creature code, the one at
        // the earlier path is kept and the later one is logged as a duplicate.
        foreach (var asset in api.Assets.GetMany("config/figurines/creatures/").OrderBy(a => a.Location.ToString()))
        {
            CreatureDefinition[] list;
            // A file that fails to parse is logged and skipped whole; the other files still load.
            try { list = asset.ToObject<CreatureDefinition[]>(); }
            catch (Exception ex) { api.Logger.Error("[Figurines] Cannot read {0}: {1}", asset.Location, ex.Message); continue; }

            foreach (var c in list ?? Array.Empty<CreatureDefinition>())
            {
                // Validation runs before the Enabled check, so a malformed entry is reported even
                // when it is disabled. A valid disabled entry is dropped silently and reserves no
                // code, so a later enabled entry with that code is still taken.
                if (string.IsNullOrWhiteSpace(c.Code) || string.IsNullOrWhiteSpace(c.Entity) || !(c.Poses?.Length > 0))
                { api.Logger.Error("[Figurines] Creature in {0} skipped: it needs a code, an entity and at least one pose", asset.Location); continue; }

                if (!c.Enabled) { continue; }
                if (!creatures.TryAdd(c.Code, c))
                    api.Logger.Error("[Figurines] Duplicate creature {0} in {1} skipped", c.Code, asset.Location);
            }
        }
        // Sorted by code so the creative tab order does not depend on file order.
        Creatures = creatures.Values.OrderBy(d => d.Code).ToArray();
        var materials = new Dictionary<string, MaterialDefinition>();
        // These files are not sorted, and a repeated code overwrites the earlier entry, so the
        // last one read wins. Entries lacking a code or texture are dropped without a log, and a
        // file that fails to parse adds nothing.
        foreach (var asset in api.Assets.GetMany("config/figurines/materials"))
        {
            try
            {
                foreach (var m in asset.ToObject<MaterialDefinition[]>() ?? Array.Empty<MaterialDefinition>())
                    if (!string.IsNullOrWhiteSpace(m.Code) && !string.IsNullOrWhiteSpace(m.Texture)) materials[m.Code] = m;
            }
            catch (Exception ex) { api.Logger.Error("[Figurines] Cannot read {0}: {1}", asset.Location, ex.Message); }
        }
        Materials = materials;

        var sizes = api.Assets.TryGet(new AssetLocation("figurines", "config/figurines/sizes.json"));
        // A missing sizes.json yields default settings; a file that fails to parse is logged and
        // the previous Sizes value is kept.
        try { Sizes = sizes?.ToObject<SizeSettings>() ?? new SizeSettings(); }
        catch (Exception ex) { api.Logger.Error("[Figurines] Cannot read {0}: {1}", sizes.Location, ex.Message); }

        var specials = new List<SpecialDefinition>();
        // Built in locals and published only after every file is read, so the public list and the
        // lookup map always describe the same set.
        var specialsByKey = new Dictionary<string, SpecialDefinition>();
        foreach (var asset in api.Assets.GetMany("config/figurines/specials/").OrderBy(a => a.Location.ToString()))
        {
            try
            {
                foreach (var d in asset.ToObject<SpecialDefinition[]>() ?? Array.Empty<SpecialDefinition>())
                {
                    if (string.IsNullOrWhiteSpace(d?.Code) || string.IsNullOrWhiteSpace(d.Item) || string.IsNullOrWhiteSpace(d.Shape))
                    { api.Logger.Error("[Figurines] A design in {0} skipped: it needs a code, an item and a shape", asset.Location); continue; }
                    // Textures is defaulted to an empty map so later readers need no null check.
                    d.Textures ??= new Dictionary<string, string>();
                    // A design joins Specials only if its Key was new, which keeps the list and
                    // the map in step; the first definition in path order wins.
                    if (specialsByKey.TryAdd(d.Key, d)) specials.Add(d);
                    else api.Logger.Error("[Figurines] Duplicate design {0} in {1} skipped", d.Key, asset.Location);
                }
            }
            catch (Exception ex) { api.Logger.Error("[Figurines] Cannot read {0}: {1}", asset.Location, ex.Message); }
        }
        Specials = specials;
        this.specialsByKey = specialsByKey;
        api.Logger.Event("[Figurines] {0} creature(s), {1} material(s), {2} trader / chess / Welvavel design(s) loaded",
            Creatures.Count, Materials.Count, Specials.Count);
        // Trade entries are added only on the server.
        if (api.Side == EnumAppSide.Server) TradeLists.AddEntries(api);
    }

    /// <summary>After all mods added their blocks and items.</summary>
    public override void AssetsFinalize(ICoreAPI api)
    {
        var item = api.World.GetItem(new AssetLocation("figurines", "figurine"));
        // Without the figurine item the method returns here, so the design items below are not
        // filled either.
        if (item == null) return;

        // The tab casts each creature in copper, when it is castable, and in the first castable
        // material of each mod other than the base game, in Materials order. Example: copper and
        // tin from the game plus x and y from one other mod give [copper, x].
        var casts = Materials.Values.Where(m => m.Castable && m.Code == "copper").Select(m => m.Code)
            .Concat(Materials.Values.Where(m => m.Castable && m.SourceMod != "game")
                .GroupBy(m => m.SourceMod).Select(g => g.First()).Select(m => m.Code))
            .ToList();

        var stacks = new List<JsonItemStack>();
        var requirements = new List<ItemStack>();
        // The other castable materials stay off the tab; one stack per creature in each of them is
        // passed to the handbook as requirements instead. In the example above these are tin and
        // y.
        var otherMetals = Materials.Values.Where(m => m.Castable && !casts.Contains(m.Code)).ToArray();

        foreach (var creature in Creatures)
        {
            // Every carvable pose gets a stack with no material, but only the first carvable pose
            // is shown in metals. A creature with no carvable pose gets no metal stacks here.
            foreach (var pose in creature.CarvablePoses)
                stacks.Add(Stack(item, new FigurineData { Creature = creature.Code, Pose = pose.Code }));
            var firstPose = creature.CarvablePoses.FirstOrDefault();
            if (firstPose != null)
            {
                foreach (var casting in casts)
                    stacks.Add(Stack(item, new FigurineData { Creature = creature.Code, Pose = firstPose.Code, Material = casting }));
                foreach (var metal in otherMetals)
                    requirements.Add(Stack(item,
                        new FigurineData { Creature = creature.Code, Pose = firstPose.Code, Material = metal.Code }).ResolvedItemstack);
            }
            // Non-carvable poses appear only when their RewardMaterial names a loaded material,
            // and then only in that material.
            foreach (var pose in creature.Poses.Where(p => !p.Carvable && Material(p.RewardMaterial) != null))
                stacks.Add(Stack(item, new FigurineData { Creature = creature.Code, Pose = pose.Code, Material = pose.RewardMaterial }));
        }

        // Replaces whatever stacks the item's JSON declared.
        item.CreativeInventoryStacks = new[] { new CreativeTabAndStackList { Tabs = new[] { "general", "figurines" }, Stacks = stacks.ToArray() } };
        // Stacks are grouped by creature family; a stack without figurine data gets the empty key
        // and a null group name.
        Handbook.HandbookGroups.Register(item,
            stack => FamilyOf(FigurineData.Of(stack, FigurineData.Key)?.Creature) ?? "",
            stack => FamilyOf(FigurineData.Of(stack, FigurineData.Key)?.Creature) is string family
                ? Lang.Get("figurines:figurine-group", FamilyName(family)) : null,
            requirements);

        // Display names, made distinct because two codes can share a name, in alphabetical order.
        string CastableMetals() => string.Join(", ", Materials.Values.Where(m => m.Castable)
            .Select(m => ItemFigurine.MaterialName(m.Code)).Distinct().OrderBy(name => name));
        // A non-carvable (reward) pose shows no metals section. Any other stack, including one
        // whose creature or pose is unknown, lists every castable metal.
        string FamilyCastMetals(ItemStack stack) =>
            FigurineData.Of(stack, FigurineData.Key) is { } data
                && Creature(data.Creature)?.PoseByCode(data.Pose) is { Carvable: false } ? null : CastableMetals();

        Handbook.HandbookGroups.AddSection(item, "figurines:handbook-metals-title", (capi, stack) => FamilyCastMetals(stack));
        Handbook.HandbookGroups.AddSection(item, "figurines:handbook-guide-title", capi => Lang.Get("figurines:handbook-guide-text"));

        foreach (var block in api.World.Blocks.Where(b => b?.Code?.Domain == "figurines"))
        {
            var path = block.Code.Path;
            if (path.StartsWith("figurinemold-")) Handbook.HandbookGroups.AddSection(block, "figurines:handbook-metals-title", capi => CastableMetals());
            // Box entries show their metal shares, worked out by BoxText.
            if (path.StartsWith("figurinebox-")) Handbook.HandbookGroups.AddSection(block, "figurines:handbook-box-title", capi => BoxText(block));
            if (path == "figurineblank" || path.StartsWith("figurinemold-") || path.StartsWith("figurinebox-"))
                Handbook.HandbookGroups.AddSection(block, "figurines:handbook-guide-title", capi => Lang.Get("figurines:handbook-guide-text"));
        }

        // The trader/chess/Welvavel items each get their own designs on the creative tab and in their handbook entry.
        foreach (var group in Specials.GroupBy(d => d.ItemCode.ToString()))
        {
            // Groups are keyed by the item code string, which is parsed back here; a missing item
            // is logged and its designs are skipped.
            var designItem = api.World.GetItem(new AssetLocation(group.Key));
            if (designItem == null) { api.Logger.Error("[Figurines] No item {0} for its designs", group.Key); continue; }
            var designStacks = new List<JsonItemStack>();
            foreach (var design in group)
            {
                var view = new TreeAttribute();
                view.SetString(ItemFigurineSpecial.DesignKey, design.Code);
                // The design code is written as both design and type, and the resolved stack comes
                // from ItemFigurineSpecial.Make rather than from these attributes.
                view.SetString(FigurineData.TypeAttribute, design.Code);
                var snapshot = new JsonItemStack
                {
                    Type = EnumItemClass.Item, Code = designItem.Code, StackSize = 1,
                    Attributes = new JsonObject(JToken.Parse(view.ToJsonToken())),
                };
                snapshot.ResolvedItemstack = ItemFigurineSpecial.Make(api.World, design, 1);
                designStacks.Add(snapshot);
            }
            designItem.CreativeInventoryStacks = new[] { new CreativeTabAndStackList { Tabs = new[] { "general", "figurines" }, Stacks = designStacks.ToArray() } };
            // Registered without grouping functions or requirements; only the guide section is
            // added.
            Handbook.HandbookGroups.Register(designItem, null, null, null);
            Handbook.HandbookGroups.AddSection(designItem, "figurines:handbook-guide-title", capi => Lang.Get("figurines:handbook-guide-text"));
        }
    }

    // The family a creature belongs to: wyrm-small, wyrm-medium and wyrm all share the family wyrm.
    string FamilyOf(string creature) => creature != null ? Creature(creature)?.GroupCode ?? creature : null;

    string FamilyName(string family)
    {
        // The name comes from a creaturegroup translation first. Failing that, it is the
        // creature's own name when the family is itself a creature code, else the family code with
        // dashes turned to spaces. Only the first character is upper-cased, so an unknown
        // sea-serpent becomes Sea serpent.
        var name = Lang.HasTranslation("figurines:creaturegroup-" + family, true, true)
            ? Lang.Get("figurines:creaturegroup-" + family) : Creature(family) != null
                ? ItemFigurine.CreatureName(family) : family.Replace('-', ' ');
        return !string.IsNullOrEmpty(name) ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
    }

    /// <summary>The metal shares of a box, largest first; null when it has none.</summary>
    static string BoxText(Block box)
    {
        // Needs a metals attribute that is a JSON object mapping metal code to amount; anything
        // else gives null.
        if (box.Attributes?["metals"] is not { Exists: true } metals || metals.Token is not JObject share) return null;
        var parts = share.Properties().Select(p => (Name: p.Name, Amount: ((double?)p.Value).GetValueOrDefault()))
            .Where(p => p.Amount > 0).ToList();
        // Non-positive amounts were dropped above, and if none are left the box has no text.
        // Example: copper 3 and tin 1 give a total of 4, so 75% copper, 25% tin. Math.Round rounds
        // halves to even, so the shares may not add up to 100.
        var total = parts.Sum(p => p.Amount);
        if (total <= 0) return null;
        return string.Join(", ", parts.OrderByDescending(p => p.Amount)
            .Select(p => Math.Round(p.Amount * 100 / total) + "% " + ItemFigurine.MaterialName(p.Name)));
    }

    static JsonItemStack Stack(Item item, FigurineData data)
    {
        var attr = new TreeAttribute();
        data.WriteTo(attr.GetOrAddTreeAttribute(FigurineData.Key));
        attr.SetString(FigurineData.TypeAttribute, data.DisplayType);
        // The JSON form carries the figurine subtree and the type for the creative tab.
        // ResolvedItemstack is set here so the stack needs no later resolve, and it gets the same
        // figurine data.
        var stack = new JsonItemStack
        {
            Type = EnumItemClass.Item, Code = item.Code, StackSize = 1,
            Attributes = new JsonObject(JToken.Parse(attr.ToJsonToken())),
        };
        stack.ResolvedItemstack = new ItemStack(item, 1);
        data.WriteTo(stack.ResolvedItemstack, FigurineData.Key);
        return stack;
    }

    /// <summary>
    /// Linear search; codes are unique after AssetsLoaded, so at most one creature matches.
    /// </summary>
    public CreatureDefinition Creature(string code) => Creatures.FirstOrDefault(c => c.Code == code);

    /// <summary>The trader / chess / Welvavel design an item and design code ask for; null for the figurine item and unknown pairs.</summary>
    public SpecialDefinition Special(AssetLocation item, string design)
        => item != null && design != null && specialsByKey.TryGetValue(item + "|" + design, out var found) ? found : null;

    /// <summary>The designs one item plays.</summary>
    public IEnumerable<SpecialDefinition> SpecialsOf(AssetLocation item)
        => Specials.Where(d => d.ItemCode.Equals(item));

    /// <summary>
    /// A null or unknown code returns null, so callers can test a reward material directly, as
    /// AssetsFinalize does.
    /// </summary>
    public MaterialDefinition Material(string code)
        => code != null && Materials.TryGetValue(code, out var material) ? material : null;
}
