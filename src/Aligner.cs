/*
 * Abstract contract for aligners: clear state, align from point sets or from one point pair with a
 * known angle, and swap in a new AlignMode.
 */
using System.Collections.Generic;

using VisionCommon;

namespace VisionAligner
{
    public abstract class Aligner
    {
        public abstract void Clear();
        public abstract AlignResult Align(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY);
        public abstract AlignResult Align(DoublePoint meaPoint, DoublePoint refPoint, Angle theta, int flipY);
        public abstract void UpdateRecipe(AlignMode alignMode);

        /// <summary>
        /// Only LimitNg, RetryNg, TgtMatchFail and EdgeNotFound count as NG; OK and every other
        /// status, including ThetaUndetermined, do not.
        /// </summary>
        public bool IsAlignStatusNG(AlignStatus status)
        {
            switch(status)
            {
                case AlignStatus.LimitNg:
                case AlignStatus.RetryNg:
                case AlignStatus.TgtMatchFail:
                case AlignStatus.EdgeNotFound:
                    return true;

                default:
                    return false;
            }
        }
	}
}
