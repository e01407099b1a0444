// Stand-in for the script hook's GTA.Math.Vector3: only the members that PedSelector calls.
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public static Vector3 WorldUp => new Vector3(0f, 0f, 1f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            float length = Length();
            if (length > 0f) { X /= length; Y /= length; Z /= length; }
        }

        public float DistanceTo(Vector3 position) => (position - this).Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 v, float scale) => new Vector3(v.X * scale, v.Y * scale, v.Z * scale);

        /// <summary>
        /// Prints three numbers with up to two decimals; the script hook's version labels them X:,
        /// Y: and Z:.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1:0.##} {2:0.##}", X, Y, Z);
    }
}
