/*
 * Flat row of strings and numbers describing one align result; Clone produces a new instance
 * holding the same property values.
 */
using System;

namespace VisionAligner
{
	public class AlignResultItem : ICloneable
	{
		public string Time { get; set; }
		public string AlignName { get; set; }
		public string AlignAlgorithm { get; set; }
		public int AlignCnt { get; set; }
		public double Dx { get; set; }
		public double Dy { get; set; }
		public double Dt { get; set; }
		public string AlignStatus { get; set; }

		public object Clone()
		{
			// Strings are immutable, so sharing them leaves the clone independent of the original.
			return new AlignResultItem
			{
				Time = Time,
				AlignName = AlignName,
				AlignAlgorithm = AlignAlgorithm,
				AlignCnt = AlignCnt,
				Dx = Dx,
				Dy = Dy,
				Dt = Dt,
				AlignStatus = AlignStatus,
			};
		}
	}
}
