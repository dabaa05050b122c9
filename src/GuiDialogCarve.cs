/*
 * Lets the player pick a creature and one of its carvable poses for the carving block at a given
 * position, then sends that choice to the block entity. The constructor builds one sorted list of
 * creatures with wooden previews and derives the mod tabs from it once. After that, all view state
 * lives in fields, and Compose rebuilds the whole composer from them. Every click or keystroke
 * changes those fields through Later, which applies the change on the main thread and then
 * recomposes. Confirming sends the creature and pose codes to the block entity and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Figurines;

/// <summary>The carver's picker: one card per creature in a paged, searchable grid, with tabs to narrow it down.</summary>
public sealed class GuiDialogCarve : GuiDialogGeneric
{
    /// <summary>
    /// Grid layout of 4 columns by 3 rows gives 12 cards per page.
    /// </summary>
    const int Cols = 4;

    const int Rows = 3;
    const int PerPage = Cols * Rows;

    const double CardW = 205, CardH = 100, Gap = 6;
    const double IconSize = 68;

    /// <summary>
    /// Every carvable creature, sorted once in the constructor; Shown filters this list and never
    /// changes it.
    /// </summary>
    readonly List<(CreatureDefinition Creature, string Name, ItemStack Preview)> all = new();
    readonly BlockPos pos;
    readonly List<(string Domain, string Name)> modTabs;

    // Tab 0 shows everything, tab 1 only the base game, and each later tab the creatures of one mod.
    int filter;

    /// <summary>
    /// Can go out of range through the page buttons; Compose clamps it before use.
    /// </summary>
    int page;
    string search = "";
    string selected;
    string selectedPose;
    /// <summary>
    /// True while Compose runs, so OnSearch ignores any text change raised while the search box is
    /// being refilled.
    /// </summary>
    bool composing;

    /// <summary>
    /// Null means no key combination opens or closes this dialog.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;

    public GuiDialogCarve(ICoreClientAPI capi, BlockPos pos) : base(Lang.Get("figurines:carve-title"), capi)
    {
        // Keeps a copy, so later changes to the caller's BlockPos cannot move the target of the
        // packet.
        this.pos = pos.Copy();

        // A creature with nothing carvable has nothing for the grid to do with it.
        var defs = capi.ModLoader.GetModSystem<FigurinesModSystem>(true);
        foreach (var creature in defs.Creatures)
        {
            var pose = creature.CarvablePoses.FirstOrDefault();
            if (pose == null) continue;

            // The card shows the first carvable pose in wood.
            var preview = Wooden(creature, pose.Code);
            // Creatures whose preview stack cannot be made are left out of the grid entirely.
            if (preview != null) all.Add((creature, Capitalise(ItemFigurine.CreatureName(creature.Code)), preview));
        }

        // Vanilla first, then modded; within each, by creature group, with the group's own creature leading.
        all = all
            .OrderBy(c => IsModded(c.Creature) ? 1 : 0)
            .ThenBy(c => c.Creature.GroupCode)
            .ThenBy(c => c.Creature.Code == c.Creature.GroupCode ? "" : c.Name)
            .ToList();

        // One entry per distinct non-game domain, labelled with the mod's own name, or the
        // capitalised domain if that is missing, and sorted by label; tab index 2 + n maps to
        // entry n.
        modTabs = all.Where(c => IsModded(c.Creature))
            .Select(c => new AssetLocation(c.Creature.Entity).Domain).Distinct()
            .Select(d => (Domain: d, Name: capi.ModLoader.GetMod(d)?.Info?.Name ?? Capitalise(d)))
            .OrderBy(t => t.Name).ToList();

        // With an empty list the default tuple has a null Creature, and Select then clears both
        // fields.
        Select(all.FirstOrDefault().Creature);
        Compose();
    }

    /// <summary>The given pose of this creature as a wooden figurine.</summary>
    ItemStack Wooden(CreatureDefinition def, string pose) => ItemFigurine.Make(capi.World, new FigurineData
    {
        Creature = def.Code,
        Pose = pose,
        Material = "wood"
    });

    void Select(CreatureDefinition def)
    {
        selected = def?.Code;
        // Resets the pose to the creature's first carvable pose whenever the creature changes.
        selectedPose = def?.CarvablePoses.FirstOrDefault()?.Code;
    }

    static bool IsModded(CreatureDefinition def) => new AssetLocation(def.Entity).Domain != "game";

    /// <summary>The cards on display; the page count follows it, so it is never kept in step by hand.</summary>
    List<(CreatureDefinition Creature, string Name, ItemStack Preview)> Shown() => all.Where(c =>
            (filter == 0 || (filter == 1 ? !IsModded(c.Creature) : new AssetLocation(c.Creature.Entity).Domain == modTabs[filter - 2].Domain))
            && (search.Length == 0
                || c.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || c.Creature.Code.Contains(search, StringComparison.OrdinalIgnoreCase)))
        .ToList();

    /// <summary>
    /// Rebuilds the whole dialog from the current fields, so the page, filter, search and selection
    /// persist only in those fields.
    /// </summary>
    void Compose()
    {
        composing = true;

        var shown = Shown();
        // For example, 13 shown cards give ceil(13 / 12) = 2 pages, and 0 cards still give 1 page
        // so the clamp below has a valid range.
        int pages = Math.Max(1, (int)Math.Ceiling(shown.Count / (double)PerPage));
        page = GameMath.Clamp(page, 0, pages - 1);

        // 4 × 211 − 6 = 838, the width of four cards with gaps only between them.
        const double dialogW = Cols * (CardW + Gap) - Gap;

        var content = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        content.BothSizing = ElementSizing.FitToChildren;

        var composer = GuiComposerHelpers.AddDialogTitleBar(GuiComposerHelpers
            .AddShadedDialogBG(capi.Gui.CreateCompo("figurines-carve", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle)), content),
            DialogTitle, () => TryClose(), null, null, null);

        // Top of the grid, below the search box (35 to 65) and the tabs (75 to 100).
        double y = 110;

        composer.BeginChildElements(content);
        composer.AddTextInput(ElementBounds.Fixed(0, 35, dialogW, 30), OnSearch, CairoFont.WhiteSmallText(), "search");

        // One tab for each mod that adds a creature to the grid, under the name the mod gives itself.
        var tabs = new[] { Lang.Get("figurines:carve-tab-all"), Lang.Get("figurines:carve-tab-vanilla") }
            .Concat(modTabs.Select(m => m.Name)).Select((text, i) => new GuiTab { Name = text, DataInt = i, Active = i == filter }).ToArray();
        // Choosing a tab returns to the first page, since the old page may not exist under the new
        // filter.
        composer.AddHorizontalTabs(tabs, ElementBounds.Fixed(0, 75, dialogW, 25), i => Later(() =>
        {
            filter = i;
            page = 0;
        }), CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText().WithColor(GuiStyle.ActiveButtonTextColor), "filters");

        var items = shown.Skip(page * PerPage).Take(PerPage).ToList();
        // Shows a message instead of an empty grid when the filter and search match nothing.
        if (items.Count == 0) composer.AddStaticText(Lang.Get("figurines:carve-nothing"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y + 10, dialogW, 30));

        for (int i = 0; i < items.Count; i++)
        {
            var (creature, name, preview) = items[i];
            // For example, card index 5 sits in column 1, row 1: cx = 211 and cy = 110 + 106 =
            // 216.
            double cx = (i % Cols) * (CardW + Gap), cy = y + (i / Cols) * (CardH + Gap);

            // The selected creature's inset is drawn at 0.95 instead of 0.6, which marks the
            // selection.
            composer.AddInset(ElementBounds.Fixed(cx, cy, CardW, CardH), 2, creature.Code == selected ? 0.95f : 0.6f);
            composer.AddRichtext(new[] { new ItemstackTextComponent(capi, preview, IconSize, 0, EnumFloat.Inline, _ => Later(() => Select(creature))) },
                ElementBounds.Fixed(cx + (CardW - IconSize) / 2, cy + 2, IconSize + 4, IconSize + 2));

            // The name is a button that selects the creature, as does clicking its icon.
            composer.AddSmallButton(name, () =>
            {
                Later(() => Select(creature));
                return true;
            }, ElementBounds.Fixed(cx + 4, cy + CardH - 26, CardW - 8, 22), EnumButtonStyle.Normal);
        }

        // Page controls below the grid.
        double gridHeight = (CardH + Gap) * Rows;
        // Sits just below a full three-row grid (110 + 318 + 4 = 432), even when the page holds
        // fewer cards.
        double by = y + gridHeight + 4;
        composer.AddSmallButton("<", () =>
        {
            // Going below the first page or past the last is undone by the clamp in the next
            // Compose.
            Later(() => page--);
            return true;
        }, ElementBounds.Fixed(dialogW / 2 - 90, by, 30, 24), EnumButtonStyle.Normal);
        composer.AddStaticText(Lang.Get("figurines:carve-page", page + 1, pages), CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), ElementBounds.Fixed(dialogW / 2 - 55, by + 3, 110, 24));
        composer.AddSmallButton(">", () =>
        {
            Later(() => page++);
            return true;
        }, ElementBounds.Fixed(dialogW / 2 + 60, by, 30, 24), EnumButtonStyle.Normal);

        // The selection's own pose switcher and Select, side by side under its name, so a pose is tried and taken without
        // ever leaving the spot where the click was made.
        double py = by + 40;
        // Yields the default tuple when nothing is selected, which skips the whole panel below.
        var entry = all.FirstOrDefault(x => x.Creature.Code == selected);
        composer.AddInset(ElementBounds.Fixed(0, py, 110, 110), 3, 0.7f);
        if (entry.Creature != null)
        {
            // Falls back to the card's first-pose preview if this pose's stack cannot be made.
            var preview = Wooden(entry.Creature, selectedPose) ?? entry.Preview;
            composer.AddRichtext(new[] { new ItemstackTextComponent(capi, preview, CardH) }, ElementBounds.Fixed(5, py + 5, 104, 104));
            composer.AddStaticText(Lang.Get("figurines:carve-selected", entry.Name), CairoFont.WhiteSmallishText(), ElementBounds.Fixed(125, py + 2, dialogW - 125, 30));

            composer.AddStaticText(Lang.Get("figurines:carve-material"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(125, py + 32, dialogW - 125, 24));
            var poses = entry.Creature.CarvablePoses.Select(p => p.Code).ToList();
            // A pose that is not in the list counts as index 0; the list is never empty, because
            // the constructor drops creatures with no carvable pose.
            int at = Math.Max(0, poses.IndexOf(selectedPose));
            composer.AddSmallButton("<", () =>
            {
                // Wraps around: from index 0 of 3 poses, (0 + 3 − 1) % 3 = 2, the last pose.
                Later(() => selectedPose = poses[(at + poses.Count - 1) % poses.Count]);
                return true;
            }, ElementBounds.Fixed(125, py + 58, 30, 24), EnumButtonStyle.Normal);
            composer.AddStaticText(Lang.Get("figurines:pose-" + poses[at]), CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), ElementBounds.Fixed(160, py + 61, 120, 24));
            composer.AddSmallButton(">", () =>
            {
                Later(() => selectedPose = poses[(at + 1) % poses.Count]);
                return true;
            }, ElementBounds.Fixed(285, py + 58, 30, 24), EnumButtonStyle.Normal);

            composer.AddSmallButton(Lang.Get("figurines:carve-select"), OnConfirm, ElementBounds.Fixed(dialogW - 150, py + 86, 150, 28), EnumButtonStyle.Normal);
        }

        // Replaces the previous composer; the input and tab values are restored afterwards,
        // because the new elements start fresh.
        SingleComposer = composer.EndChildElements().Compose();

        var input = GuiComposerHelpers.GetTextInput(SingleComposer, "search");
        input.SetPlaceHolderText(Lang.Get("figurines:carve-search"));
        input.SetValue(search);
        GuiComposerHelpers.GetHorizontalTabs(SingleComposer, "filters").SetValue(filter, false);

        composing = false;
    }

    /// <summary>Every keystroke is a rebuild, so one that changes nothing is a rebuild nobody asked for.</summary>
    void OnSearch(string text)
    {
        // Also blocks the loop in which refilling the box after a rebuild would trigger another
        // rebuild.
        if (composing || text == search) return;
        search = text ?? "";
        // A new search starts again at the first page.
        Later(() => page = 0);
    }

    /// <summary>Defers a change that rebuilds the dialog until the click that made it has finished, since the composer
    /// must not be replaced while its click is still being delivered.</summary>
    void Later(Action change) => capi.Event.EnqueueMainThreadTask(() =>
    {
        change();
        // Skips the rebuild if the dialog was closed before the queued task ran.
        if (IsOpened()) Compose();
    }, "figurines-carve");

    bool OnConfirm()
    {
        // With nothing to commit, the click is still reported as handled and the dialog stays
        // open.
        if (selected == null || selectedPose == null) return true;

        // The creature and pose by their codes, so whatever is selected is what is committed.
        capi.Network.SendBlockEntityPacket(pos, BEFigurineBlank.ChoosePacket, Encoding.UTF8.GetBytes(selected + "|" + selectedPose));
        TryClose();
        return true;
    }

    /// <summary>
    /// Upper-cases only the first character, so "wolf" becomes "Wolf"; null and empty strings are
    /// returned unchanged.
    /// </summary>
    static string Capitalise(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
