/*
 * Tests the figurine blank, from picking a design to carving it. A client picker dialog lists
 * carvable creatures as cards, filters them by tab and search text, pages them twelve at a time
 * and cycles poses. It then sends a "creature|pose" string to the server's blank entity, which
 * keeps only valid choices. Holding a knife on a blank with a choice replaces it with ground
 * storage holding a wooden figurine; without ground storage the figurine goes to the inventory or
 * the ground. Each GUI change is followed by boot.Tick before the dialog is read again, and
 * ReadyToCarve is the setup shared by the carving tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace Figurines.Tests;

public class CarveTests
{
    /// <summary>
    /// Takes the most recently opened picker.
    /// </summary>
    static GuiDialogCarve Picker(GameBoot boot) => boot.ClientApi.OpenedGuis.OfType<GuiDialogCarve>().Last();
    static GuiElementTextButton[] Buttons(GuiDialogCarve dialog) => dialog.SingleComposer.Elements.OfType<GuiElementTextButton>().ToArray();
    /// <summary>
    /// Filtering out one-character texts and "Select" leaves only creature cards, dropping the
    /// "&lt;" and "&gt;" arrows.
    /// </summary>
    static string[] Cards(GuiDialogCarve dialog) => Buttons(dialog).Select(b => b.Text).Where(t => t.Length > 1 && t != "Select").ToArray();

    static bool Shows(GuiDialogCarve dialog, string text) => dialog.SingleComposer.Elements.OfType<GuiElementStaticText>().Any(t => t.Text == text);

    static BEFigurineBlank Blank(GameSide side, BlockPos pos) => (BEFigurineBlank)side.World.GetBlockEntity(pos);
    /// <summary>
    /// Sends the choice as raw UTF-8 under ChoosePacket, bypassing the dialog so the server's
    /// checks can be tested directly.
    /// </summary>
    static void Choose(GameBoot boot, BlockPos pos, string choice) => boot.ClientApi.Network.SendBlockEntityPacket(pos, BEFigurineBlank.ChoosePacket, Encoding.UTF8.GetBytes(choice));

    [Fact]
    public void ThePickerSendsTheChoiceToTheServersBlank()
    {
        // Boots with the test data assets as an extra source.
        using var boot = Game.Boot(Path.Combine(Game.Root, "tests", "data", "assets"));
        var pos = boot.Place("figurines:figurineblank");
        // Without a knife, interacting returns false and opens the picker.
        Assert.False(boot.InteractBlock(pos));
        var dialog = Picker(boot);
        Assert.Equal(new[] { "Brown bear", "Deer", "Rooster", "Female wolf", "Male wolf", "Serpent-sea" }, Cards(dialog));
        // Every preview stack in the rich text is a wooden figurine.
        Assert.All(dialog.SingleComposer.Elements.OfType<GuiElementRichtext>().SelectMany(r => r.Components).Cast<ItemstackTextComponent>(),
            c => Assert.Equal("wood", FigurineData.Of(c.Itemstack).Material));
        var tabs = dialog.SingleComposer.GetHorizontalTabs("filters");
        Assert.Equal(new[] { "All", "Vanilla", "Other Creatures" }, tabs.Tabs.Select(t => t.Name));

        // Tab index 2 is "Other Creatures".
        tabs.SetValue(2);
        boot.Tick();
        Assert.Equal(new[] { "Serpent-sea" }, Cards(dialog));
        dialog.SingleComposer.GetHorizontalTabs("filters").SetValue(1);
        // Switching to the Vanilla tab and searching "WOLF" shows both wolves, so the search
        // ignores case.
        dialog.SingleComposer.GetTextInput("search").SetValue("WOLF");
        boot.Tick();
        Assert.Equal(new[] { "Female wolf", "Male wolf" }, Cards(dialog));

        // Picking the card, then the next pose, then Select.
        Buttons(dialog).Single(b => b.Text == "Male wolf").Click();
        boot.Tick();
        Assert.True(Shows(dialog, "Selected: Male wolf"));
        // Two ">" buttons exist: the first pages cards and the last cycles poses.
        Buttons(dialog).Last(b => b.Text == ">").Click();
        boot.Tick();
        // Pose code "sit" is shown as "sitting".
        Assert.True(Shows(dialog, "sitting"));
        Buttons(dialog).Single(b => b.Text == "Select").Click();

        // Select closes the dialog after sending; the server blank then holds the pair, and the
        // client's block info shows it.
        Assert.False(dialog.IsOpened());
        Assert.Equal(("wolf-male", "sit"), (Blank(boot.Server, pos).Creature, Blank(boot.Server, pos).Pose));
        Assert.Equal("Carving: male wolf, sitting", boot.Client.World.GetBlock(pos).GetPlacedBlockInfo(boot.Client.World, pos, boot.Client.Player).Trim());
    }

    [Fact]
    public void ThePickerPagesTwelveCardsAndCyclesPoses()
    {
        var extra = Directory.CreateTempSubdirectory().FullName;
        // A temporary mod folder adds ten goats, each with one carvable pose.
        var creatures = Directory.CreateDirectory(Path.Combine(extra, "herd", "config", "figurines", "creatures")).FullName;
        File.WriteAllText(Path.Combine(creatures, "herd.json"), "[" + string.Join(",", Enumerable.Range(0, 10).Select(i =>
            $"{{ code: 'goat-{i}', entity: 'goat-{i}', poses: [{{ code: 'normal', carvable: true }}] }}")) + "]");
        using var boot = Game.Boot(extra);
        var pos = boot.Place("figurines:figurineblank");
        boot.InteractBlock(pos);
        var dialog = Picker(boot);
        // With the five default creatures that makes 15 cards: 12 on page 1, leaving 3 for page 2.
        Assert.Equal(12, Cards(dialog).Length);
        Assert.True(Shows(dialog, "Page 1 of 2"));
        Buttons(dialog).First(b => b.Text == ">").Click();
        boot.Tick();
        // Only the count is compared, not the names.
        Assert.Equal(new[] { "Female wolf", "Male wolf", "Rooster" }.Length, Cards(dialog).Length);

        // The male wolf's two carvable poses wrap both ways.
        dialog.SingleComposer.Elements.OfType<GuiElementRichtext>().SelectMany(r => r.Components).Cast<ItemstackTextComponent>()
            .First(c => FigurineData.Of(c.Itemstack).Creature == "wolf-male").Click();
        boot.Tick();
        // The male wolf has two carvable poses, standing and sitting. "<" from the first pose
        // wraps to sitting, and ">" then wraps back to standing.
        Buttons(dialog).Last(b => b.Text == "<").Click();
        boot.Tick();
        Assert.True(Shows(dialog, "sitting"));
        Buttons(dialog).Last(b => b.Text == ">").Click();
        boot.Tick();
        Assert.True(Shows(dialog, "standing"));
    }

    [Fact]
    public void TheBlankKeepsOnlyACarvablePoseOfAKnownCreature()
    {
        using var boot = Game.Boot();
        var pos = boot.Place("figurines:figurineblank");
        // An unknown creature, a non-carvable pose ("howl") and an extra field are each rejected,
        // so no choice is kept.
        Choose(boot, pos, "dragon|normal");
        Choose(boot, pos, "wolf-male|howl");
        Choose(boot, pos, "wolf-male|sit|extra");
        Assert.False(Blank(boot.Server, pos).HasChoice);
        Choose(boot, pos, "wolf-male|sit");
        // Checked on the client, so an accepted choice reaches the client's blank.
        Assert.True(Blank(boot.Client, pos).HasChoice);
    }

    /// <summary>
    /// Places a blank with the deer chosen, gives a flint knife and sets the player where the
    /// carved figurine's angle comes out as PIHALF.
    /// </summary>
    internal static BlockPos ReadyToCarve(GameBoot boot)
    {
        var pos = boot.Place("figurines:figurineblank");
        Choose(boot, pos, "deer|normal");
        boot.Give("game:knife-flint");
        (boot.Server.Player.Entity.Pos.X, boot.Server.Player.Entity.Pos.Z) = (3.5, 0.5);
        return pos;
    }

    [Fact]
    public void HoldingTheKnifeCarvesAWoodenFigurineOntoTheGround()
    {
        using var boot = Game.Boot();
        var pos = ReadyToCarve(boot);
        var help = boot.Server.World.GetBlock(pos).GetPlacedBlockInteractionHelp(boot.Server.World, new BlockSelection { Position = pos }, boot.Server.Player);
        // The second help entry names the knife as the carving tool.
        Assert.Equal(new[] { "game:knife-flint" }, help[1].Itemstacks.Select(s => s.Collectible.Code.ToString()));

        // A five-second hold completes the carve.
        Assert.True(boot.InteractBlock(pos, 5));
        var storage = Assert.IsType<BlockEntityGroundStorage>(boot.Client.World.GetBlockEntity(pos));
        Assert.Equal("deer|normal|wood", FigurineData.Of(storage.Inventory[0].Itemstack).MeshKey);
        // The blank becomes ground storage holding the figurine centred and turned toward the
        // player.
        Assert.Equal(EnumGroundStorageLayout.SingleCenter, storage.StorageProps.Layout);
        Assert.Equal(GameMath.PIHALF, storage.MeshAngle, 4);
        // The knife loses one point of durability, 50 down to 49.
        Assert.Equal(49, boot.Client.Player.ActiveHotbarSlot.Itemstack.Collectible.GetRemainingDurability(boot.Client.Player.ActiveHotbarSlot.Itemstack));
        Assert.DoesNotContain("knifecut", boot.Client.Player.Entity.Animations);
        Assert.Contains("game:sounds/block/planks", boot.Client.World.Sounds);
    }

    [Fact]
    public void AShortOrCancelledHoldCarvesNothingAndSneakingOpensThePicker()
    {
        using var boot = Game.Boot();
        var pos = ReadyToCarve(boot);
        // Neither a two-second hold nor a cancelled five-second hold carves, costs durability or
        // opens the picker.
        Assert.True(boot.InteractBlock(pos, 2));
        Assert.True(boot.InteractBlock(pos, 5, cancel: true));
        Assert.IsType<BEFigurineBlank>(boot.Server.World.GetBlockEntity(pos));
        Assert.Equal(50, boot.Server.Player.ActiveHotbarSlot.Itemstack.Collectible.GetRemainingDurability(boot.Server.Player.ActiveHotbarSlot.Itemstack));
        Assert.DoesNotContain("knifecut", boot.Client.Player.Entity.Animations);
        Assert.Empty(boot.ClientApi.OpenedGuis);

        // Sneak is set on both sides; sneaking with the knife returns false and opens the picker
        // instead of carving.
        boot.Client.Player.Entity.Controls.Sneak = boot.Server.Player.Entity.Controls.Sneak = true;
        Assert.False(boot.InteractBlock(pos, 5));
        Assert.Single(boot.ClientApi.OpenedGuis);
    }

    [Fact]
    public void WithoutGroundStorageTheFigurineGoesToTheInventoryOrTheGround()
    {
        using var boot = Game.Boot();
        var pos = ReadyToCarve(boot);
        // Clearing the figurine item's behaviours removes ground storage, so the blank is removed
        // and the figurine lands in inventory slot 1.
        boot.Server.World.GetItem(new AssetLocation("figurines:figurine")).CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        boot.InteractBlock(pos, 5);
        Assert.Equal(0, boot.Server.World.GetBlock(pos).BlockId);
        Assert.Equal("deer|normal|wood", FigurineData.Of(boot.Client.Player.Inventory[1].Itemstack).MeshKey);

        pos = boot.Place("figurines:figurineblank", x: 2);
        Choose(boot, pos, "deer|normal");
        // Every empty slot from 0 to 9 is filled, so the carved figurine is dropped into the
        // world.
        for (int i = 0; i < 10; i++) if (boot.Server.Player.Inventory[i].Empty) boot.Give("game:drygrass", i);
        boot.Give("game:knife-flint");
        boot.InteractBlock(pos, 5);
        Assert.Equal("deer|normal|wood", FigurineData.Of(boot.Server.World.Dropped.Single().Itemstack).MeshKey);
    }
}
