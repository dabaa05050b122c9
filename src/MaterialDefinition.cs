/*
 * Material data, with the source mod derived from the texture path.
 */
using System;

namespace Figurines {

public sealed class MaterialDefinition {

	public string Code { get; set; } = null!;
	public string? Texture { get; set; }
	public bool Castable { get; set; }

	// Defaults to the texture's domain, or "game" when it has none.
	public string? Source { get; set; }

	/// <summary>
	/// For example, a texture "abc:metal/x" gives "abc".
	/// </summary>
	public string SourceMod => !string.IsNullOrEmpty(Source) ? Source!
		: Texture is null || !Texture.Contains(':') ? "game"
		: Texture[..Texture.IndexOf(':')];
}
}
