using Aurora.Api;

using VisionCommon;

namespace VisionAligner
{
    /// <summary>
    /// Tracks how many align attempts have run in a row; the status of each attempt decides whether
    /// the count restarts or keeps growing.
    /// </summary>
    public class AlignCountChecker
    {
        private Logger _Logger;
        AlignRecipe _AlignRecipe;

        private int _CurrentAlignCount;

        // OK, LimitNG, RetryOK, Retry
        //
        //   △ ○ ▽ ===
        // △ O >>NG< X > ==> Change 'X' to 'O'
        // ○ OK      X OK
        // ▽ O > OK  X OK
        // ===            ==> Change 'X' to 'O'
        //
        // OK : Reset Count
        // LimitNG : Fail= Reset Count, Ignore = Do Nothing
        // RetryOK : Fail= Reset Count, Ignore = Increase Count Continue
        // Retry : Increaese Count and Continue
        // TgtMatchFail : Reset Count
        private bool _RetryFlag = false;

        public AlignCountChecker(AlignRecipe alignRecipe)
        {
            _Logger = new Logger("AlignCountChecker");
            _AlignRecipe = alignRecipe;

            ResetAlignCount();
        }

        public void Reset()
        {
            ResetAlignCount();
            SetRetryFlag(false);
        }

        /// <summary>
        /// Updates the count for this attempt's status and returns the number to report. OK or
        /// LimitNg restarts at 1 unless a retry was flagged, in which case the flag is cleared and
        /// counting continues.
        /// </summary>
        public int GetCurrentAlignCount(AlignStatus status)
        {
            if ((status == AlignStatus.OK) || (status == AlignStatus.LimitNg))
            {
                if (GetRetryFlag() == false)
                {
                    ResetAlignCount();
                }
                else
                {
                    SetRetryFlag(false);
                }
            }
            else if (status == AlignStatus.ThetaUndetermined && GetRetryFlag() == false)
            {
                ResetAlignCount();
                SetRetryFlag(true);
            }
            else if (status == AlignStatus.TgtMatchFail)
            {
                // TgtMatchFail reports the incremented count but leaves the stored count at 0, so
                // the attempt after it reports 1.
                int tmpCount = ++_CurrentAlignCount;
                ResetAlignCount();
                return tmpCount;
            }

            // Every path except TgtMatchFail ends here, so the value returned is always at least
            // 1.
            IncreaseAlignCount();

            return _CurrentAlignCount;
        }

        private void IncreaseAlignCount()
        {
            ++_CurrentAlignCount;
        }

        private void ResetAlignCount()
        {
            _CurrentAlignCount = 0;
        }

        private void SetRetryFlag(bool retryFlag)
        {
            _RetryFlag = retryFlag;
        }

        private bool GetRetryFlag()
        {
            return _RetryFlag;
        }
    }
}
