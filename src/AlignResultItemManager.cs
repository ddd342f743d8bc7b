/*
 * Builds an AlignResultItem from an AlignResult. X and Y pass through CoordUnitValueConverter, T
 * is taken in degrees, and the enums become their names.
 */
using VisionCommon;

namespace VisionAligner
{
	public class AlignResultItemManager : ItemManagerBase
	{
		private static readonly object _Lock = new object();

		public static AlignResultItem GetAlignResultItem(SubSysInfo subSysInfo, AlignResult alignResult)
		{
			// The static lock serializes calls from all threads.
			lock (_Lock)
			{
				return new AlignResultItem
				{
					Time = GetTimeStamp(subSysInfo, alignResult),
					AlignName = alignResult.AlignName,
					AlignAlgorithm = alignResult.AlignAlgorithm.ToString(),
					AlignCnt = alignResult.AlignCnt,
					Dx = CoordUnitValueConverter.GetCoordUnitValue(alignResult.Delta.X),
					Dy = CoordUnitValueConverter.GetCoordUnitValue(alignResult.Delta.Y),
					Dt = alignResult.Delta.T.Degree,
					AlignStatus = alignResult.Status.ToString(),
				};
			}
		}
	}
}
