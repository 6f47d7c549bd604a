/*
 * Pairs one DisplayItem describing an event with a list of DisplayItems for its activity, and the
 * constructor leaves neither of them null.
 */
using System.Collections.Generic;

namespace Tormero.Core
{
	public class CloudActivityEvent
	{
		//MARK: public members
		public DisplayItem Event { get; set; }
		public List<DisplayItem> ActivityList { get; set; }

		public CloudActivityEvent()
		{
			Event = new DisplayItem();
			ActivityList = new List<DisplayItem>();
		}
	}
}
