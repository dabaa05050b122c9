/*
 * Stores the creature and pose a player has picked for a blank, accepting a pick only from a
 * client packet sent by a player with use access at the block. The pick must name a carvable pose
 * of a known creature. It is saved to and loaded from the block's tree attributes, and
 * MarkDirty(true) after a valid pick sends it to clients so the block info line can show it.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Figurines {
// Holds the creature and pose chosen for an uncarved blank, sent by the client's picker.
public sealed class BEFigurineBlank : BlockEntity {

	public const int ChoosePacket = 1001;

	public string? Creature { get; private set; }
	public string? Pose { get; private set; }

	public bool HasChoice => !string.IsNullOrEmpty(Creature);

	public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[]? data) {
		base.OnReceivedClientPacket(fromPlayer, packetid, data);
		if (packetid != ChoosePacket || data is null) return;
		if (!Api.World.Claims.TryAccess(fromPlayer, Pos, EnumBlockAccessFlags.Use)) return;

		// The payload is "creature|pose" in UTF-8, and anything that splits into other than two
		// parts is dropped.
		string[] parts = Encoding.UTF8.GetString(data).Split('|');
		if (parts.Length != 2) return;

		var defs = Api.ModLoader.GetModSystem<FigurinesModSystem>(true);
		var creature = defs.Creature(parts[0]);
		FigurinePose? pose = creature?.PoseByCode(parts[1]);
		// An unknown creature, an unknown pose and a non-carvable pose all fail this pattern,
		// since a null pose never matches.
		if (pose is not { Carvable: true }) return;

		Creature = creature!.Code;
		Pose = pose.Code;
		MarkDirty(true);
	}

	public override void ToTreeAttributes(ITreeAttribute tree) {
		base.ToTreeAttributes(tree);
		if (Creature is not null) tree.SetString("creature", Creature);
		if (Pose is not null) tree.SetString("pose", Pose);
	}

	public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
		base.FromTreeAttributes(tree, worldAccessForResolve);
		Creature = tree.GetString("creature");
		Pose = tree.GetString("pose");
	}

	public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) {
		base.GetBlockInfo(forPlayer, dsc);
		dsc.AppendLine(HasChoice
			? Lang.Get("figurines:blank-carving", ItemFigurine.CreatureName(Creature!), Lang.Get("figurines:pose-" + Pose))
			: Lang.Get("figurines:blank-choose"));
	}
}
}
