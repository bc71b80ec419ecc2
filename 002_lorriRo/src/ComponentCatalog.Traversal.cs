using System.Collections.Generic;
using System.Drawing;
using lorriRo.Updating;

internal partial class ComponentCatalog
{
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
}
