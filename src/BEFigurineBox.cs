/*
 * Stores the box's facing angle in radians and draws the block mesh rotated about its centre by
 * that angle. The mesh is cached until new attributes arrive. OnTransformed shifts the saved angle
 * when the box is rotated as part of a transform and keeps it within 0 to 2π.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Figurines {
// Keeps the box's facing and draws its mesh turned by it.
public sealed class BEFigurineBox : BlockEntity, IRotatable {

	public float MeshAngleRad;

	private MeshData? mesh;

	public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation>? oldBlockIdMapping, Dictionary<int, AssetLocation>? oldItemIdMapping, EnumAxis? flipAxis) {
		// For example, a stored π/2 with a 90-degree rotation becomes 0, and 0 with a 180-degree
		// rotation becomes -π, which wraps to π.
		float angle = tree.GetFloat("meshAngleRad", 0) - degreeRotation * GameMath.DEG2RAD;
		tree.SetFloat("meshAngleRad", GameMath.Mod(angle, GameMath.TWOPI));
	}

	public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world) {
		base.FromTreeAttributes(tree, world);
		MeshAngleRad = tree.GetFloat("meshAngleRad");
		// Clearing the cache makes the next tesselation rebuild the mesh with the new angle.
		mesh = null;
	}

	public override void ToTreeAttributes(ITreeAttribute tree) {
		base.ToTreeAttributes(tree);
		tree.SetFloat("meshAngleRad", MeshAngleRad);
	}

	public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) {
		if (mesh is null && Api is ICoreClientAPI capi) {
			capi.Tesselator.TesselateBlock(Block, out MeshData block);
			mesh = block?.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, MeshAngleRad, 0f);
		}
		if (mesh is not null) mesher.AddMeshData(mesh, 1);
		// Returning true stops the default block mesh from being added on top of the rotated one.
		return true;
	}
}
}
