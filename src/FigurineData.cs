/*
 * Describes a figurine stack by its creature, pose and material, read from and written to a tree
 * attribute under a key on the stack. Each setter clears the cached MeshKey, so the key always
 * matches the current values. Writing under the default key also sets the stack's "type" string to
 * creature-pose.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Figurines {

// What a figurine stack is: which creature, which pose, which material.
public sealed class FigurineData {

	public const string Key = "figurine";
	public const string MoldKey = "figurinemold";

	public const string TypeAttribute = "type";

	public string Creature {
		get => creature;
		set { creature = value; meshKey = null; }
	}

	public string Pose {
		get => pose;
		set { pose = value; meshKey = null; }
	}

	public string Material {
		get => material;
		set { material = value; meshKey = null; }
	}

	/// <summary>
	/// For example, wolf, sit and gold give "wolf|sit|gold", built once until a field changes.
	/// </summary>
	public string MeshKey => meshKey ??= Creature + "|" + Pose + "|" + Material;

	private string creature = null!;
	private string pose = "normal";
	private string material = "wood";
	private string? meshKey;

	public static FigurineData? Of(ItemStack? stack, string key = Key) => FromTree(stack?.Attributes?.GetTreeAttribute(key));

	public static FigurineData? FromTree(ITreeAttribute? tree) {
		string? creature = tree?.GetString("creature");
		// A stack without a creature string isn't a figurine. A missing pose or material falls
		// back to "normal" or "wood".
		if (string.IsNullOrEmpty(creature)) return null;
		return new FigurineData {
			Creature = creature!,
			Pose = tree!.GetString("pose", "normal")!,
			Material = tree.GetString("material", "wood")!
		};
	}

	public void WriteTo(ItemStack stack, string key = Key) {
		WriteTo(stack.Attributes.GetOrAddTreeAttribute(key));
		// Only the main key sets the type attribute, so data written under the mold key leaves it
		// alone.
		if (key == Key) stack.Attributes.SetString(TypeAttribute, DisplayType);
	}

	public string DisplayType => Creature + "-" + Pose;

	public void WriteTo(ITreeAttribute tree) {
		tree.SetString("creature", Creature);
		tree.SetString("pose", Pose);
		tree.SetString("material", Material);
	}

	/// <summary>
	/// Returns a new instance with the same creature and pose in another material, and leaves this
	/// one unchanged.
	/// </summary>
	public FigurineData In(string material) => new() { Creature = Creature, Pose = Pose, Material = material };
}
}
