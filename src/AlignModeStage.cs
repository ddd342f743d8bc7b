/*
 * Stage-style geometry for AlignMode: the measured points are the source and the reference points
 * the target, so alignment moves measured marks onto reference marks.
 */
using System.Collections.Generic;
using System.Linq;
using VisionCommon;

namespace VisionAligner
{
    public class AlignModeStage : AlignMode
    {
        private AlignModeStage() : base()
        {

        }

        public AlignModeStage(AlignInfo alignInfo) : base(alignInfo)
        {

        }

        protected override AlignDelta CalculateT(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            return (AlignerImpl.CalculateT(meaPoints, refPoints, flipY));
        }

        protected override AlignDelta CalculateT_ICP(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            return (AlignerImpl.CalculateT_ICP(meaPoints, refPoints, flipY));
        }

        protected override AlignDelta CalculateXY(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, Angle alignT)
        {
            Angle alignTForCb = CoordSystem.NormalizeAngleDirection(alignT, flipY);
            // Measured points are rotated by the solved angle about the theta origin before
            // translation is fitted, so X/Y already accounts for the rotation.
            var rotatedPoints = MathUtil.RotatePoints(meaPoints, alignTForCb, thetaOrigin);

            // Align from meaPoints to refPoint.
            AlignDelta alignXY = NativeAligner.AlignXY(rotatedPoints, refPoints);

            return (new AlignDelta(alignXY.Translation, Angle.CreateWithDegree(0.0)));
        }

        protected override AlignDelta CalculateXYT(DoublePoint meaPoint,DoublePoint refPoint,int flipY,DoublePoint thetaOrigin,Angle theta)
        {
            // theta is negated again here. Since AlignAgent negates it once, a 1.0° input reaches
            // AlignerImpl as 1.0° when the T bit is on and target distance is off.
            return (AlignerImpl.CalculateXYT(meaPoint, refPoint, -theta, thetaOrigin, flipY));
        }
    }
}
