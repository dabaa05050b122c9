/*
 * Handles carving a blank on both sides. Interact start either opens the picker dialog or, with a
 * knife and a pick, starts the carve. Each step shows particles and plays a scrape sound on the
 * client until CarveTime is reached. On stop, the server makes a wooden figurine, damages the
 * knife and replaces the blank. The figurine is stood on the ground facing the player, or given to
 * the player or dropped if that fails. lastScrape and scrape are fields of the Block, so every
 * blank of this type on a client shares them.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Figurines {
// An uncarved blank. Right-click opens the picker; holding right-click with a knife once something is chosen
// carves it into a wooden figurine.
public sealed class BlockFigurineBlank : Block {

	private static readonly AssetLocation ScrapeSound = new("game:sounds/player/scrape");
	private static readonly AssetLocation DoneSound = new("game:sounds/block/planks");

	private const string Animation = "knifecut";

	/// <summary>
	/// Falls back to 4 seconds when the block has no attributes or no carveSeconds value.
	/// </summary>
	private float CarveTime => Attributes?["carveSeconds"].AsFloat(4f) ?? 4f;

	/// <summary>
	/// Starts at -1 so the first step at 0 seconds plays the sound at once, since 0 - (-1) = 1 is
	/// at least 0.5.
	/// </summary>
	private float lastScrape = -1f;
	private ILoadedSound? scrape;

	private static bool HoldsKnife(IPlayer? player) =>
		player?.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Knife;

	public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
		if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEFigurineBlank be) return false;
		if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;

		// Shift + right-click always opens the picker, the same way it does when there's nothing chosen yet.
		if (!HoldsKnife(byPlayer) || !be.HasChoice || byPlayer.Entity!.Controls.Sneak) {
			if (world.Api is ICoreClientAPI capiGui) new GuiDialogCarve(capiGui, blockSel.Position).TryOpen();
			// Returning false means no hold-to-use steps follow, so the picker never starts a
			// carve.
			return false;
		}

		if (world.Api is ICoreClientAPI capi) {
			byPlayer.Entity.StartAnimation(Animation);
			// The position is copied so the listener keeps checking the same block even if the
			// selection object changes.
			StopAnimationWhenDone(capi, byPlayer, blockSel.Position.Copy());
		}
		return true;
	}

	public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
		if (!HoldsKnife(byPlayer)) return false;

		if (world.Side == EnumAppSide.Client) {
			world.SpawnCubeParticles(blockSel.Position.ToVec3d().Add(0.5, 0.35, 0.5), new ItemStack(this), 0.25f, 1, 0.5f, null);
			// A secondsUsed below the last sound time means a new hold has begun, so the timer is
			// reset.
			if (secondsUsed < lastScrape) lastScrape = -1f;
			// Plays at most one sound per half second of holding, for example at 0, 0.5 and 1.0
			// seconds but not at 0.3.
			if (secondsUsed - lastScrape >= 0.5f && world.Api is ICoreClientAPI capi) {
				lastScrape = secondsUsed;
				StopScrape();
				scrape = capi.World.LoadSound(new SoundParams {
					Location = ScrapeSound,
					Position = blockSel.Position.ToVec3f().Add(0.5f, 0.35f, 0.5f),
					Range = 16,
					Volume = 0.6f,
					Pitch = 0.9f + (float)world.Rand.NextDouble() * 0.2f
				});
				scrape?.Start();
			}
		}

		// Returning false once CarveTime is reached ends the hold, which leads to
		// OnBlockInteractStop with enough time to finish.
		return secondsUsed < CarveTime;
	}

	public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
		if (world.Side == EnumAppSide.Client) {
			byPlayer.Entity!.StopAnimation(Animation);
			StopScrape();
		}
		// Only the server finishes the carve. It allows 0.05 seconds of slack below CarveTime and
		// checks the knife again, because the held item may have changed during the hold.
		if (world.Side != EnumAppSide.Server || secondsUsed < CarveTime - 0.05f || !HoldsKnife(byPlayer)) return;
		if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEFigurineBlank be || !be.HasChoice) return;
		// If no figurine stack can be made, nothing else happens and the blank stays in place.
		if (ItemFigurine.Make(world, new FigurineData { Creature = be.Creature!, Pose = be.Pose!, Material = "wood" }) is not { } stack) return;

		ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
		// The knife takes one point of damage per finished carve.
		slot.Itemstack.Collectible.DamageItem(world, byPlayer.Entity, slot);

		// Only the server plays it, so no player is left out as having played it already.
		world.PlaySoundAt(DoneSound, blockSel.Position, 0, null);
		// Put the figurine down on the ground in place of the blank; failing that, hand it to the player.
		if (!StandOnTheGround(world, byPlayer, blockSel.Position, stack)) {
			// Clears the blank before handing the figurine over, so a failed ground placement
			// still uses up the blank.
			world.BlockAccessor.SetBlock(0, blockSel.Position);
			if (!byPlayer.InventoryManager.TryGiveItemstack(stack))
				world.SpawnItemEntity(stack, blockSel.Position.ToVec3d().Add(0.5, 0.2, 0.5));
		}
	}

	public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) {
		if (world.Side == EnumAppSide.Client) {
			byPlayer.Entity!.StopAnimation(Animation);
			StopScrape();
		}
		return true;
	}

	private void StopScrape() {
		scrape?.Stop();
		scrape?.Dispose();
		scrape = null;
	}

	// Replaces the blank with a one-slot ground storage holding the figurine.
	private static bool StandOnTheGround(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ItemStack stack) {
		// Returns false when there is no ground storage block or the figurine has no
		// ground-storable properties, and the caller then takes the fallback path.
		Block? storage = world.GetBlock(new AssetLocation("game:groundstorage"));
		var props = stack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps?.Clone();
		if (storage is null || props is null) return false;

		world.BlockAccessor.SetBlock(storage.BlockId, pos);
		// If the placed block has no ground storage entity, it is turned back to air so the
		// caller's fallback runs on an empty spot.
		if (world.BlockAccessor.GetBlockEntity(pos) is not Vintagestory.GameContent.BlockEntityGroundStorage be) {
			world.BlockAccessor.SetBlock(0, pos);
			return false;
		}

		props.Layout = Vintagestory.GameContent.EnumGroundStorageLayout.SingleCenter;
		be.ForceStorageProps(props);
		be.Inventory[0].Itemstack = stack;
		be.Inventory[0].MarkDirty();
		be.DetermineStorageProperties(null);

		// Turn it to face the player, snapped to a quarter turn.
		double dx = byPlayer.Entity!.Pos.X - (pos.X + 0.5);
		double dz = byPlayer.Entity.Pos.Z - (pos.Z + 0.5);
		// Atan2 gives the angle from the block centre to the player, which is rounded to the
		// nearest quarter turn. A player due +X gives π/2, which stays at π/2. A player at dx = dz
		// = 1 gives π/4, which is 0.5 quarters and rounds to even, so the angle is 0.
		be.MeshAngle = (float)Math.Round(Math.Atan2(dx, dz) / GameMath.PIHALF) * GameMath.PIHALF;
		be.MarkDirty(true);
		return true;
	}

	// Stops the carving animation once the blank is gone or the carve time (plus a second) has passed.
	private void StopAnimationWhenDone(ICoreClientAPI capi, IPlayer byPlayer, BlockPos pos) {
		// The id is read inside the lambda only when a tick fires, after the registration has
		// assigned it, so the listener can unregister itself.
		long since = capi.World.ElapsedMilliseconds;
		long id = 0;
		id = capi.Event.RegisterGameTickListener(_ => {
			if (capi.World.BlockAccessor.GetBlock(pos) is BlockFigurineBlank
				&& capi.World.ElapsedMilliseconds - since < (CarveTime + 1) * 1000) return;
			byPlayer.Entity!.StopAnimation(Animation);
			StopScrape();
			capi.Event.UnregisterGameTickListener(id);
		}, 100);
	}

	public override WorldInteraction[]? GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer? forPlayer) {
		// The list is built on the first call and cached in a field, so the list of knives is
		// collected only once.
		interactions ??= new[] {
			new WorldInteraction {
				ActionLangCode = "figurines:blank-help-choose",
				MouseButton = EnumMouseButton.Right
			},
			new WorldInteraction {
				ActionLangCode = "figurines:blank-help-carve",
				MouseButton = EnumMouseButton.Right,
				Itemstacks = world.Collectibles.Where(c => c.Tool == EnumTool.Knife).Select(c => new ItemStack(c)).ToArray()
			}
		};
		return interactions.Concat(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer)).ToArray();
	}

	private WorldInteraction[]? interactions;
}
}
