/*
 * Head-style geometry for AlignMode. Rotation is solved with the reference points as source and
 * the measured points as target, the reverse of the stage variant. Translation comes from the
 * centroid of the reference points and the centroid of the per-pair offsets.
 */
using System.Collections.Generic;

using VisionCommon;

namespace VisionAligner
{
    public class AlignModeHead : AlignMode
    {
        private AlignModeHead() : base()
        {

        }

        public AlignModeHead(AlignInfo alignInfo) : base(alignInfo)
        {

        }

        protected override AlignDelta CalculateT(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            return (AlignerImpl.CalculateT(refPoints, meaPoints, flipY));
        }

        protected override AlignDelta CalculateT_ICP(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            return (AlignerImpl.CalculateT_ICP(refPoints, meaPoints, flipY));
        }

        /// <summary>
        /// Points are paired by index up to refPoints.Count, so meaPoints needs at least that many
        /// entries in the same order.
        /// </summary>
        protected override AlignDelta CalculateXY(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, Angle alignT)
        {
            Angle alignTForCb = CoordSystem.NormalizeAngleDirection(alignT, flipY);
            DoublePoint refCentroid = DoublePoint.GetCentroid(refPoints);

            List<DoublePoint> diffPoints = new List<DoublePoint>();
            for (int i = 0; i < refPoints.Count; i++)
				diffPoints.Add(meaPoints[i] - refPoints[i]);
			DoublePoint diffCentroid = DoublePoint.GetCentroid(diffPoints);

			// Both centroids are shifted into a frame centred on the theta origin for the native
			// call, and the returned translation is shifted back.
			AlignDelta alignSub = NativeAligner.HeadAlignXY(alignTForCb, refCentroid - thetaOrigin, diffCentroid - thetaOrigin);
            alignSub.Translation = alignSub.Translation + thetaOrigin;

            return (new AlignDelta(alignSub.Translation, Angle.CreateWithDegree(0.0)));
		}

        /// <summary>
        /// Here the reference point is the one rotated, and theta is passed on unchanged.
        /// </summary>
        protected override AlignDelta CalculateXYT(DoublePoint meaPoint, DoublePoint refPoint, int flipY, DoublePoint thetaOrigin, Angle theta)
        {
            return (AlignerImpl.CalculateXYT(refPoint, meaPoint, theta, thetaOrigin, flipY));
        }
    }
}
