// Stands in for geometry3Sharp's Vector3d and Index3i (g3): only what the callers and this stand-in use.
namespace g3;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(double s, Vector3d a) => new(s * a.x, s * a.y, s * a.z);
    public double Dot(Vector3d b) => x * b.x + y * b.y + z * b.z;
    public Vector3d Cross(Vector3d b) => new(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
    public double Length => Math.Sqrt(Dot(this));
}

public struct Index3i
{
    public int a, b, c;

    public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }
}
