using System;
using System.Collections.Generic;

namespace lorriRo.Data
{
	public partial class CustomLocation
	{
		/// <summary>
		/// Whether this location shows as part of the group: the group is shown and holds it.
		/// </summary>
		public bool IsVisibleInGroup(Group group)
		{
			return group != null && group.IsVisible && group.Locations.Contains(this);
		}

		public partial class Group
		{
			internal sealed partial class LocationEnumerator
			{
				/// <summary>-2 before the first enumeration, then the states of Advance.</summary>
				private int state;
				private CustomLocation current;
				private CustomLocation pendingLocation;
				private CustomLocation lastLocation;
				private List<CustomLocation>.Enumerator enumerator;
				/// <summary>Set when the location being edited is to be included.</summary>
				private bool isDisposed;
				private readonly int initialThreadId;

				/// <summary>The group whose locations are enumerated.</summary>
				public Group Owner;
				/// <summary>Whether the location being edited is enumerated too.</summary>
				public bool IncludeTemp;
				/// <summary>A location given before the group's own; null when none.</summary>
				public CustomLocation First;

				public LocationEnumerator(int state)
				{
					this.state = state;
					initialThreadId = Environment.CurrentManagedThreadId;
				}
			}
		}
	}
}
