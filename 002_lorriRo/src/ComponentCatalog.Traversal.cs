using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.Updating;

internal partial class ComponentCatalog
{
	/// <summary>
	/// The third storage bar (space used by other data), built as usedBar by Initialize2 and as
	/// FarBar by BuildLayout2; RefreshDisplay and SetGroupItemsVisible read it as old.
	/// </summary>
	private ProgressLayer FarBar
	{
		get { return usedBar; }
		set { usedBar = value; }
	}

	private ProgressLayer old
	{
		get { return usedBar; }
	}

	/// <summary>
	/// The session's change count last shown; a different count rebuilds the list.
	/// </summary>
	private int one;

	internal partial class ComponentTraversal
	{
		/// <summary>
		/// Walks a downloaded manifest for the state map: one entry per state code (0..54, the
		/// order of the StateNames, StateGeometry and LayoutPlan tables), then the components'
		/// selection and data states from the states chosen. The overlay image's key colours are
		/// not in the sources, so each entry's fill is a colour made from its code alone.
		/// </summary>
		public ComponentTraversal(Manifest manifest)
		{
			ComponentManifest = manifest;
			StateEntries = new List<StateMapEntry>(StateFlags.Length);
			for (int code = 0; code < StateFlags.Length; code++)
			{
				StateEntries.Add(new StateMapEntry((StateCode)code, Color.FromArgb(255, 0, 0, code)));
			}
			ApplyStateSelections();
		}
	}

	internal partial class ChartPanel
	{
		/// <summary>
		/// A click on a chart group: a group the subscription does not cover (plates, enroute)
		/// stays off; any other is selected or deselected in the catalog (GroupCodes keeps the
		/// deselected ones) and the sizes are shown again.
		/// </summary>
		private void OnGroupClicked(ControlBase sender, Point point)
		{
			ToggleImageButton item = sender as ToggleImageButton;
			if (item == null || !(item.Tag is GroupCode))
			{
				return;
			}
			GroupCode code = (GroupCode)item.Tag;
			bool restricted = code == GroupCode.Plates || code == GroupCode.EnrLow || code == GroupCode.EnrHigh;
			if (restricted && !HasPendingChanges2)
			{
				item.IsChecked = false;
				return;
			}
			ComponentCatalog catalog = ComponentCatalog.Current;
			if (catalog == null || catalog.Route == null)
			{
				return;
			}
			catalog.Route.SetGroupSelected(code, item.IsChecked, ComponentCatalog.GroupCodes);
			catalog.RefreshDisplay();
		}
	}
}
