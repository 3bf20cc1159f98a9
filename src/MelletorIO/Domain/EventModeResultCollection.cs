/*
 * Names a list of event results without adding members.
 */
using System.Collections.Generic;

namespace Melletor.IO.Domain
{
	public class EventModeResultCollection : List<EventModeResult>
	{
		public EventModeResultCollection() { }
    }
}
