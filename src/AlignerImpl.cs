/*
 * Static helpers that call NativeAligner and convert angles between the caller's direction and the
 * native one using flipY. Rotation results are denormalized after the native call. Single-point
 * alignment normalizes theta, rotates the source point about the theta origin, then fits a
 * translation to the target.
 */
using System.Collections.Generic;

using VisionCommon;

using Aurora.Api;

namespace VisionAligner
{
    public class AlignerImpl
    {
        private static Logger _Logger = new Logger(nameof(AlignerImpl));

        public static AlignDelta CalculateT(
            List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints, int flipY)
        {
            AlignDelta alignDelta = NativeAligner.AlignT(srcPoints, tgtPoints);
            // Converts the native angle back into the caller's direction convention for the given
            // flipY.
            alignDelta.T = CoordSystem.DenormalizeAngleDirection(alignDelta.T, flipY);

            return alignDelta;
        }

        public static AlignDelta CalculateT_ICP(
            List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints, int flipY)
        {
            AlignDelta alignDelta = NativeAligner.AlignT_ICP(srcPoints, tgtPoints);
            alignDelta.T = CoordSystem.DenormalizeAngleDirection(alignDelta.T, flipY);

            return alignDelta;
        }

        public static AlignDelta CalculateXY(List<DoublePoint> srcPoints, List<DoublePoint> tgtPoints)
        {
            AlignDelta alignXYDelta = NativeAligner.AlignXY(srcPoints, tgtPoints);
            // Any rotation from the native fit is dropped; only the translation is kept.
            return new AlignDelta(alignXYDelta.Translation, Angle.CreateWithDegree(0.0));
        }

        public static AlignDelta CalculateXYT(DoublePoint srcPoint, DoublePoint tgtPoint, Angle theta, DoublePoint thetaOrigin, int flipY)
        {
            DoublePoint rotatedSrcPoint =
                MathUtil.Rotate(srcPoint, CoordSystem.NormalizeAngleDirection(theta, flipY), thetaOrigin);
            AlignDelta alignXYDelta = CalculateXY(rotatedSrcPoint, tgtPoint);

            // The result carries the caller's theta, not the normalized angle used for the
            // rotation.
            return new AlignDelta(alignXYDelta.Translation, theta);
        }

        public static AlignDelta CalculateXY(DoublePoint srcPoint, DoublePoint tgtPoint)
        {
            AlignDelta alignXYDelta = NativeAligner.AlignXY(srcPoint, tgtPoint);
            return new AlignDelta(alignXYDelta.Translation, Angle.CreateWithDegree(0.0));
        }
	}
}
