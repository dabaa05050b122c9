/*
 * Checks special figurine items whose variant is a "design" string attribute, and carving them by
 * hand. Names and descriptions come from lang keys per design; a missing or unknown design is
 * named like the item's first one. With a flint knife in the active slot and carvable material in
 * the left hand, sneak-use cycles the chosen piece and announces it in chat. Holding use for four
 * seconds turns one left-hand item into that piece. Sneak sets the shift key on both client and
 * server entities so the two sides agree.
 */
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace Figurines.Tests;

public class DesignTests
{
    /// <summary>
    /// Builds a stack of a figurines item, leaving the design attribute unset when design is null.
    /// </summary>
    static ItemStack Design(GameSide side, string item, string design = null)
    {
        var stack = new ItemStack(side.World.GetItem(new AssetLocation("figurines:" + item)));
        if (design != null) stack.Attributes.SetString(ItemFigurineSpecial.DesignKey, design);
        return stack;
    }

    [Fact]
    public void DesignsAreNamedFromTheirLangKeys()
    {
        using var boot = Game.Boot();
        var foods = Design(boot.Client, "trader", "foods");
        Assert.Equal("Food trader", foods.GetName());
        var dsc = new StringBuilder();
        foods.Collectible.GetHeldItemInfo(new ItemSlot(null) { Itemstack = foods }, dsc, boot.Client.World, false);
        Assert.Equal("Sells what the farms grow.", dsc.ToString().Trim());
        // No Name: <domain>:<item>-<design>. No design: the item's first.
        Assert.Equal("Queen", Design(boot.Client, "chess", "queen").GetName());
        Assert.Equal("King", Design(boot.Client, "chess").GetName());
        // "bishop" is not among the cycled pieces, and it is named like the first design, King.
        Assert.Equal("King", Design(boot.Client, "chess", "bishop").GetName());
    }

    static void Arm(GameBoot boot, string leftHand = "game:plank-oak")
    {
        boot.Give("game:knife-flint");
        // Puts three of the left-hand item in slot 10, which the tests then read as the left-hand
        // slot.
        if (leftHand != null) boot.Give(leftHand, 10, 3);
    }

    static void Sneak(GameBoot boot, bool on) => boot.Client.Player.Entity.Controls.ShiftKey = boot.Server.Player.Entity.Controls.ShiftKey = on;

    [Fact]
    public void SneakUsePagesThroughThePiecesAndWraps()
    {
        using var boot = Game.Boot();
        Arm(boot);
        Sneak(boot, true);
        // Four sneak-uses step King, Queen, Pawn and wrap to King, and no plank is used.
        for (int i = 0; i < 4; i++) Assert.True(boot.UseHeldItem());
        Assert.Equal(new[] { "Next piece: King", "Next piece: Queen", "Next piece: Pawn", "Next piece: King" }, boot.ClientApi.ChatMessages);
        Assert.Equal("king", boot.Client.Player.Entity.WatchedAttributes.GetString("figurinesHandCarve"));
        Assert.Equal(3, boot.Server.Player.Entity.LeftHandItemSlot.StackSize);
    }

    [Fact]
    public void HoldingUseForFourSecondsTradesOneLeftHandItemForThePiece()
    {
        using var boot = Game.Boot();
        Arm(boot);
        Sneak(boot, true);
        // Two sneak-uses select Queen before the unsneaked hold.
        boot.UseHeldItem();
        boot.UseHeldItem();
        Sneak(boot, false);
        Assert.True(boot.UseHeldItem(5));
        var piece = boot.Client.Player.Inventory[1].Itemstack;
        Assert.Equal(("figurines:chess", "queen"), (piece.Collectible.Code.ToString(), piece.Attributes.GetString("design")));
        // One plank is consumed and the knife loses one durability point.
        Assert.Equal(2, boot.Client.Player.Entity.LeftHandItemSlot.StackSize);
        Assert.Equal(49, boot.Client.Player.ActiveHotbarSlot.Itemstack.Collectible.GetRemainingDurability(boot.Client.Player.ActiveHotbarSlot.Itemstack));
        Assert.DoesNotContain("knifecut", boot.Client.Player.Entity.Animations);
    }

    [Fact]
    public void OneSwingMakesOnePieceAndAChangedLeftHandEndsIt()
    {
        using var boot = Game.Boot();
        Arm(boot);
        var (slot, player) = (boot.Server.Player.ActiveHotbarSlot, boot.Server.Player.Entity);
        var knife = slot.Itemstack.Collectible;
        var handling = EnumHandHandling.NotHandled;
        knife.OnHeldInteractStart(slot, player, null, null, true, ref handling);
        // The step at 3.9 seconds continues; the one at 4 seconds finishes and returns false.
        Assert.True(knife.OnHeldInteractStep(3.9f, slot, player, null, null));
        Assert.False(knife.OnHeldInteractStep(4f, slot, player, null, null));
        // A later step in the same swing makes no second piece: the planks stay at 2, and exactly
        // one special figurine exists.
        knife.OnHeldInteractStep(4.1f, slot, player, null, null);
        Assert.Equal(2, player.LeftHandItemSlot.StackSize);
        Assert.Equal(1, boot.Server.Player.Inventory.Slots.Count(s => s.Itemstack?.Collectible is ItemFigurineSpecial));

        knife.OnHeldInteractStart(slot, player, null, null, true, ref handling);
        // Replacing the left-hand item during a hold ends it at the next step.
        boot.Give("game:drygrass", 10);
        Assert.False(knife.OnHeldInteractStep(1f, slot, player, null, null));
    }

    [Fact]
    public void WithNothingCarvableOrAfterDisposeTheKnifeSwingsAsAlways()
    {
        // Not a using declaration, because Dispose is called partway through.
        var boot = Game.Boot();
        Arm(boot, leftHand: "game:drygrass");
        // With dry grass in the left hand, the knife swings normally: no carving attribute and no
        // chat.
        Assert.True(boot.UseHeldItem(0.5f));
        Assert.False(boot.Server.Player.Entity.Attributes.HasAttribute("figurinesHandCarving"));
        Assert.Empty(boot.ClientApi.ChatMessages);

        Arm(boot);
        // After Dispose the knife still prevents default handling, but no hand carving starts even
        // with planks in hand.
        boot.Dispose();
        var (slot, player) = (boot.Server.Player.ActiveHotbarSlot, boot.Server.Player.Entity);
        var handling = EnumHandHandling.NotHandled;
        slot.Itemstack.Collectible.OnHeldInteractStart(slot, player, null, null, true, ref handling);
        Assert.Equal(EnumHandHandling.PreventDefault, handling);
        Assert.False(player.Attributes.HasAttribute("figurinesHandCarving"));
    }
}
