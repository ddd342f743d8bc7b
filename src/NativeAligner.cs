/*
 * Wraps the native alignment functions in VisionCore.dll, turning managed points into unmanaged
 * structures, calling the native routine and converting its X, Y and T result into an AlignDelta.
 * Angles come back in radians, and only the requested part is kept: the T methods return a zero
 * offset with the computed angle, and the XY methods return the computed offset with a zero angle.
 * Multi-point calls allocate unmanaged memory through ConvertPointsData and release it through
 * FreePointsData right after the native call. Single-point calls pass PointData by reference and
 * allocate nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Aurora.Api;
using VisionCommon;

namespace VisionAligner
{
    internal static class NativeAligner
    {
        private const string FILE_NAME_VISION_DLL = @"VisionCore.dll";

        [DllImport(FILE_NAME_VISION_DLL)]
        private static extern AlignData AlignT(ref PointsData sourcePoints, ref PointsData targetPoints);
        [DllImport(FILE_NAME_VISION_DLL)]
        private static extern AlignData AlignT_ICP(ref PointsData sourcePoints, ref PointsData targetPoints);

        [DllImport(FILE_NAME_VISION_DLL)]
        private static extern AlignData AlignXY_MultiPoints(ref PointsData sourcePoints, ref PointsData targetPoints);
        [DllImport(FILE_NAME_VISION_DLL)]
        private static extern AlignData AlignXY_SinglePoint(ref PointData sourcePoint, ref PointData targetPoint);

        [DllImport(FILE_NAME_VISION_DLL)]
        private static extern AlignData HeadAlignXY(double angleRadian, ref PointData sourcePoint, ref PointData targetPoint);

        public static AlignDelta AlignT(List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints)
        {
            PointsData srcPointData = ConvertPointsData(srcPoints);
            PointsData tgtPointData = ConvertPointsData(tgtPoints);

            // Both structures are freed right after the call returns, so the native function must
            // not keep the pointers it receives.
            AlignData alignData = AlignT(ref srcPointData, ref tgtPointData);
            FreePointsData(srcPointData);
            FreePointsData(tgtPointData);

            return new AlignDelta(new StaticPoint(0, 0), Angle.CreateWithRadian(alignData.T));
        }

        /// <summary>
        /// Makes no native call; the given angle is simply wrapped as a delta with zero offset.
        /// </summary>
        public static AlignDelta AlignT(Angle theta)
        {
            return new AlignDelta(new StaticPoint(0, 0), theta);
        }

        public static AlignDelta AlignT_ICP(List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints)
        {
            PointsData srcPointData = ConvertPointsData(srcPoints);
            PointsData tgtPointData = ConvertPointsData(tgtPoints);

            AlignData alignData = AlignT_ICP(ref srcPointData, ref tgtPointData);
            FreePointsData(srcPointData);
            FreePointsData(tgtPointData);

            return new AlignDelta(new StaticPoint(0, 0), Angle.CreateWithRadian(alignData.T));
        }

        public static AlignDelta AlignXY(List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints)
        {
            PointsData srcPointData = ConvertPointsData(srcPoints);
            PointsData tgtPointData = ConvertPointsData(tgtPoints);

            AlignData alignData = AlignXY_MultiPoints(ref srcPointData, ref tgtPointData);
            FreePointsData(srcPointData);
            FreePointsData(tgtPointData);

            return new AlignDelta(new StaticPoint(alignData.X, alignData.Y), Angle.CreateWithRadian(0));
        }

        public static AlignDelta AlignXY(DoublePoint srcPoint, DoublePoint tgtPoint)
        {
            PointData srcPointData = ConvertPointData(srcPoint);
            PointData tgtPointData = ConvertPointData(tgtPoint);

            // PointData is a plain struct held in locals, so nothing here needs freeing.
            AlignData alignData = AlignXY_SinglePoint(ref srcPointData, ref tgtPointData);

            return new AlignDelta(new StaticPoint(alignData.X, alignData.Y), Angle.CreateWithRadian(0));
        }

        public static AlignDelta HeadAlignXY(Angle angle, DoublePoint glassMarkPosition, DoublePoint glassMarkOffset)
        {
            PointData glassMarkPositionData = ConvertPointData(glassMarkPosition);
            PointData glassMarkOffsetData = ConvertPointData(glassMarkOffset);

            // The angle goes to native code in radians together with the mark position and offset,
            // and only X and Y of the result are used.
            AlignData alignData = HeadAlignXY(angle.Radian, ref glassMarkPositionData, ref glassMarkOffsetData);

            return new AlignDelta(new StaticPoint(alignData.X, alignData.Y), Angle.CreateWithRadian(0));
        }

        private static PointsData ConvertPointsData(List<DoublePoint> points)
        {
            PointsData pointsData = new PointsData();
            pointsData.Count = points.Count;
            // Builds an array of pointers, not of points. For 3 points in a 64-bit process this
            // block is 3 × 8 = 24 bytes, and each slot then points to its own 16-byte PointData
            // block holding two doubles.
            pointsData.Points = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * pointsData.Count);

            try
            {
                for (int pointIndex = 0; pointIndex < pointsData.Count; ++pointIndex)
                {
                    PointData pointData = new PointData() { X = points[pointIndex].X, Y = points[pointIndex].Y };
                    IntPtr structurePointer = Marshal.AllocHGlobal(Marshal.SizeOf(pointData));
                    Marshal.StructureToPtr(pointData, structurePointer, false);

                    // Writes the address of the point block into slot pointIndex, at the same
                    // pointer-size offset that FreePointsData later reads back.
                    Marshal.StructureToPtr(
                        structurePointer,
                        pointsData.Points + (Marshal.SizeOf(typeof(IntPtr)) * pointIndex),
                        false);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, and the structure is returned as it
                // stands.
                _Logger.FuncE(e.Message, nameof(ConvertPointsData));
            }

            return pointsData;
        }

        /// <summary>
        /// Frees what ConvertPointsData allocated: each point's block, then the pointer array.
        /// </summary>
        private static void FreePointsData(PointsData pointsData)
        {
            for (int pointIndex = 0; pointIndex < pointsData.Count; ++pointIndex)
            {
                // Uses the same pointer-size stride as ConvertPointsData and frees the pointer
                // array only after the loop, because the slots must stay readable while the loop
                // runs.
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(pointsData.Points, Marshal.SizeOf(typeof(IntPtr)) * pointIndex));
            }
            Marshal.FreeHGlobal(pointsData.Points);
        }

        private static PointData ConvertPointData(DoublePoint point)
        {
            PointData pointData = new PointData() { X = point.X, Y = point.Y };

            return pointData;
        }

        /// <summary>
        /// Static field initializers run before the class is first used, so this logger is ready
        /// for ConvertPointsData even though it is declared last.
        /// </summary>
        private static Logger _Logger = new Logger(nameof(NativeAligner));
    }

    /// <summary>
    /// Sequential layout keeps X, Y and T in declaration order as three consecutive doubles, so
    /// reordering the fields changes which value each one receives from native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AlignData
    {
        public double X;
        public double Y;
        public double T;
    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    internal struct PointsData
    {
        /// <summary>
        /// Gives the number of slots in the Points pointer array, not a byte size.
        /// </summary>
        public Int32 Count;
        public IntPtr Points;
    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    internal struct PointData
    {
        public Double X;
        public Double Y;
    };
}
