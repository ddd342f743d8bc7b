/*
 * Wraps one AlignMode per align definition behind the Aligner contract. The constructor tags a
 * logger with the align name, then loads the recipe and stores the mode, and later UpdateRecipe
 * calls replace both. Both Align overloads forward to the current mode. Any exception becomes a
 * logged error and a null result.
 */
using Aurora.Api;
using Aurora.View;
using System;
using System.Collections.Generic;

using VisionCommon;

namespace VisionAligner
{
    public class AlignAgent : Aligner
    {
        private Logger _Logger;
        private AlignInfo _AlignInfo;
        private AlignRecipe _AlignRecipe;
        private AlignMode _AlignMode;

        public AlignAgent(AlignInfo alignInfo, AlignMode alignMode)
        {
            _Logger = new Logger("AlignAgent[" + alignInfo.AlignName + "]");
            _AlignInfo = alignInfo;
            UpdateRecipe(alignMode);
        }

        /// <summary>
        /// Counters and retry state live inside the AlignMode, so swapping the mode here swaps that
        /// state too.
        /// </summary>
        public override void UpdateRecipe(AlignMode alignMode)
        {
            _AlignRecipe = VisionRecipeManager.GetAlignRecipe(_AlignInfo);
            _AlignMode = alignMode;
        }

        public override void Clear()
        {
            // Zeroes the mode's retry checker and align count, including the count checker's retry
            // flag.
            _AlignMode.ResetAll();
        }

        public override AlignResult Align(List<DoublePoint> meaPoints, List<DoublePoint> refPoints, int flipY)
        {
            AlignResult alignResult = null;

            try
            {
                alignResult = _AlignMode.Align(meaPoints, refPoints, flipY);
            }
            catch (DllNotFoundException err)
            {
                MessageUtil.ShowErrorToast("Failed to load VisionCore.dll");
                _Logger.FuncE(err.Message);
            }
            catch (Exception err)
            {
                _Logger.FuncE(err.Message);
            }

            // Null whenever the mode threw, so callers must check it before use.
            return alignResult;
        }

        public override AlignResult Align(DoublePoint meaPoint, DoublePoint refPoint, Angle theta, int flipY)
        {
            AlignResult alignResult = null;

            try
            {
                // The angle is negated before it reaches the mode; e.g. theta 1.0° arrives in
                // AlignMode as -1.0°.
                alignResult = _AlignMode.Align(meaPoint, refPoint, -theta, flipY);
            }
            catch (DllNotFoundException err)
            {
                MessageUtil.ShowErrorToast("Failed to load VisionCore.dll");
                _Logger.FuncE(err.Message);
            }
            catch (Exception err)
            {
                _Logger.FuncE(err.Message);
            }

            return alignResult;
        }
    }
}
