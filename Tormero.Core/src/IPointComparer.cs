/*
 * Orders points by Name, using the digit-aware IPointNameComparer.
 */
using System.Collections.Generic;

namespace Tormero.Core
{
	public class IPointComparer : IComparer<IPoint>
	{
		public int Compare(IPoint x, IPoint y)
		{
			return new IPointNameComparer().Compare(x.Name, y.Name);
		}
	}
}
