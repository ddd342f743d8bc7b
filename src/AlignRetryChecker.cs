/*
 * Decides, after each alignment measurement, whether to retry, stop with RetryError, or skip
 * further correction, using the X, Y and angle ranges and the retry limit from the recipe's
 * AlignRetry settings. GetRetryStatus counts calls in _CurrentRetryCount, which persists between
 * calls until a non-Retry result or Reset clears it.
 */
using System;
using Aurora.Api;
using VisionCommon;

namespace VisionAligner
{
    public class AlignRetryChecker
    {
        private Logger _Logger;
        private AlignRecipe _AlignRecipe;
        /// <summary>
        /// Counts GetRetryStatus calls since the last non-Retry result; zero after construction or
        /// Reset.
        /// </summary>
        private int _CurrentRetryCount;

        public AlignRetryChecker(AlignRecipe alignRecipe)
        {
            _Logger = new Logger("AlignRetryChecker");
            _AlignRecipe = alignRecipe;
        }

        /// <summary>
        /// GetRetryStatus does not consult this flag itself.
        /// </summary>
        public bool IsEnabled()
        {
            return _AlignRecipe.AlignRetry.Enabled;
        }

        public AlignStatus GetRetryStatus(AlignDelta alignDelta)
        {
            AlignStatus retryStatus = GetRetrySpecStatus(alignDelta);
            // The count rises on every call. With RetryCnt 2, three over-spec calls in a row give
            // Retry, Retry, then RetryError, because the third call raises the count to 3, which
            // exceeds 2.
            IncreaseRetryCount();
            if (retryStatus == AlignStatus.Retry)
            {
                if (IsOverRetryCount())
                {
                    retryStatus = AlignStatus.RetryError;
                }
            }
            // Both Skip and RetryError clear the count, so the next run of retries starts from
            // zero.
            if (IsResetRetryCountNeeded(retryStatus))
            {
                ResetRetryCount();
            }
            return retryStatus;
        }

        public void Reset()
        {
            ResetRetryCount();
        }

        private AlignStatus GetRetrySpecStatus(AlignDelta alignDelta)
        {
            bool isOverSpec = IsOverRetrySpecX(alignDelta);
            // The compound |= evaluates every axis, so each axis that is out of range gets its own
            // log line even after an earlier axis has failed.
            isOverSpec |= IsOverRetrySpecY(alignDelta);
            isOverSpec |= IsOverRetrySpecT(alignDelta.T);

            return isOverSpec ? AlignStatus.Retry : AlignStatus.Skip;
        }

        private bool IsOverRetrySpecX(AlignDelta alignDelta)
        {
            // The comparison is strict on the absolute value, so a delta exactly equal to the
            // range counts as within spec.
            if (Math.Abs(alignDelta.X) > _AlignRecipe.AlignRetry.RangeX)
            {
                _Logger.I($"Over Retry-SpecX! [deltaX : {alignDelta.ToStringX()}, specX : {_AlignRecipe.AlignRetry.RangeX} mm]", nameof(IsOverRetrySpecX));
                return true;
            }

            return false;
        }

        private bool IsOverRetrySpecY(AlignDelta alignDelta)
        {
            if (Math.Abs(alignDelta.Y) > _AlignRecipe.AlignRetry.RangeY)
            {
                _Logger.I($"Over Retry-SpecY! [deltaY : {alignDelta.ToStringY()}, specY : {_AlignRecipe.AlignRetry.RangeY} mm]", nameof(IsOverRetrySpecY));
                return true;
            }

            return false;
        }

        private bool IsOverRetrySpecT(Angle deltaT)
        {
            // The angle is compared in degrees, so RangeT is read as degrees.
            if (Math.Abs(deltaT.Degree) > _AlignRecipe.AlignRetry.RangeT)
            {
                _Logger.I($"Over Retry-SpecT! [deltaT : {deltaT}, specT : {_AlignRecipe.AlignRetry.RangeT}]", nameof(IsOverRetrySpecT));
                return true;
            }

            return false;
        }

        private void IncreaseRetryCount()
        {
            ++_CurrentRetryCount;
        }

        private void ResetRetryCount()
        {
            _CurrentRetryCount = 0;
        }

        private bool IsResetRetryCountNeeded(AlignStatus status)
        {
            if (status == AlignStatus.Retry)
                return false;

            return true;
        }

        private bool IsOverRetryCount()
        {
            return _CurrentRetryCount > _AlignRecipe.AlignRetry.RetryCnt;
        }
    }
}
