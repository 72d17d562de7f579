/*
 * Immutable 2D point value with distance and transform helpers. Each transform returns a new point
 * and leaves the receiver unchanged, so calls can be chained.
 */
namespace DwgViewer.Engine.Models;

public readonly record struct CadPoint2D(double X, double Y)
{
    public double DistanceTo(CadPoint2D other)
    {
        double dx = X - other.X;
        double dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public double DistanceSquaredTo(CadPoint2D other)
    {
        double dx = X - other.X;
        double dy = Y - other.Y;
        return dx * dx + dy * dy;
    }

    public CadPoint2D Offset(double dx, double dy)
    {
        return new CadPoint2D(X + dx, Y + dy);
    }

    public CadPoint2D RotateAround(CadPoint2D pivot, double angleRad)
    {
        double cos = Math.Cos(angleRad);
        double sin = Math.Sin(angleRad);

        double dx = X - pivot.X;
        double dy = Y - pivot.Y;

        // Rotation matrix applied to the offset from the pivot. Positive angles turn
        // counter-clockwise when Y points up.
        double nx = pivot.X + dx * cos - dy * sin;
        double ny = pivot.Y + dx * sin + dy * cos;

        return new CadPoint2D(nx, ny);
    }

    public CadPoint2D ScaleAround(CadPoint2D pivot, double scale)
    {
        double nx = pivot.X + (X - pivot.X) * scale;
        double ny = pivot.Y + (Y - pivot.Y) * scale;

        return new CadPoint2D(nx, ny);
    }

    public CadPoint2D MirrorAcross(CadPoint2D lineA, CadPoint2D lineB)
    {
        double dx = lineB.X - lineA.X;
        double dy = lineB.Y - lineA.Y;
        double lenSq = dx * dx + dy * dy;

        // Two nearly coincident points give a line with no direction, so the point is returned
        // unmirrored.
        if (lenSq < 1e-12)
            return this;

        // t is the projection parameter along lineA to lineB. For example, (1,1) mirrored across
        // (0,0)-(2,0) gives t = 0.5, foot (1,0) and result (1,-1).
        double t = ((X - lineA.X) * dx + (Y - lineA.Y) * dy) / lenSq;

        double projX = lineA.X + t * dx;
        double projY = lineA.Y + t * dy;

        double nx = 2.0 * projX - X;
        double ny = 2.0 * projY - Y;

        return new CadPoint2D(nx, ny);
    }

    public override string ToString()
    {
        return $"{X:0.00}, {Y:0.00}";
    }
}
