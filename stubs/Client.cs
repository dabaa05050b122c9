// Stand-in for the game's API (Vintagestory.API.Client): the client side's API, meshes, the
// tesselator and texture atlas, sounds and the GUI composer. Drawing and sound only record what was
// asked, so a run can read it.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumItemRenderTarget { Gui, HandTp, HandTpOff, Ground }
    public enum EnumDialogArea { None, CenterMiddle, LeftTop, RightTop }
    public enum ElementSizing { Fixed, FitToChildren, Percentual }
    public enum EnumTextOrientation { Left, Right, Center, Justify }
    public enum EnumFloat { None, Left, Right, Inline }
    public enum EnumButtonStyle { None, Normal, Small }

    public delegate bool ActionConsumable();

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        IClientEventAPI Event { get; }
        ITesselatorAPI Tesselator { get; }
        IRenderAPI Render { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        IClientNetworkAPI Network { get; }
        IGuiAPI Gui { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
        void ShowChatMessage(string message);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientEventAPI
    {
        event Action LeaveWorld;
        event Action LevelFinalize;
        /// <summary>Runs the action on the main thread at the next turn of the game loop.</summary>
        void EnqueueMainThreadTask(Action action, string code);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface IClientNetworkAPI
    {
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
    }

    public interface IRenderAPI
    {
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        /// <summary>The dialogs open now.</summary>
        List<GuiDialog> OpenedGuis { get; }
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public float Range = 32, Volume = 1, Pitch = 1;
        public bool ShouldLoop, DisposeOnFinish = true;
    }

    public interface ILoadedSound : IDisposable
    {
        SoundParams Params { get; }
        bool IsPlaying { get; }
        void Start();
        void Stop();
    }

    // -- Meshes ----------------------------------------------------------

    public class CustomMeshDataPartInt
    {
        public int[] Values;
        public int Count;
    }

    /// <summary>Vertices (xyz), texture coordinates, per-vertex flags with the packed normal, and triangle indices.</summary>
    public class MeshData
    {
        public float[] xyz = Array.Empty<float>();
        public float[] Uv = Array.Empty<float>();
        public int[] Flags = Array.Empty<int>();
        public int[] Indices = Array.Empty<int>();
        public short[] RenderPassesAndExtraBits = Array.Empty<short>();
        public CustomMeshDataPartInt CustomInts;
        public int VerticesCount;
        /// <summary>
        /// IndicesCount is read from the length of Indices in this stub. The game's MeshData keeps
        /// IndicesCount as a field of its own, so its arrays can be longer than the part in use.
        /// </summary>
        public int IndicesCount => Indices.Length;

        public MeshData Clone() => new()
        {
            xyz = (float[])xyz.Clone(), Uv = (float[])Uv.Clone(), Flags = (int[])Flags.Clone(), Indices = (int[])Indices.Clone(),
            RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits.Clone(), VerticesCount = VerticesCount,
            CustomInts = CustomInts == null ? null : new CustomMeshDataPartInt { Values = (int[])CustomInts.Values.Clone(), Count = CustomInts.Count },
        };

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
        }

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] = origin.X + (xyz[i * 3] - origin.X) * scaleX;
                xyz[i * 3 + 1] = origin.Y + (xyz[i * 3 + 1] - origin.Y) * scaleY;
                xyz[i * 3 + 2] = origin.Z + (xyz[i * 3 + 2] - origin.Z) * scaleZ;
            }
            return this;
        }

        /// <summary>Turns the vertices about the origin: about X, then Y, then Z, by radians.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            float cx = MathF.Cos(radX), sx = MathF.Sin(radX), cy = MathF.Cos(radY), sy = MathF.Sin(radY), cz = MathF.Cos(radZ), sz = MathF.Sin(radZ);
            for (int i = 0; i < VerticesCount; i++)
            {
                float x = xyz[i * 3] - origin.X, y = xyz[i * 3 + 1] - origin.Y, z = xyz[i * 3 + 2] - origin.Z;
                (y, z) = (y * cx - z * sx, y * sx + z * cx);
                (x, z) = (x * cy + z * sy, -x * sy + z * cy);
                (x, y) = (x * cz - y * sz, x * sz + y * cz);
                xyz[i * 3] = x + origin.X; xyz[i * 3 + 1] = y + origin.Y; xyz[i * 3 + 2] = z + origin.Z;
            }
            return this;
        }
    }

    /// <summary>A normal packed into a vertex's flags: 4 bits an axis, at bits 13 to 24.</summary>
    public static class VertexFlags
    {
        public static int PackNormal(float x, float y, float z)
            => ((int)MathF.Round(x * 7) & 0xF) << 13 | ((int)MathF.Round(y * 7) & 0xF) << 17 | ((int)MathF.Round(z * 7) & 0xF) << 21;

        public static void UnpackNormal(int flags, float[] intoFloats)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                int bits = flags >> (13 + axis * 4) & 0xF;
                intoFloats[axis] = (bits > 7 ? bits - 16 : bits) / 7f;
            }
        }
    }

    /// <summary>A mesh uploaded to the graphics card: here, a record of it.</summary>
    public class MultiTextureMeshRef : IDisposable
    {
        public MultiTextureMeshRef(MeshData mesh) { Mesh = mesh; }
        public MeshData Mesh { get; }
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public interface ITexPositionSource
    {
        Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        bool GetOrInsertTexture(CompositeTexture texture, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0.005f);
    }

    public class TesselationMetaData
    {
        public string TypeForLogging;
        public ITexPositionSource TexSource;
        public bool WithJointIds;
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource);
    }

    // -- GUI ---------------------------------------------------------------

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPadding;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing { get; set; }

        public static ElementBounds Fill => new() { BothSizing = ElementSizing.Percentual };
        public static ElementBounds Fixed(double x, double y, double width, double height) => new() { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public ElementBounds WithFixedPadding(double padding) { fixedPadding = padding; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new() { BothSizing = ElementSizing.FitToChildren };
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double[] ActiveButtonTextColor = { 0.8, 0.7, 0.5, 1 };
    }

    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        public double FontSize;
        public EnumTextOrientation Orientation;

        public static CairoFont WhiteSmallText() => new() { FontSize = 14 };
        public static CairoFont WhiteSmallishText() => new() { FontSize = 16 };
        public CairoFont WithColor(double[] color) { Color = color; return this; }
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }
    }

    public class GuiTab
    {
        public string Name;
        public int DataInt;
        public bool Active;
    }

    public abstract class RichTextComponentBase { }

    /// <summary>An item stack shown in rich text; clicking it calls back with the stack.</summary>
    public class ItemstackTextComponent : RichTextComponentBase
    {
        readonly Action<ItemStack> onStackClicked;

        /// <summary>
        /// The API, right-side padding and float type are ignored in this stub, which draws
        /// nothing. The game's component renders the stack and lays it out with them.
        /// </summary>
        public ItemstackTextComponent(ICoreClientAPI capi, ItemStack itemstack, double size, double rightSidePadding = 0, EnumFloat floatType = EnumFloat.Inline, Action<ItemStack> onStackClicked = null)
        {
            Itemstack = itemstack;
            Size = size;
            this.onStackClicked = onStackClicked;
        }

        public ItemStack Itemstack { get; }
        public double Size { get; }
        public void Click() => onStackClicked?.Invoke(Itemstack);
    }

    public abstract class GuiElement
    {
        public ElementBounds Bounds;
        public string Key;
    }

    public class GuiElementStaticText : GuiElement { public string Text; public CairoFont Font; }
    public class GuiElementInset : GuiElement { public int Depth; public float Brightness; }
    public class GuiElementRichtext : GuiElement { public RichTextComponentBase[] Components; }
    public class GuiElementDialogTitleBar : GuiElement { public string Text; public Action OnClose; }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public ActionConsumable OnClick;
        public bool Click() => OnClick();
    }

    public class GuiElementTextInput : GuiElement
    {
        public string Text = "", Placeholder;
        public Action<string> OnTextChanged;
        public void SetPlaceHolderText(string text) => Placeholder = text;
        /// <summary>Sets the text and raises the change callback, as typing does.</summary>
        public void SetValue(string text) { Text = text ?? ""; OnTextChanged?.Invoke(Text); }
    }

    public class GuiElementHorizontalTabs : GuiElement
    {
        public GuiTab[] Tabs;
        public Action<int> OnTabClicked;
        public int ActiveIndex;
        /// <summary>Makes that tab active, calling back with its DataInt unless told not to.</summary>
        public void SetValue(int selectedIndex, bool callhandler = true)
        {
            ActiveIndex = selectedIndex;
            for (int i = 0; i < Tabs.Length; i++) Tabs[i].Active = i == selectedIndex;
            if (callhandler) OnTabClicked?.Invoke(Tabs[selectedIndex].DataInt);
        }
    }

    /// <summary>A dialog's elements, kept in the order they were added.</summary>
    public class GuiComposer
    {
        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }

        public string DialogName { get; }
        public ElementBounds Bounds { get; }
        public List<GuiElement> Elements { get; } = new();
        public bool Composed { get; private set; }

        public GuiComposer Add(GuiElement element, string key = null)
        {
            element.Key = key;
            Elements.Add(element);
            return this;
        }

        public GuiElement this[string key] => Elements.LastOrDefault(e => e.Key == key);
        /// <summary>
        /// Bounds are ignored and nothing nests in this stub. In the game, elements added between
        /// BeginChildElements and EndChildElements are placed inside the given bounds.
        /// </summary>
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        /// <summary>
        /// Only sets Composed in this stub. The game's Compose lays out and draws every element
        /// and, when asked, focuses the first.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
    }

    /// <summary>
    /// Each helper only records an element with its bounds, callback and key. Fonts, button styles,
    /// the title-bar flag, stroke width and alpha are dropped, whereas the game's helpers build
    /// elements that are drawn with them.
    /// </summary>
    public static class GuiComposerHelpers
    {
        /// <summary>
        /// The background is recorded as an inset with no key. The game adds a dialog background
        /// element here.
        /// </summary>
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => composer.Add(new GuiElementInset { Bounds = bounds });

        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
            => composer.Add(new GuiElementDialogTitleBar { Text = text, OnClose = onClose, Bounds = bounds }, key);

        public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.Add(new GuiElementTextInput { Bounds = bounds, OnTextChanged = onTextChanged }, key);

        public static GuiComposer AddHorizontalTabs(this GuiComposer composer, GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
            => composer.Add(new GuiElementHorizontalTabs { Tabs = tabs, Bounds = bounds, OnTabClicked = onTabClicked }, key);

        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementStaticText { Text = text, Font = font, Bounds = bounds }, key);

        public static GuiComposer AddInset(this GuiComposer composer, ElementBounds bounds, int depth = 4, float brightness = 0.85f)
            => composer.Add(new GuiElementInset { Bounds = bounds, Depth = depth, Brightness = brightness });

        public static GuiComposer AddRichtext(this GuiComposer composer, RichTextComponentBase[] components, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementRichtext { Components = components, Bounds = bounds }, key);

        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.Add(new GuiElementTextButton { Text = text, OnClick = onClick, Bounds = bounds }, key);

        public static GuiElementTextInput GetTextInput(this GuiComposer composer, string key) => composer[key] as GuiElementTextInput;
        public static GuiElementHorizontalTabs GetHorizontalTabs(this GuiComposer composer, string key) => composer[key] as GuiElementHorizontalTabs;
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        bool opened;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer { get; set; }
        public abstract string ToggleKeyCombinationCode { get; }

        public virtual bool TryOpen()
        {
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            return true;
        }

        public virtual bool TryClose()
        {
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            return true;
        }

        public virtual bool IsOpened() => opened;
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }
        public string DialogTitle { get; }
    }
}
