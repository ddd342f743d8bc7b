/*
 * Combines a fixture delta and a mobile delta by adding them with AlignDelta's + operator.
 */
using VisionCommon;

namespace VisionAligner
{
    public static class AlignMixer
    {
        public static AlignDelta MixFixtureMobile(AlignDelta fixtureAlignDelta, AlignDelta mobileAlignDelta)
        {
            return (fixtureAlignDelta + mobileAlignDelta);
        }
    }
}
