/*
 * Orders names so that runs of digits compare by numeric size, for example "P9" before "P10".
 * Characters that are not digits compare by char code, which puts digits before letters.
 */
using System;
using System.Collections.Generic;

namespace Tormero.Core
{

	public class IPointNameComparer : IComparer<String>
	{
		public int Compare(String x, String y)
		{
			int xIdx = 0;
			int yIdx = 0;
			while (xIdx < x.Length && yIdx < y.Length)
			{
				if (x[xIdx] > '9' || y[yIdx] > '9' || x[xIdx] < '0' || y[yIdx] < '0')
				{
					if (x[xIdx] < y[yIdx])
					{
						return -1;
					}
					else if (x[xIdx] > y[yIdx])
					{
						return 1;
					}
					xIdx++;
					yIdx++;
					continue;
				}
				// Measures the digit run starting at the current index in each string.
				var xStrLen = 0;
				for (; xIdx + xStrLen < x.Length && x[xIdx + xStrLen] <= '9' && x[xIdx + xStrLen] >= '0'; xStrLen++)
				{
				}
				var yStrLen = 0;
				for (; yIdx + yStrLen < y.Length && y[yIdx + yStrLen] <= '9' && y[yIdx + yStrLen] >= '0'; yStrLen++)
				{
				}

				// A longer digit run sorts as larger. This also makes "007" sort after "7".
				if (xStrLen < yStrLen)
				{
					return -1;
				}
				else if (xStrLen > yStrLen)
				{
					return 1;
				}
				else
				{
					// Runs of equal length compare digit by digit, and the loop leaves both
					// indexes just past the run.
					for (int s = 0; s < xStrLen; s++)
					{
						if (x[xIdx] < y[yIdx])
						{
							return -1;
						}
						else if (x[xIdx] > y[yIdx])
						{
							return 1;
						}
						xIdx++;
						yIdx++;
						continue;
					}
				}
			}
			// When every compared part is equal, the string with characters left over sorts after
			// the other.
			if (xIdx < x.Length)
			{
				return 1;
			}
			if (yIdx < y.Length)
			{
				return -1;
			}
			return 0;
		}

	}
}
