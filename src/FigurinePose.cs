/*
 * Data for one pose: the animation and frame it is taken from, whether players may carve it, and
 * which box material rewards it.
 */
namespace Figurines {
// One way of standing/lying/swimming the entity can be put into, as far as its figurine is concerned.
public sealed class FigurinePose {

	public string Code { get; set; } = "normal";

	public string? Animation { get; set; }
	public float Frame { get; set; }

	// Whether it can be chosen for carving. Off by default.
	public bool Carvable { get; set; }

	public string? CollectorMaterial { get; set; }

	// Falls back to the pose's code when no collector material is given.
	public string RewardMaterial => CollectorMaterial ?? Code;
}
}
