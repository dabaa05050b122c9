/*
 * Holds a fired figurine mold's state: the design it casts, the molten metal poured into it, and
 * the finished figurine it gives up once full and hardened. CanReceive gates pouring by checking
 * the design, the block's castable metals, and that an unfull mold is only topped up with the same
 * metal. CastFigurine builds the item from the design in the poured metal. TryTakeContents gives
 * that item out on the server and empties the mold. The design is saved with the block's tree
 * under its own subtree, next to the base mold state.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace Figurines
{
    public sealed class BEFigurineMoldFired : BlockEntityToolMold, ILiquidMetalSink
    {
        public FigurineData Design { get; private set; }

        public void SetDesign(FigurineData design)
        {
            // Marking the block dirty gets the new design saved and sent to clients.
            Design = design;
            MarkDirty(true);
        }

        /// <summary>
        /// The metal name comes from the metal variant, falling back to the last code part when the
        /// item has no such variant; it is null while the mold is empty.
        /// </summary>
        private string Metal => MetalContent?.Collectible.Variant["metal"] ?? MetalContent?.Collectible.LastCodePart();

        public bool CanReceive(ItemStack metal)
        {
            if (Design == null || metal == null || Shattered) return false;
            string name = metal.Collectible.Variant["metal"] ?? metal.Collectible.LastCodePart();
            // The name is derived the same way as Metal, so a metal that passes here is the one
            // CastFigurine later names.
            if (!BlockFigurineMoldFired.CastableMetals(Block).Contains(name)) return false;
            // Reads as empty, or else same metal and not full: an empty mold takes any castable
            // metal, while a part-filled one only takes more of the same metal, compared ignoring
            // the globally ignored stack attributes.
            return MetalContent == null || MetalContent.Collectible.Equals(MetalContent, metal, GlobalConstants.IgnoredStackAttributes) && !IsFull;
        }

        /// <summary>The figurine the mold casts (or null if it can not give one yet).</summary>
        public ItemStack CastFigurine()
        {
            // Null means no figurine yet: the mold has no design, is broken, or is not completely
            // filled.
            if (Design == null || Shattered || MetalContent == null || !IsFull) return null;
            if (IsHardened == false) return null;
            return ItemFigurine.Make(Api.World, Design.In(Metal));
        }

        protected override bool TryTakeContents(IPlayer byPlayer)
        {
            if (Shattered || MetalContent == null || FillLevel == 0) return false;
            // A part-filled or still-liquid mold gives nothing, and returning false leaves the
            // interaction unhandled.
            if (!IsFull || !IsHardened) return false;
            Api.World.PlaySoundAt(new AssetLocation("sounds/block/ingot"), Pos, -0.5, byPlayer);
            // Only the server creates and hands out the item and clears the metal; the sound and
            // the renderer update run on both sides so the client shows the empty mold at once.
            if (Api.Side == EnumAppSide.Server)
            {
                ItemStack stack = CastFigurine();
                if (stack != null) Mold.Give(Api.World, byPlayer, stack, Pos);
                MetalContent = null;
                FillLevel = 0;
                MarkDirty(true);
            }
            UpdateRenderer();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (Design != null) Design.WriteTo(tree.GetOrAddTreeAttribute(FigurineData.MoldKey));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolve)
        {
            // The design is read before the base state, so it is already set while the base
            // loading runs.
            Design = FigurineData.FromTree(tree.GetTreeAttribute(FigurineData.MoldKey));
            base.FromTreeAttributes(tree, worldForResolve);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            // Design details are written first, then either the shattered line or the usual mold
            // info.
            Mold.Info(dsc, Design, raw: false);
            if (Shattered) dsc.AppendLine(Lang.Get("figurines:mold-shattered"));
            else base.GetBlockInfo(forPlayer, dsc);
        }
    }
}
