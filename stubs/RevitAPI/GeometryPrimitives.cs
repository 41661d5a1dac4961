// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Points, vectors, transforms and boxes (lengths in feet, angles in radians).
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new(0, 0, 0);
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisY { get; } = new(0, 1, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => (this - source).GetLength();
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? this : this / l; }
        public XYZ Negate() => -this;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        private Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new();
        public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;
        public Transform Multiply(Transform right) => new()
        { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = new(0, 0);
        public UV Max { get; set; } = new(0, 0);
    }
}
