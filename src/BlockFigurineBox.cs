/*
 * Turns a placed box to face the player. When broken on the server, it rolls one figurine: it
 * keeps the metals with positive weight and at least one rewarding pose, picks a metal by weighted
 * roll, then picks uniformly among that metal's creature poses. The figurine goes to the breaking
 * player or is spawned at the block, and the block is cleared. The handbook lists every candidate
 * for all of the box's metals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Figurines {

// Breaking it gives one random figurine. The metal is picked first, weighted by the block's "metals"
// attribute, then a creature and pose rewarding that metal.
public sealed class BlockFigurineBox : Block {

	// Turns the placed box to face the player, snapped to a quarter turn.
	public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string? failureCode) {
		if (!base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode)) return false;

		if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEFigurineBox be) {
			// When DidOffset is set, the position is stepped by the opposite face. The player's
			// offset is measured to the hit point rather than to the block centre.
			BlockPos placedPos = blockSel.DidOffset ? blockSel.Position.AddCopy(blockSel.Face.Opposite) : blockSel.Position;
			double dx = byPlayer!.Entity!.Pos.X - (placedPos.X + blockSel.HitPosition.X);
			double dz = byPlayer.Entity.Pos.Z - (placedPos.Z + blockSel.HitPosition.Z);
			be.MeshAngleRad = (float)Math.Round(Math.Atan2(dx, dz) / GameMath.PIHALF) * GameMath.PIHALF;
			be.MarkDirty(true);
		}

		return true;
	}

	/// <summary>
	/// Read from the attributes on every use, and empty when the block has no metals attribute.
	/// </summary>
	private Dictionary<string, float> Metals => Attributes?["metals"].AsObject<Dictionary<string, float>>() ?? new Dictionary<string, float>();

	// Every non-carvable creature pose that rewards the given metal, or any of the box's metals.
	private List<FigurineData> Candidates(ICoreAPI api, string? metal = null) {
		FigurinesModSystem defs = api.ModLoader.GetModSystem<FigurinesModSystem>();
		var choices = new List<FigurineData>();
		foreach (string m in metal is null ? Metals.Keys.ToArray() : new[] { metal }) {
			// Metals with no material definition give no candidates.
			if (defs.Material(m) is null) continue;
			foreach (CreatureDefinition creature in defs.Creatures) {
				foreach (FigurinePose pose in creature.Poses.Where(p => !p.Carvable && p.RewardMaterial == m))
					choices.Add(new FigurineData { Creature = creature.Code, Pose = pose.Code, Material = m });
			}
		}
		return choices;
	}


	public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1) {
		if (world.Side != EnumAppSide.Server) return Array.Empty<ItemStack>();
		// Candidates is built once per metal here and again for the chosen metal below.
		var options = Metals.Where(kv => kv.Value > 0 && Candidates(world.Api, kv.Key).Count > 0).ToList();
		if (options.Count == 0) {
			world.Logger.Warning("[Figurines] {0} opened but no creature has a pose for any of its metals - nothing given", Code);
			return Array.Empty<ItemStack>();
		}

		// For example, with weights gold 1 and silver 3 the total is 4. A roll of 0.5 gives gold
		// (0.5 - 1 < 0), and a roll of 2.5 gives silver (2.5 - 1 = 1.5, then 1.5 - 3 < 0). The
		// last option is the default in case the roll never drops below zero.
		double roll = world.Rand.NextDouble() * options.Sum(kv => kv.Value);
		string material = options[^1].Key;
		foreach (var (m, weight) in options) {
			if ((roll -= weight) < 0) { material = m; break; }
		}

		List<FigurineData> choices = Candidates(world.Api, material);
		// Choices can't be empty here, because the options filter kept only metals with at least
		// one candidate.
		ItemStack? stack = ItemFigurine.Make(world, choices[world.Rand.Next(choices.Count)]);
		return stack is null ? Array.Empty<ItemStack>() : new[] { stack };
	}

	// Lists every figurine the box can give, since GetDrops only rolls on the server.
	public override BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer) =>
		Candidates(api).Select(d => ItemFigurine.Make(api.World, d))
			.Where(s => s is not null).Select(s => new BlockDropItemStack(s!, 1f)).ToArray();

	public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) {
		if (world.Side == EnumAppSide.Server) {
			foreach (ItemStack stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier)) {
				if (byPlayer is null || !byPlayer.InventoryManager.TryGiveItemstack(stack))
					world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
			}
			// The drops are handed out directly above, and the block is then set to air.
			world.BlockAccessor.SetBlock(0, pos);
		}
	}
}
}
