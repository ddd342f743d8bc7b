// Stand-in for the geometry types of the maker's VisionCommon assembly, which can't be had here:
// points, angles, align deltas and results, rotation and the flipY angle direction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisionCommon
{
    public class DoublePoint
    {
        public double X { get; }
        public double Y { get; }

        public DoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static DoublePoint operator +(DoublePoint a, DoublePoint b) => new DoublePoint(a.X + b.X, a.Y + b.Y);
        public static DoublePoint operator -(DoublePoint a, DoublePoint b) => new DoublePoint(a.X - b.X, a.Y - b.Y);

        public static DoublePoint GetCentroid(List<DoublePoint> points)
        {
            return new DoublePoint(points.Average(p => p.X), points.Average(p => p.Y));
        }

        public override string ToString() => $"({X:F4}, {Y:F4})";
    }

    /// <summary>
    /// A fixed position such as a theta origin; an offset added to it keeps it a StaticPoint.
    /// </summary>
    public class StaticPoint : DoublePoint
    {
        public StaticPoint(double x, double y) : base(x, y)
        {
        }

        public static StaticPoint operator +(StaticPoint a, DoublePoint b) => new StaticPoint(a.X + b.X, a.Y + b.Y);
    }

    public struct Angle
    {
        public double Radian { get; }
        public double Degree => Radian * 180.0 / Math.PI;

        private Angle(double radian)
        {
            Radian = radian;
        }

        public static Angle CreateWithRadian(double radian) => new Angle(radian);
        public static Angle CreateWithDegree(double degree) => new Angle(degree * Math.PI / 180.0);
        public static Angle operator -(Angle angle) => new Angle(-angle.Radian);

        public override string ToString() => $"{Degree:F4} deg";
    }

    public class AlignDelta
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Angle T { get; set; }

        public AlignDelta()
        {
        }

        public AlignDelta(DoublePoint translation, Angle t)
        {
            Translation = translation;
            T = t;
        }

        public DoublePoint Translation
        {
            get => new DoublePoint(X, Y);
            set { X = value.X; Y = value.Y; }
        }

        public static AlignDelta operator +(AlignDelta a, AlignDelta b)
        {
            return new AlignDelta(a.Translation + b.Translation, Angle.CreateWithRadian(a.T.Radian + b.T.Radian));
        }

        public string ToStringX() => $"{X:F4}";
        public string ToStringY() => $"{Y:F4}";
        public override string ToString() => $"X {ToStringX()}, Y {ToStringY()}, T {T}";
    }

    public class AlignResult
    {
        public string AlignName { get; set; }
        public int AlignCnt { get; }
        public AlignStatus Status { get; }
        public AlignDelta Delta { get; }
        public eAlignAlgorithm AlignAlgorithm { get; }

        public AlignResult(int count, AlignStatus status, AlignDelta delta, eAlignAlgorithm algorithm)
        {
            AlignCnt = count;
            Status = status;
            Delta = delta;
            AlignAlgorithm = algorithm;
        }
    }

    public enum AlignStatus { OK, LimitNg, RetryNg, RetryOk, Retry, RetryError, Skip, TgtMatchFail, EdgeNotFound, ThetaUndetermined }

    [Flags]
    public enum eAlignAxis { X = 1, Y = 2, T = 4, XY = X | Y }

    public enum eAlignAlgorithm { eICP, eICP_2 }

    public enum eAlignMode { eStage, eHead, eMIGCM, eAutoBot }

    public static class CoordSystem
    {
        /// <summary>
        /// flipY is 1 or -1: a flipped Y axis turns the angle's direction, so each call undoes the other.
        /// </summary>
        public static Angle NormalizeAngleDirection(Angle angle, int flipY) => Angle.CreateWithRadian(angle.Radian * flipY);
        public static Angle DenormalizeAngleDirection(Angle angle, int flipY) => Angle.CreateWithRadian(angle.Radian * flipY);
    }

    public static class MathUtil
    {
        /// <summary>
        /// Counter-clockwise rotation of the point about the origin.
        /// </summary>
        public static DoublePoint Rotate(DoublePoint point, Angle angle, DoublePoint origin)
        {
            double cos = Math.Cos(angle.Radian), sin = Math.Sin(angle.Radian);
            double x = point.X - origin.X, y = point.Y - origin.Y;
            return new DoublePoint(origin.X + cos * x - sin * y, origin.Y + sin * x + cos * y);
        }

        public static List<DoublePoint> RotatePoints(List<DoublePoint> points, Angle angle, DoublePoint origin)
        {
            return points.Select(p => Rotate(p, angle, origin)).ToList();
        }
    }

    public abstract class ItemManagerBase
    {
        public static string GetTimeStamp(SubSysInfo subSysInfo, AlignResult alignResult)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }

    public static class CoordUnitValueConverter
    {
        /// <summary>
        /// The stand-in shows millimetres, the unit the deltas are in.
        /// </summary>
        public static double GetCoordUnitValue(double value) => value;
    }
}
