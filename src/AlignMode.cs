/*
 * Turns measured and reference mark positions into an align delta, then grades it and counts
 * attempts. Align builds the theta origin from the calibration and align recipes. It computes T
 * and then X/Y, or X/Y from a given T, and masks or shifts each axis by the recipe's axis mask and
 * target distance. It passes the delta through the limit and retry checkers, and the status then
 * drives the count checker; all three go into the AlignResult. Subclasses supply the actual
 * point-set rotation, translation and single-point geometry.
 */
using System.Collections.Generic;
using VisionCommon;

using Aurora.Api;

namespace VisionAligner
{
    /// <summary>
    /// Holds the recipe and three stateful checkers for one align, so consecutive attempts must go
    /// through the same instance for counts and retry state to carry over.
    /// </summary>
    public abstract class AlignMode
    {
        protected Logger _Logger;
        protected AlignLimitChecker _AlignLimitChecker;
        protected AlignRetryChecker _AlignRetryChecker;
        protected AlignCountChecker _AlignCountChecker;

        protected AlignRecipe _AlignRecipe;
        protected SubSysInfo _SubSysInfo;

        /// <summary>
        /// Leaves logger, recipe, subsystem info and checkers unset; the subclasses' private
        /// parameterless constructors call it.
        /// </summary>
        protected AlignMode()
        {

        }

        public AlignMode(AlignInfo alignInfo)
        {
            _Logger = new Logger("AlignMode[" + alignInfo.AlignName + "]");
            _AlignRecipe = VisionRecipeManager.GetAlignRecipe(alignInfo);
            _SubSysInfo = alignInfo?.ToSubSysInfo();
            // The checkers are built after the recipe is loaded because each one keeps a reference
            // to it.
            SetAlignCheckers();
        }

        private void SetAlignCheckers()
        {
            _AlignLimitChecker = new AlignLimitChecker(_AlignRecipe);
            _AlignRetryChecker = new AlignRetryChecker(_AlignRecipe);
            _AlignCountChecker = new AlignCountChecker(_AlignRecipe);
        }

        /// <summary>
        /// Status decides the count. With no retry pending, OK resets and then increments,
        /// returning 1. TgtMatchFail returns the previous count plus one and leaves the counter at
        /// 0, so the next attempt starts again at 1.
        /// </summary>
        public AlignResult Align(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            // Recomputed on every call from the current calibration recipe plus the align recipe's
            // offset.
            StaticPoint thetaOrigin = GetThetaOrigin();

            // Get AlignRecipe
            eAlignAxis alignAxis = _AlignRecipe.ProcParams.AlignAxis;
            AlignTgtDist alignTgtDist = _AlignRecipe.AlignTgtDist;
            // Recorded in the result only; CalculateAlign rereads the algorithm from the recipe
            // itself.
            eAlignAlgorithm algorithm = _AlignRecipe.ProcParams.AlignAlgorithm;

            // Calculate Align
            AlignDelta alignDelta = CalculateAlign(meaPoints, refPoints, flipY, thetaOrigin, alignAxis, alignTgtDist);
            _Logger.I($"Align delta : {alignDelta}");

            // Check Align Status
            var status = GetAlignStatus(alignDelta);

            // Calculate Align Count
            int count = _AlignCountChecker.GetCurrentAlignCount(status);

            // Declare & Initialize Result
            AlignResult alignResult = new AlignResult(count, status, alignDelta, algorithm);

            return alignResult;
        }

        /// <summary>
        /// Only eICP and eICP_2 produce a computed delta; any other algorithm value yields a
        /// default-constructed AlignDelta, which is still graded and counted.
        /// </summary>
        private AlignDelta CalculateAlign(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
        {
            if (_AlignRecipe.ProcParams.AlignAlgorithm == eAlignAlgorithm.eICP)
            {
                return CalculateXYT(meaPoints, refPoints, flipY, thetaOrigin, alignAxis, alignTgtDist);
            }
            else if (_AlignRecipe.ProcParams.AlignAlgorithm == eAlignAlgorithm.eICP_2)
            {
                return CalculateXYT_ICP(meaPoints, refPoints, flipY, thetaOrigin, alignAxis, alignTgtDist);
            }

            return new AlignDelta();
        }

		/// <summary>
		/// T is solved first because the XY step rotates the points by that angle. The angle handed
		/// to CalculateXY has already been masked and shifted by target distance, so translation is
		/// solved against the corrected rotation.
		/// </summary>
		private AlignDelta CalculateXYT(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
		{
			// Align T(rotation)
			AlignDelta alignT = CalculateT(meaPoints, refPoints, flipY);
			alignT.T = ApplyAlignAxisAndTargetDistT(alignT.T, alignAxis, alignTgtDist);

			// Align XY(translation)
			AlignDelta alignSub = CalculateXY(meaPoints, refPoints, flipY, thetaOrigin, alignT.T);
			alignSub.X = ApplyAlignAxisAndTargetDistX(alignSub.X, alignAxis, alignTgtDist);
			alignSub.Y = ApplyAlignAxisAndTargetDistY(alignSub.Y, alignAxis, alignTgtDist);

			// Align Delta
			return (new AlignDelta(alignSub.Translation, alignT.T));
		}

        /// <summary>
        /// Same steps as CalculateXYT, with the rotation taken from the ICP variant instead.
        /// </summary>
        private AlignDelta CalculateXYT_ICP(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
		{
			// Align T(rotation)
			AlignDelta alignT = CalculateT_ICP(meaPoints, refPoints, flipY);
			alignT.T = ApplyAlignAxisAndTargetDistT(alignT.T, alignAxis, alignTgtDist);

			// Align XY(translation)
			AlignDelta alignSub = CalculateXY(meaPoints, refPoints, flipY, thetaOrigin, alignT.T);
			alignSub.X = ApplyAlignAxisAndTargetDistX(alignSub.X, alignAxis, alignTgtDist);
			alignSub.Y = ApplyAlignAxisAndTargetDistY(alignSub.Y, alignAxis, alignTgtDist);

			// Align Delta
			return (new AlignDelta(alignSub.Translation, alignT.T));
		}

		/// <summary>
		/// Single-point form: the rotation comes from the caller instead of being solved from point
		/// sets, then goes through the same grading and counting.
		/// </summary>
		public AlignResult Align(DoublePoint meaPoint, DoublePoint refPoint, Angle theta, int flipY)
        {
            StaticPoint thetaOrigin = GetThetaOrigin();

            // Get AlignRecipe
            eAlignAxis alignAxis = _AlignRecipe.ProcParams.AlignAxis;
            AlignTgtDist alignTgtDist = _AlignRecipe.AlignTgtDist;
            eAlignAlgorithm algorithm = _AlignRecipe.ProcParams.AlignAlgorithm;

            // Calculate Align
            AlignDelta alignDelta = CalculateXYT(meaPoint, refPoint, flipY, thetaOrigin, alignAxis, alignTgtDist, theta);
            _Logger.I($"Align delta : {alignDelta}");

            // Check Align Status
            var status = GetAlignStatus(alignDelta);

            // Calculate Align Count
            int count = _AlignCountChecker.GetCurrentAlignCount(status);

            // Declare & Initialize Result
            AlignResult alignResult = new AlignResult(count, status, alignDelta, algorithm);

            return alignResult;
        }

        /// <summary>
        /// The given theta is masked and shifted before reaching the subclass; e.g. -1.0° with
        /// target distance on and DistT 0.5° becomes -1.5°, and with the T bit off it becomes a
        /// default Angle.
        /// </summary>
        private AlignDelta CalculateXYT(DoublePoint meaPoint, DoublePoint refPoint, int flipY, DoublePoint thetaOrigin, eAlignAxis alignAxis, AlignTgtDist alignTgtDist, Angle theta)
		{
			// Align Limit/Retry,refT
			Angle refT = ApplyAlignAxisAndTargetDistT(theta, alignAxis, alignTgtDist);

			// Align XYT (translation/rotation)
			AlignDelta alignSub = CalculateXYT(meaPoint, refPoint, flipY, thetaOrigin, refT);
			alignSub.X = ApplyAlignAxisAndTargetDistX(alignSub.X, alignAxis, alignTgtDist);
			alignSub.Y = ApplyAlignAxisAndTargetDistY(alignSub.Y, alignAxis, alignTgtDist);

            // Align Delta
			return alignSub;
		}

		/// <summary>
		/// The limit check runs first, and a LimitNg ends the check, resets the retry checker and
		/// skips the retry test. When retry is enabled its status replaces the limit's OK, and a
		/// TgtMatchFail also resets the retry checker. With neither enabled the status stays OK.
		/// </summary>
		protected AlignStatus GetAlignStatus(AlignDelta alignDelta)
        {
			var status = AlignStatus.OK;

            // Check if Align Limit is Enabled
            if (_AlignLimitChecker.IsEnabled())
            {
                // Check Align Status with Limit Spec
                status = _AlignLimitChecker.GetAlignLimitStatus(alignDelta);

                // AlignStatus is Reset when AlignStatus is LimitNg
                if (status == AlignStatus.LimitNg)
                {
                    ResetRetrySpecChecker();
                    return status;
                }
            }

            // Check if Align Retry is Enabled
            if (_AlignRetryChecker.IsEnabled())
            {
                // Check Align Status with Retry Spec
                status = _AlignRetryChecker.GetRetryStatus(alignDelta);

                // Retry Spec Checker is Reset when AlignStatus is TgtMatchFail
                if (status == AlignStatus.TgtMatchFail)
                {
                    ResetRetrySpecChecker();
                }

                return status;
            }

            return status;
        }

        public void ResetRetrySpecChecker()
        {
            _AlignRetryChecker.Reset();
        }

        public void ResetAlignCountChecker()
        {
            _AlignCountChecker.Reset();
        }

        /// <summary>
        /// The count checker's Reset also clears its retry flag, so this returns both checkers to
        /// their starting state.
        /// </summary>
        public void ResetAll()
        {
            ResetRetrySpecChecker();
            ResetAlignCountChecker();
        }

        protected StaticPoint GetThetaOrigin()
        {
            CalRecipe calRecipe = VisionRecipeManager.GetCalRecipe(_SubSysInfo);
            // Calibration theta origin plus the align recipe's offset, so the rotation centre can
            // be adjusted per align without touching calibration.
            return (calRecipe.ThetaOrigin + _AlignRecipe.AlignThetaOrigin.Offset) as StaticPoint;
        }

        /// <summary>
        /// Returns a default Angle when the T bit is off. With target distance on, DistT is
        /// subtracted in degrees, e.g. 2.0° with DistT 0.5° gives 1.5°.
        /// </summary>
        protected static Angle ApplyAlignAxisAndTargetDistT(Angle alignT, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
        {
            if (IsRotationEnabled(alignAxis))
            {
                if (alignTgtDist.Enabled)
                {
                    // T axis is opposite of target distance axis T.
                    return Angle.CreateWithDegree(alignT.Degree - alignTgtDist.DistT);
                }
                else
                {
                    return alignT;
                }
            }
            else
            {
                return new Angle();
            }
        }

        /// <summary>
        /// Zero when X is masked off; otherwise DistX is subtracted only if target distance is on,
        /// e.g. 0.30 with DistX 0.10 gives 0.20.
        /// </summary>
        protected static double ApplyAlignAxisAndTargetDistX(double alignX, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
        {
            if (IsTranslationXEnabled(alignAxis))
            {
                if (alignTgtDist.Enabled)
                {
                    return alignX - alignTgtDist.DistX;
                }
                else
                {
                    return alignX;
                }
            }
            else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Same rule as for X, using the Y bit and DistY.
        /// </summary>
        protected static double ApplyAlignAxisAndTargetDistY(double alignY, eAlignAxis alignAxis, AlignTgtDist alignTgtDist)
        {
            if (IsTranslationYEnabled(alignAxis))
            {
                if (alignTgtDist.Enabled)
                {
                    return alignY - alignTgtDist.DistY;
                }
                else
                {
                    return alignY;
                }
            }
            else
            {
                return 0.0;
            }
        }

        protected static bool IsRotationEnabled(eAlignAxis alignAxis)
        {
            return ((alignAxis & eAlignAxis.T) != 0);
        }

        protected static bool IsTranslationEnabled(eAlignAxis alignAxis)
        {
            // True when any bit of eAlignAxis.XY is present in the mask.
            return ((alignAxis & eAlignAxis.XY) != 0);
        }

        protected static bool IsTranslationXEnabled(eAlignAxis alignAxis)
        {
            return ((alignAxis & eAlignAxis.X) != 0);
        }

        protected static bool IsTranslationYEnabled(eAlignAxis alignAxis)
        {
            return ((alignAxis & eAlignAxis.Y) != 0);
        }

        protected abstract AlignDelta CalculateT(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY);

        protected abstract AlignDelta CalculateT_ICP(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY);

        /// <summary>
        /// alignT arrives already masked and shifted. AlignModeHead and AlignModeStage both return
        /// T as 0° here, so the rotation is carried separately.
        /// </summary>
        protected abstract AlignDelta CalculateXY(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY, DoublePoint thetaOrigin, Angle alignT);

        /// <summary>
        /// Returns the full delta including T; theta here is the already masked and shifted angle.
        /// </summary>
        protected abstract AlignDelta CalculateXYT(DoublePoint meaPoint, DoublePoint refPoint, int flipY, DoublePoint thetaOrigin, Angle theta);
    }
}
