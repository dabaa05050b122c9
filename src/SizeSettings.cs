/*
 * Size defaults for figurines, with smallest and largest bounds.
 */
namespace Figurines {
public sealed class SizeSettings {

	public float Scale { get; set; } = 0.12f;
	public float Smallest { get; set; } = 0.12f;

	public float Largest { get; set; } = 0.40f;
}
}
