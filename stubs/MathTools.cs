// Stand-in for the game's API (Vintagestory.API.MathTools): vectors, block positions and math helpers.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = MathF.PI, PIHALF = MathF.PI / 2, TWOPI = MathF.PI * 2, DEG2RAD = MathF.PI / 180;
        /// <summary>The remainder that is never negative: Mod(-1, 4) is 3.</summary>
        public static float Mod(float k, float n) => (k %= n) < 0 ? k + n : k;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
    }

    public enum EnumAxis { X, Y, Z }

    public class Size2i
    {
        public int Width, Height;
        public Size2i(int width, int height) { Width = width; Height = height; }
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3f ToVec3f() => new((float)X, (float)Y, (float)Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", 0, 0, -1), EAST = new("east", 1, 0, 0), SOUTH = new("south", 0, 0, 1),
            WEST = new("west", -1, 0, 0), UP = new("up", 0, 1, 0), DOWN = new("down", 0, -1, 0);
        public readonly string Code;
        public readonly int NormalX, NormalY, NormalZ;
        BlockFacing(string code, int x, int y, int z) { Code = code; NormalX = x; NormalY = y; NormalZ = z; }
        public BlockFacing Opposite => this == NORTH ? SOUTH : this == SOUTH ? NORTH : this == EAST ? WEST : this == WEST ? EAST : this == UP ? DOWN : UP;
    }

    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos Copy() => new(X, Y, Z);
        public BlockPos AddCopy(BlockFacing facing) => new(X + facing.NormalX, Y + facing.NormalY, Z + facing.NormalZ);
        public Vec3d ToVec3d() => new(X, Y, Z);
        public Vec3f ToVec3f() => new(X, Y, Z);
        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }
}
