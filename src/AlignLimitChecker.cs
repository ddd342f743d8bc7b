/*
 * Grades an align delta against the recipe's X, Y and T limits. The result is LimitNg if any axis
 * exceeds its limit and OK otherwise, and each axis test that trips logs the value and the limit.
 */
using System;
using Aurora.Api;
using VisionCommon;

namespace VisionAligner
{
    public class AlignLimitChecker
    {
        AlignRecipe _AlignRecipe;
        private Logger _Logger;

        public AlignLimitChecker(AlignRecipe alignRecipe)
        {
            _Logger = new Logger("AlignLimitChecker");
            _AlignRecipe = alignRecipe;
        }

        public bool IsEnabled()
        {
            // Read from the recipe on every call, so a change made to the same recipe object takes
            // effect without rebuilding the checker.
            return _AlignRecipe.AlignLimit.Enabled;
        }

		public AlignStatus GetAlignLimitStatus(AlignDelta alignDelta)
        {
            bool overAlignLimit = IsOverAlignLimitX(alignDelta);
            // The method call sits on the right of a non-short-circuit |=, so every axis test runs
            // and each exceeded axis writes its own log line.
            overAlignLimit |= IsOverAlignLimitY(alignDelta);
            overAlignLimit |= IsOverAlignLimitT(alignDelta.T);

            if (overAlignLimit)
            {
                return AlignStatus.LimitNg;
            }
            else
            {
                return AlignStatus.OK;
            }
        }

        protected bool IsOverAlignLimitX(AlignDelta alignDelta)
        {
            // Magnitudes are compared with a strict >, so a delta equal to the limit passes; e.g.
            // with LimitX 0.05, an X of -0.06 trips and 0.05 does not.
            if (Math.Abs(alignDelta.X) > _AlignRecipe.AlignLimit.LimitX)
            {
                _Logger.I(String.Format("Over Align-LimitX! [deltaX : {0}, limitX : {1} mm]",
                    alignDelta.ToStringX(),
                    _AlignRecipe.AlignLimit.LimitX));
                return true;
            }
            return false;
        }

        protected bool IsOverAlignLimitY(AlignDelta alignDelta)
        {
            if (Math.Abs(alignDelta.Y) > _AlignRecipe.AlignLimit.LimitY)
            {
                _Logger.I(String.Format("Over Align-LimitY! [deltaY : {0}, limitY : {1} mm)]",
                    alignDelta.ToStringY(),
                    _AlignRecipe.AlignLimit.LimitY));
                return true;
            }
            return false;
        }

        protected bool IsOverAlignLimitT(Angle deltaT)
        {
            // T is compared in degrees, so LimitT is read as a degree value.
            if (Math.Abs(deltaT.Degree) > _AlignRecipe.AlignLimit.LimitT)
            {
                _Logger.I(String.Format("Over Align-LimitT! [deltaT : {0}, limitT : {1}]",
                    deltaT,
                    _AlignRecipe.AlignLimit.LimitT));
                return true;
            }
            return false;
        }
    }
}
