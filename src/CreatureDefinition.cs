/*
 * Definition data for one creature: its codes, display name, group, poses, elements to remove and
 * attachments, with defaults for anything left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Figurines {

// One creature that figurines can be made of. Entity is the entity code it is modelled on; Size is the
// figurine's size, null for the default.
public sealed class CreatureDefinition {

	public string Code { get; set; } = null!;
	public string Entity { get; set; } = null!;
	public float? Size { get; set; }

	public string? Name { get; set; }

	// Defaults to the part of the code before the first '-'.
	public string? Group { get; set; }

	/// <summary>
	/// For example, the code "wolf-male" with no Group gives "wolf".
	/// </summary>
	public string GroupCode => !string.IsNullOrEmpty(Group) ? Group! : Code.Split('-')[0];

	// Defaults to a single `normal` pose.
	public FigurinePose[] Poses { get; set; } = { new() };

	/// <summary>
	/// Returns null when no pose has that code, and the first match when codes repeat.
	/// </summary>
	public FigurinePose? PoseByCode(string code) => Poses.FirstOrDefault(p => p.Code == code);

	public IEnumerable<FigurinePose> CarvablePoses => Poses.Where(p => p.Carvable);

	public string[] RemoveElements { get; set; } = { "eye", "lid", "sleep" };

	public string[] Attachments { get; set; } = Array.Empty<string>();

	public bool Enabled { get; set; } = true;
}
}
