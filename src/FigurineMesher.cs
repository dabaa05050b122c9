/*
 * Builds and caches figurine meshes on the client. Get calls Build, which loads the creature
 * definition, the pose and the material. Posed clones the entity's loaded shape, attaches any
 * gear, evaluates the pose animation, strips hidden elements, tessellates with a single-material
 * texture source, bends vertices by their joints and turns the result. Place then centres the mesh
 * and applies CreatureScale. GetItemRef fits a clone of that mesh into one block and uploads it.
 * NotReadyException marks cases that must wait, such as a model still loading or atlas work off
 * the main thread; Get returns null for these without caching so a later call retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Figurines;

/// <summary>
/// Builds figurine meshes from a creature's own model, posed as asked
/// and textured with a single material, and caches them.
/// </summary>
public static class FigurineMesher
{
    private const string MeshCacheKey = "figurines-meshes";
    private const string RefCacheKey = "figurines-item-refs";
    private const string ScaleCacheKey = "figurines-creature-scales";

    /// <summary>
    /// All figurine meshes share one concurrent map in the client object cache, keyed by
    /// FigurineData.MeshKey. Its values may be null for figurines that could not be built.
    /// </summary>
    private static ConcurrentDictionary<string, MeshData> Meshes(ICoreClientAPI capi)
        => ObjectCacheUtil.GetOrCreate(capi, MeshCacheKey, () => new ConcurrentDictionary<string, MeshData>());

    /// <summary>
    /// True as soon as a key has been cached, including a cached null from a failed build, so
    /// "done" does not mean a mesh exists.
    /// </summary>
    public static bool IsDone(ICoreClientAPI capi, FigurineData data)
        => Meshes(capi).ContainsKey(data.MeshKey);

    /// <summary>
    /// What is ready now, without waiting: null while the entity's
    /// model has yet to be loaded, so the caller can keep what it
    /// had and ask again.
    /// </summary>
    public static MeshData TryGet(ICoreClientAPI capi, FigurineData data)
        => Meshes(capi).TryGetValue(data.MeshKey, out MeshData mesh) ? mesh : null;

    /// <summary>
    /// The figurine's own mesh, built on first use. Null while the model
    /// is not ready yet (asked for again next time), or when there is
    /// nothing to build it from - no creature, no material, not even
    /// wood to fall back on.
    /// </summary>
    public static MeshData Get(ICoreClientAPI capi, FigurineData data)
    {
        ConcurrentDictionary<string, MeshData> cache = Meshes(capi);
        // A hit returns immediately, even when the cached value is null. A failed figurine is
        // therefore never rebuilt until Clear runs.
        if (cache.TryGetValue(data.MeshKey, out MeshData mesh)) return mesh;

        MeshData built = null;
        try
        {
            // A NotReadyException can surface here from Posed or from MaterialSource, directly or
            // through CreatureScale.
            built = Build(capi, data);
        }
        catch (NotReadyException)
        {
            // The model was not loaded yet. Asked for again next time.
            return null;
        }
        catch (Exception e)
        {
            // Any other failure is logged and falls through, so null is cached and the build is
            // not attempted again.
            capi.Logger.Error("[Figurines] Cannot build the figurine {0}: {1}", data.MeshKey, e);
        }

        // A mesh with no vertices is treated as a failure. This keeps FitToBlock and Bounds from
        // ever seeing an empty mesh through GetItemRef.
        if (built != null && built.VerticesCount == 0) built = null;
        cache[data.MeshKey] = built;
        return built;
    }

    /// <summary>
    /// The figurine's mesh fitted into one block and uploaded, cached
    /// per figurine.
    /// </summary>
    public static MultiTextureMeshRef GetItemRef(ICoreClientAPI capi, FigurineData data)
    {
        // The uploaded refs live in their own cache, separate from the MeshData map. Clear
        // disposes them.
        Dictionary<string, MultiTextureMeshRef> refs = ObjectCacheUtil.GetOrCreate(capi, RefCacheKey, () => new Dictionary<string, MultiTextureMeshRef>());

        if (refs.TryGetValue(data.MeshKey, out MultiTextureMeshRef uploaded)) return uploaded;

        MeshData mesh = Get(capi, data);
        // Nulls are not stored in refs, so a figurine that is still waiting is asked for again on
        // the next call.
        if (mesh == null) return null;

        // The mesh is cloned because FitToBlock moves and scales it in place. Without the clone,
        // the cached world mesh would lose its Place scale and position.
        MultiTextureMeshRef item = capi.Render.UploadMultiTextureMesh(FitToBlock(mesh.Clone()));
        refs[data.MeshKey] = item;
        return item;
    }

    /// <summary>
    /// Disposes every uploaded ref and empties every cache, warning key and wait timer. Everything
    /// is rebuilt on next use, and warnings can be logged again.
    /// </summary>
    public static void Clear(ICoreClientAPI capi)
    {
        Dictionary<string, MultiTextureMeshRef> refs = ObjectCacheUtil.TryGet<Dictionary<string, MultiTextureMeshRef>>(capi, RefCacheKey);
        if (refs != null)
        {
            foreach (MultiTextureMeshRef item in refs.Values) item?.Dispose();
            refs.Clear();
        }

        ObjectCacheUtil.TryGet<ConcurrentDictionary<string, MeshData>>(capi, MeshCacheKey)?.Clear();
        ObjectCacheUtil.TryGet<ConcurrentDictionary<string, float>>(capi, ScaleCacheKey)?.Clear();
        Warned.Clear();
        ModelWaitSince.Clear();
    }

    private static void WarnOnce(ICoreClientAPI capi, string key, string format, params object[] args)
    {
        // TryAdd succeeds only for the first caller with a given key, so each distinct problem is
        // logged once until Clear.
        if (Warned.TryAdd(key, true)) capi.Logger.Warning("[Figurines] " + format, args);
    }

    /// <summary>
    /// When the wait for each entity's model began: some models load a
    /// while after everything else is ready, and the figurine waits for
    /// them for a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ModelWaitSince = new();

    /// <summary>
    /// Keys combine a kind prefix with the offending code, for example "entity|" plus an entity
    /// code, so different problems with the same code are warned about separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Warned = new();

    /// <summary>
    /// Thrown only to signal "retry later". Get catches it and returns null without caching.
    /// </summary>
    private sealed class NotReadyException : Exception
    {
    }

    // -- Building ------------------------------------------------------

    private static MeshData Build(ICoreClientAPI capi, FigurineData data)
    {
        // Missing creature or material are warned about once and give null, which Get then caches
        // permanently.
        FigurinesModSystem sys = capi.ModLoader.GetModSystem<FigurinesModSystem>(true);

        CreatureDefinition def = sys.Creature(data.Creature);
        if (def == null)
        {
            WarnOnce(capi, "creature|" + data.Creature, "No creature '{0}' - is the mod that adds it installed?", data.Creature);
            return null;
        }
        // An unknown pose code falls back to the creature's first pose, so Poses must not be
        // empty.
        FigurinePose pose = def.PoseByCode(data.Pose) ?? def.Poses[0];

        // An unknown material falls back to "wood". Only when wood is also missing does the build
        // give up.
        MaterialDefinition material = sys.Material(data.Material) ?? sys.Material("wood");
        if (material == null)
        {
            WarnOnce(capi, "material|" + data.Material, "No material '{0}' and no wood to fall back on", data.Material);
            return null;
        }

        // The scale is worked out separately by CreatureScale, from an attachment-free mesh in the
        // "normal" pose. Every pose and material of a creature therefore shares one size.
        MeshData mesh = Posed(capi, def, pose, material.Texture, withAttachments: true);
        if (mesh == null) return null;

        Place(mesh, CreatureScale(capi, def));
        return mesh;
    }

    /// <summary>
    /// The creature as the entity itself builds it: the client shape with
    /// whatever it wears attached to it, in the pose asked for, with what
    /// is hidden removed and the posed joints applied.
    /// </summary>
    private static MeshData Posed(ICoreClientAPI capi, CreatureDefinition def, FigurinePose pose, string texture, bool withAttachments)
    {
        // Returns null for missing entity types or models, after a warning. It throws
        // NotReadyException when the model or the atlas is not ready yet.
        AssetLocation entityCode = new AssetLocation(def.Entity);
        EntityProperties type = capi.World.GetEntityType(entityCode);
        if (type == null)
        {
            WarnOnce(capi, "entity|" + entityCode, "No entity {0} (creature {1}) - is the mod that adds it installed?", entityCode, def.Code);
            return null;
        }

        Shape loaded = type.Client?.LoadedShape;
        if (loaded == null)
        {
            // Models can load some time after everything else. The model
            // is asked for again for half a minute before giving up.
            long waitedSince = ModelWaitSince.GetOrAdd(entityCode.ToString(), _ => Environment.TickCount64);
            // The first miss records the current tick count for this entity. For example, a first
            // miss at tick T throws NotReadyException on every attempt until T+30000; after that
            // the warning is logged and null is returned, which Get caches. Entries stay until
            // Clear.
            if (Environment.TickCount64 - waitedSince < 30_000L) throw new NotReadyException();

            WarnOnce(capi, "entity|" + entityCode, "No loaded model for {0} (creature {1})", entityCode, def.Code);
            return null;
        }

        // Passed to the tesselator and the animation set-up as the name used in their log
        // messages.
        string typeForLogging = "figurines:" + def.Code;

        // A copy, so the entity's own model is not touched.
        Shape shape = loaded.Clone();

        // Records whether any gear was actually attached. Evaluate uses it to prefer an "-antlers"
        // animation variant.
        bool attached = false;
        if (withAttachments && def.Attachments is { Length: > 0 })
        {
            // The textures of what is attached are put in the atlas, which
            // has to happen on the main thread; elsewhere the mesh is
            // asked for again later.
            if (Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) throw new NotReadyException();

            // The entity's textures are cloned into a private map that addGearToShape can add to,
            // leaving the entity type's own dictionary as it was.
            Dictionary<string, CompositeTexture> attachmentTextures = new();
            foreach (KeyValuePair<string, CompositeTexture> part in type.Client.Textures)
                attachmentTextures[part.Key] = part.Value.Clone();

            foreach (string wearable in def.Attachments)
            {
                Item item = capi.World.GetItem(new AssetLocation(wearable));
                IAttachableToEntity attachable = item == null ? null : IAttachableToEntity.FromCollectible(item);

                // Codes that are not items, or items that cannot attach to entities, are skipped
                // with one warning each. The rest of the figurine is still built.
                if (attachable == null)
                {
                    WarnOnce(capi, "attach|" + wearable, "Attachment {0} on {1} is not an attachable item - left off", wearable, def.Code);
                    continue;
                }

                string[] willDeleteElements = Array.Empty<string>();
                // addGearToShape returns the combined shape, so shape is reassigned for each
                // wearable in turn.
                shape = EntityBehaviorContainer.addGearToShape(capi, null, capi.BlockTextureAtlas, shape, new ItemStack(item, 1), attachable, "default", typeForLogging,
                    ref willDeleteElements, attachmentTextures, null);
                attached = true;
            }
        }

        // The pose as an animation frame, computed only when the pose
        // names an animation and the shape has joints to play it on.
        float[] matrices = null;
        // Set only once joint set-up succeeded. Tessellation asks for joint ids only when this is
        // true and matrices were obtained.
        bool skinned = false;
        if (!string.IsNullOrEmpty(pose.Animation))
        {
            try
            {
                shape.InitForAnimations(capi.Logger, typeForLogging);
                skinned = true;
            }
            catch (Exception e)
            {
                // A shape whose joints cannot be set up is still meshed, just unposed.
                WarnOnce(capi, "joints|" + def.Code, "No joints for {0}: {1} - using the rest pose", entityCode, e.Message);
            }

            if (skinned) matrices = Evaluate(capi, shape, pose, entityCode, attached);
        }

        // Stripping comes after Evaluate, so the joint matrices were computed on the full element
        // tree. The joint ids of the elements that remain still index into them.
        if (def.RemoveElements is { Length: > 0 })
            shape.Elements = Strip(shape.Elements, def.RemoveElements);

        // MaterialSource gives every texture code the same atlas position, which is what paints
        // the whole model in one material.
        capi.Tesselator.TesselateShape(new TesselationMetaData() {
            TypeForLogging = typeForLogging,
            TexSource = new MaterialSource(capi, texture),
            WithJointIds = skinned && matrices != null
        }, shape, out MeshData mesh);

        // Vertices are bent by their joint matrices only when a pose was evaluated. Otherwise the
        // mesh stays in its rest pose.
        if (matrices != null) ApplyJoints(mesh, matrices);

        // The per-vertex joint ids are not needed once the pose is applied.
        mesh.CustomInts = null;

        // What the model points at is towards -X, and what is put on the
        // block faces south.
        mesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, GameMath.PIHALF, 0f);
        // The returned mesh is in model units around the block origin. Build's Place does the
        // centring and sizing.
        return mesh;
    }

    /// <summary>
    /// How large the creature is shown: its longest dimension times the
    /// entity's size, scaled and clamped by the size settings, unless the
    /// creature asks for a size of its own. Worked out once per creature,
    /// in its normal pose.
    /// </summary>
    private static float CreatureScale(ICoreClientAPI capi, CreatureDefinition def)
    {
        // Results are cached per creature code, including the fallback of 1 when no mesh could be
        // measured. A NotReadyException from Posed escapes before caching, so the scale is retried
        // later.
        ConcurrentDictionary<string, float> cache = ObjectCacheUtil.GetOrCreate(capi, ScaleCacheKey, () => new ConcurrentDictionary<string, float>());

        if (cache.TryGetValue(def.Code, out float chosen)) return chosen;

        FigurinePose pose = def.PoseByCode("normal") ?? def.Poses[0];

        // Measured with the same meshing as the figurine itself, without
        // attachments.
        MeshData mesh = Posed(capi, def, pose, "game:block/wood/debarked/oak", withAttachments: false);

        float chosenScale = 1f;
        if (mesh != null && mesh.VerticesCount > 0)
        {
            // The bounds come from the untransformed posed mesh, the same geometry Place later
            // scales.
            Bounds(mesh, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ);

            // The longest dimension counts, not the height.
            float dimension = Math.Max(Math.Max(maxX - minX, maxZ - minZ), maxY - minY);

            if (dimension > 0)
            {
                SizeSettings global = FigurinesModSystem.Instance?.Sizes ?? new SizeSettings();
                float entitySize = dimension * (capi.World.GetEntityType(new AssetLocation(def.Entity))?.Client?.Size ?? 1f);
                // Example: a longest dimension of 2 with entity Size 1.5 gives 3. With Scale 0.25
                // that is 0.75, clamped to the Smallest and Largest settings, and chosenScale is
                // 0.75 / 2 = 0.375. A creature Size of 0.5 instead gives 0.5 / 2 = 0.25.
                float figurineSize = def.Size ?? Math.Clamp(entitySize * global.Scale, global.Smallest, global.Largest);
                chosenScale = figurineSize / dimension;
            }
        }

        cache[def.Code] = chosenScale;
        return chosenScale;
    }

    /// <summary>
    /// Removes what is hidden on the figurine: whatever contains any of
    /// its words in its name, wherever it is in the tree, together with
    /// everything hung off it.
    /// </summary>
    private static ShapeElement[] Strip(ShapeElement[] elements, string[] words)
    {
        // Called recursively on each level's Children, so a null child list stays null.
        if (elements == null) return null;

        // Matching is a case-insensitive substring test. With the word "horn", both "HornL" and
        // "leftHORN" are dropped along with their whole subtree. Elements without a name are
        // always kept.
        ShapeElement[] kept = elements
            .Where(e => e.Name == null || !words.Any(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // Only kept elements are descended into, and their Children arrays are replaced in place
        // on the cloned shape.
        foreach (ShapeElement element in kept) element.Children = Strip(element.Children, words);

        return kept;
    }

    /// <summary>
    /// Centres the mesh on the block with its lowest point on the floor,
    /// scaled by the given factor.
    /// </summary>
    private static void Place(MeshData mesh, float scale)
    {
        // An empty mesh is left untouched, so Bounds's sentinel values never become translations.
        if (mesh.VerticesCount == 0) return;

        Bounds(mesh, out float minX, out float minY, out float minZ, out float maxX, out _, out float maxZ);
        // Moves the x/z centre to the origin and the lowest point to y = 0. Scaling about the
        // origin then keeps the feet on the floor before the mesh is moved to the block centre
        // (0.5, 0, 0.5).
        mesh.Translate(-(minX + maxX) / 2f, -minY, -(minZ + maxZ) / 2f);
        mesh.Scale(new Vec3f(0f, 0f, 0f), scale, scale, scale);
        mesh.Translate(0.5f, 0f, 0.5f);
    }

    /// <summary>
    /// Centres the mesh in one block and scales its largest dimension
    /// to the block's width.
    /// </summary>
    internal static MeshData FitToBlock(MeshData mesh)
    {
        // Callers must pass a non-empty mesh. GetItemRef only does so, because Get never caches
        // zero-vertex meshes.
        Bounds(mesh, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ);

        float size = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
        mesh.Translate(0.5f - (minX + maxX) / 2f, 0.5f - (minY + maxY) / 2f, 0.5f - (minZ + maxZ) / 2f);
        // Example: a longest side of 0.8 is scaled by 1.25 about the block centre, so it spans
        // exactly 0 to 1 and the other axes stay within. A mesh of zero size is only centred.
        if (size > 0) mesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 1f / size, 1f / size, 1f / size);
        return mesh;
    }

    internal static void Bounds(MeshData mesh, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ)
    {
        // With no vertices the minima stay at float.MaxValue and the maxima at float.MinValue, so
        // callers check for vertices first.
        minX = minY = minZ = float.MaxValue;
        maxX = maxY = maxZ = float.MinValue;

        for (int i = 0; i < mesh.VerticesCount; i++)
        {
            float x = mesh.xyz[i * 3], y = mesh.xyz[i * 3 + 1], z = mesh.xyz[i * 3 + 2];
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
    }

    /// <summary>
    /// What the client would compute for the entity in this pose,
    /// run on the creature's own shape and animations.
    /// </summary>
    private static float[] Evaluate(ICoreClientAPI capi, Shape shape, FigurinePose pose, AssetLocation entityCode, bool hasAttachments)
    {
        // Builds a one-animation animator on the cloned shape and returns its per-joint matrices,
        // or null when the named animation cannot be played.
        Animation[] anims = shape.Animations ?? Array.Empty<Animation>();

        static Animation Find(string code, Animation[] a)
            => a.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase)
                                     && b.KeyFrames is { Length: > 0 } && b.QuantityFrames > 0);

        // When gear is attached, "<animation>-antlers" is tried first and the plain name second.
        // Find skips animations with no keyframes or frames, so a case-insensitive match on an
        // empty animation counts as missing.
        Animation animation = (hasAttachments ? Find(pose.Animation + "-antlers", anims) : null) ?? Find(pose.Animation, anims);
        if (animation == null)
        {
            WarnOnce(capi, "anim|" + entityCode + "|" + pose.Animation, "{0} has no animation '{1}' for pose '{2}' - using the rest pose", entityCode, pose.Animation, pose.Code);
            return null;
        }

        ClientAnimator animator = new(() => 1d, anims, shape.Elements, shape.JointsById);

        // The requested frame is clamped into the animation. For example, frame 40 of a 30-frame
        // animation becomes 29.
        float frame = GameMath.Clamp(pose.Frame, 0, animation.QuantityFrames - 1);
        AnimationMetaData meta = new AnimationMetaData() {
            Code = animation.Code,
            Animation = animation.Code,
            Weight = 1f,
            AnimationSpeed = 1f,
            EaseInSpeed = 1f,
            EaseOutSpeed = 1f,
            BlendMode = EnumAnimationBlendMode.Average,
            StartFrameOnce = frame
        }.Init();

        Dictionary<string, AnimationMetaData> active = new() { [animation.Code] = meta };

        // The first OnFrame, with zero elapsed time, creates the running state. The frame and full
        // easing are then forced on it, and the second OnFrame computes the matrices at exactly
        // that frame.
        animator.OnFrame(active, 0);

        RunningAnimation running = animator.GetAnimationState(animation.Code);
        running.CurrentFrame = frame;
        running.EasingFactor = 1f;

        animator.OnFrame(active, 0);

        return animator.Matrices;
    }

    private static void ApplyJoints(MeshData mesh, float[] matrices)
    {
        // Joint ids exist only when tessellation ran WithJointIds. Without them nothing is moved.
        int[] jointOf = mesh.CustomInts?.Values;
        if (jointOf == null) return;

        float[] normal = new float[3];

        for (int v = 0; v < mesh.VerticesCount; v++)
        {
            // Each joint takes 16 floats in matrices, so joint 2 reads floats 32 to 47. Ids whose
            // block runs past the array leave the vertex where it was.
            int j = jointOf[v] * 16;
            if (j + 15 >= matrices.Length) continue;

            float x = mesh.xyz[v * 3], y = mesh.xyz[v * 3 + 1], z = mesh.xyz[v * 3 + 2];

            // Elements 12, 13 and 14 are the translation, added after the 3x3 part, so the layout
            // is column by column.
            mesh.xyz[v * 3] = matrices[j] * x + matrices[j + 4] * y + matrices[j + 8] * z + matrices[j + 12];
            mesh.xyz[v * 3 + 1] = matrices[j + 1] * x + matrices[j + 5] * y + matrices[j + 9] * z + matrices[j + 13];
            mesh.xyz[v * 3 + 2] = matrices[j + 2] * x + matrices[j + 6] * y + matrices[j + 10] * z + matrices[j + 14];

            // The normal is turned by the same joint, so the lighting
            // follows the pose.
            VertexFlags.UnpackNormal(mesh.Flags[v], normal);
            // Only the 3x3 part turns the normal. It is then renormalised, and a result near zero
            // length leaves the old packed normal in place.
            float nx = matrices[j] * normal[0] + matrices[j + 4] * normal[1] + matrices[j + 8] * normal[2];
            float ny = matrices[j + 1] * normal[0] + matrices[j + 5] * normal[1] + matrices[j + 9] * normal[2];
            float nz = matrices[j + 2] * normal[0] + matrices[j + 6] * normal[1] + matrices[j + 10] * normal[2];
            float length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length > 1e-4f)
                mesh.Flags[v] = (mesh.Flags[v] & ~0x1FFE000) | VertexFlags.PackNormal(nx / length, ny / length, nz / length);
        }
    }

    // -- Texture source -------------------------------------------------

    private sealed class MaterialSource : ITexPositionSource
    {
        /// <summary>
        /// Resolves one texture to one atlas position in the constructor. The indexer returns that
        /// same position for every texture code.
        /// </summary>
        private readonly ICoreClientAPI capi;
        private readonly TextureAtlasPosition position;

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public MaterialSource(ICoreClientAPI capi, string texture)
        {
            this.capi = capi;

            AssetLocation location = new(texture);
            // The texture is looked up first as given, then as "textures/<path>.png", before
            // anything is inserted.
            position = capi.BlockTextureAtlas[location]
                       ?? capi.BlockTextureAtlas[location.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")];

            if (position != null) return;

            // Inserting into the atlas has to happen on the main thread;
            // elsewhere the mesh is asked for again later.
            if (Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) throw new NotReadyException();

            capi.BlockTextureAtlas.GetOrInsertTexture(new CompositeTexture(location), out _, out position, 0f);
            // When insertion also fails, the indexer falls back to the atlas's unknown-texture
            // position, so meshing still completes.
            if (position == null) WarnOnce(capi, "texture|" + texture, "Texture {0} could not be put in the block atlas", texture);
        }

        public TextureAtlasPosition this[string textureCode] => position ?? capi.BlockTextureAtlas.UnknownTexturePosition;
    }

    /// <summary>
    /// Puts the given textures in the block atlas ahead of time, so
    /// meshes built off the main thread find them. Calling it again is
    /// harmless.
    /// </summary>
    public static void PrepareTextures(ICoreClientAPI capi, IEnumerable<string> textures)
    {
        // Each MaterialSource built here inserts its texture if it is missing. This must run on
        // the main thread, or a missing texture throws NotReadyException. Textures already in the
        // atlas are only looked up.
        foreach (string texture in textures.Distinct()) _ = new MaterialSource(capi, texture);
    }

}
