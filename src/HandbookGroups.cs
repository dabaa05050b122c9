/*
 * Groups the handbook pages of a registered collectible and adds sections of text to them. Register
 * keeps how a collectible's stacks are grouped and named, with extra stacks (requirements) that join
 * the groups; AddSection keeps a titled text per collectible. Apply hooks both into the game's
 * handbook with Harmony: a collectible with a group key gets one page per key, listing every stack
 * of that group, and each section whose text is not null is added to each of its pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace Handbook;

public static class HandbookGroups
{
    sealed record Grouping(Func<ItemStack, string> Key, Func<ItemStack, string> Name, List<ItemStack> Requirements);
    sealed record Section(string TitleLangKey, Func<ICoreClientAPI, ItemStack, string> Text);

    static readonly Dictionary<CollectibleObject, Grouping> groupings = new();
    static readonly Dictionary<CollectibleObject, List<Section>> sections = new();
    static Harmony harmony;

    /// <summary>A null function or list means none: without a group key the pages stay as they are.</summary>
    public static void Register(CollectibleObject collectible, Func<ItemStack, string> groupKey, Func<ItemStack, string> groupName, IEnumerable<ItemStack> requirements)
        => groupings[collectible] = new Grouping(groupKey, groupName, requirements?.ToList() ?? new List<ItemStack>());

    /// <summary>A section whose text depends on the page's first stack; a null text leaves it off that page.</summary>
    public static void AddSection(CollectibleObject collectible, string titleLangKey, Func<ICoreClientAPI, ItemStack, string> text)
    {
        if (!sections.TryGetValue(collectible, out var list)) sections[collectible] = list = new List<Section>();
        list.Add(new Section(titleLangKey, text));
    }

    public static void AddSection(CollectibleObject collectible, string titleLangKey, Func<ICoreClientAPI, string> text)
        => AddSection(collectible, titleLangKey, (capi, _) => text(capi));

    /// <summary>Hooks the groups and sections into the handbook under the given Harmony id; options are not used.</summary>
    public static void Apply(ICoreClientAPI capi, string harmonyId, object options)
    {
        if (harmony != null) return;
        harmony = new Harmony(harmonyId);
        harmony.Patch(AccessTools.Method(typeof(HandbookPages), nameof(HandbookPages.Of)), postfix: new HarmonyMethod(typeof(HandbookGroups), nameof(Pages)));
    }

    /// <summary>Unhooks and forgets every group and section.</summary>
    public static void Remove()
    {
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        groupings.Clear();
        sections.Clear();
    }

    static void Pages(ICoreClientAPI capi, CollectibleObject collectible, ref List<HandbookPage> __result)
    {
        if (groupings.TryGetValue(collectible, out var grouping) && grouping.Key != null)
        {
            var pageOf = __result.SelectMany(p => p.Stacks.Select(s => (Stack: s, Page: p))).ToList();
            __result = pageOf.Select(p => p.Stack).Concat(grouping.Requirements).GroupBy(grouping.Key).Select(group =>
            {
                var first = group.First();
                var page = pageOf.FirstOrDefault(p => p.Stack == first).Page;
                return new HandbookPage { Title = grouping.Name?.Invoke(first) ?? page?.Title ?? first.GetName(), Stacks = group.ToList(), Text = page?.Text ?? "" };
            }).ToList();
        }
        if (!sections.TryGetValue(collectible, out var added)) return;
        foreach (var page in __result)
            foreach (var section in added)
                if (section.Text(capi, page.Stacks.FirstOrDefault()) is { } text)
                    page.Text = string.Join("\n", new[] { page.Text, Lang.Get(section.TitleLangKey), text }.Where(t => !string.IsNullOrEmpty(t)));
    }
}
