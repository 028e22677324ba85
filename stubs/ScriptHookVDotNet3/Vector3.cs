// Stand-in for ScriptHookVDotNet v3's GTA.Math.Vector3 (ScriptHookVDotNet cannot run here).
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3 Normalized
        {
            get
            {
                float length = Length();
                return length == 0f ? this : this * (1f / length);
            }
        }

        public float Length()
        {
            return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public float DistanceTo(Vector3 position)
        {
            return (position - this).Length();
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static Vector3 operator *(Vector3 vector, float scale)
        {
            return new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "X:{0:F2} Y:{1:F2} Z:{2:F2}", X, Y, Z);
        }
    }
}
