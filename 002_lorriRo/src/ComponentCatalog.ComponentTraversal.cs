/*
 * Tracks which states and component groups of a manifest are selected, and turns that into
 * per-state data states and download totals. A dialog method confirms moving the data mount to
 * another disk and restarts the application once the move succeeds. Visibility flags on
 * StateEntries, indexed by the byte value of a StateCode, drive ApplyStateSelections, which marks
 * each component selected and then has UpdateStateMaps recompute each state's DataState. The
 * ComponentManifest property must be set before any traversal method runs, since they all read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;

internal partial class ComponentCatalog : FormBase
{
	internal partial class DiskMountDialog : FormBase
	{
		private void ConfirmAndMoveMount()
		{
			lorriRo.Application.DiskMountManager.DiskMount dataDiskMount;
			lorriRo.Application.DiskMountManager.DiskMount currentDataMount = lorriRo.Application.DiskMountManager.CurrentDataMount;
			dataDiskMount = SelectedMount;
			// The highlight index is set again before each OK/Cancel prompt.
			lorriRo.iMessageBox.HighlightButtonIndex = 2;
			lorriRo.iDialogResult iDialogResult = lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(183852) + currentDataMount.DisplayName + StringTable.Lookup(20993) + dataDiskMount.DisplayName + StringTable.Lookup(183918), StringTable.Lookup(183891), lorriRo.iMessageBox.Buttons.OKCancel);
			if (iDialogResult == lorriRo.iDialogResult.Cancel)
			{
				return;
			}
			// SelectedBytes >> 20 converts bytes to whole megabytes, e.g. 3,221,225,472 bytes gives
			// 3072. The move is refused only when the target lacks that much free space and has no
			// existing data path to reuse.
			if ((int)(ComponentCatalog.Current.SelectedBytes >> 20) > dataDiskMount.GetFreeSpaceMB() && !dataDiskMount.DoesDataPathExist)
			{
				// The dialog stays open after this refusal and after either cancel, so the user
				// can pick another mount.
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(183994) + dataDiskMount.BriefDescription + StringTable.Lookup(183957), StringTable.Lookup(182538), lorriRo.iMessageBox.Buttons.OK);
				return;
			}
			lorriRo.iMessageBox.HighlightButtonIndex = 2;
			if (lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(182555), StringTable.Lookup(182420), lorriRo.iMessageBox.Buttons.OKCancel) == lorriRo.iDialogResult.Cancel)
			{
				return;
			}
			// On success the application restarts; on failure an error is shown. In both cases the
			// dialog then closes with OK.
			if (lorriRo.Application.DiskMountManager.MoveMount(dataDiskMount))
			{
				lorriRo.Platform.Instance.RestartApplication();
			}
			else
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(182467), StringTable.Lookup(183083), lorriRo.iMessageBox.Buttons.OK);
			}
			base.DialogResult = lorriRo.iDialogResult.OK;
			Close();
		}
	}

	internal partial class ComponentTraversal
	{
		/// <summary>
		/// Holds 55 entries, the same range of state indexes that UpdateStateMaps walks (54 down to
		/// 0).
		/// </summary>
		public static readonly bool[] StateFlags;

		private lorriRo.Updating.Manifest currentManifest;

		public readonly System.Collections.Generic.List<StateMapEntry> StateEntries;

		private static readonly lorriRo.Forms.MapDataState[] mapDataStates;

		private bool pendingSave;

		public lorriRo.Updating.Manifest ComponentManifest
		{
			get
			{
				return currentManifest;
			}
			private set
			{
				currentManifest = value;
			}
		}

		/// <summary>
		/// Sets only DataState and does not recompute. The next UpdateStateMaps call overwrites it
		/// for any state that has a component list.
		/// </summary>
		public void SetMapDataState(lorriRo.Forms.MapDataState dataState, params lorriRo.Updating.StateCode[] states)
		{
			for (int i = 0; i < states.Length; i++)
			{
				StateEntries[(byte)states[i]].DataState = dataState;
			}
		}

		/// <summary>
		/// Each flip is followed by a full recompute, so n states cause n passes over the manifest.
		/// An empty call does nothing.
		/// </summary>
		public void ToggleStates(params lorriRo.Updating.StateCode[] states)
		{
			for (int i = 0; i < states.Length; i++)
			{
				StateEntries[(byte)states[i]].IsVisible = !StateEntries[(byte)states[i]].IsVisible;
				ApplyStateSelections();
			}
		}

		public void SetStatesEnabled(bool enabled, params lorriRo.Updating.StateCode[] states)
		{
			for (int i = 0; i < states.Length; i++)
			{
				StateEntries[(byte)states[i]].IsVisible = enabled;
				ApplyStateSelections();
			}
		}

		/// <summary>
		/// Unlike SetStatesEnabled, this recomputes once after all flags are set, and still
		/// recomputes when no states are passed.
		/// </summary>
		public void ApplyStateFlags(bool enabled, params lorriRo.Updating.StateCode[] states)
		{
			for (int i = 0; i < states.Length; i++)
			{
				StateEntries[(byte)states[i]].IsVisible = enabled;
			}
			ApplyStateSelections();
		}

		/// <summary>
		/// Checks only the groups whose names match the two looked-up strings. A first component
		/// with Status below 5, or a group that is always downloaded, makes the result
		/// UpdateMandatory; otherwise it is Current.
		/// </summary>
		public lorriRo.Forms.MapDataState GetOverallState()
		{
			foreach (lorriRo.Updating.ComponentGroup componentGroup in ComponentManifest.ComponentGroups)
			{
				if (componentGroup.GroupName != StringTable.Lookup(89416) && componentGroup.GroupName != StringTable.Lookup(89506))
				{
					continue;
				}
				if (componentGroup.Components.Count <= 0)
				{
					continue;
				}
				if ((int)componentGroup.Components[0].Status < 5 || componentGroup.IsAlwaysDownloaded)
				{
					return lorriRo.Forms.MapDataState.UpdateMandatory;
				}
			}
			return lorriRo.Forms.MapDataState.Current;
		}

		/// <summary>
		/// Only the first group with the looked-up name counts. If it is empty or its first
		/// component has Status 5 or more, the result is Current.
		/// </summary>
		public lorriRo.Forms.MapDataState GetAvailableUpdateState()
		{
			foreach (lorriRo.Updating.ComponentGroup componentGroup in ComponentManifest.ComponentGroups)
			{
				if (componentGroup.GroupName != StringTable.Lookup(83701))
				{
					continue;
				}
				if (componentGroup.Components.Count <= 0)
				{
					break;
				}
				lorriRo.Updating.Component component = componentGroup.Components[0];
				if ((int)component.Status >= 5)
				{
					break;
				}
				TimeSpan timeSpan = component.DatePublished - component.LocalDatePublished;
				// For example, if the published date is 3 hours newer than the local one, the
				// update is mandatory; if it is 1 hour newer, it is only available.
				if (timeSpan.TotalHours >= 2)
				{
					return lorriRo.Forms.MapDataState.UpdateMandatory;
				}
				return lorriRo.Forms.MapDataState.UpdatAvailable;
			}
			return lorriRo.Forms.MapDataState.Current;
		}

		/// <summary>
		/// Acts only on groups whose Code is in AppSettings.ChartGroups. A component keeps its
		/// local file only when both it and its group are selected; LocalSize 0 means there is
		/// nothing to remove.
		/// </summary>
		public void RemoveUnselectedLocalFiles()
		{
			foreach (lorriRo.Updating.ComponentGroup component in ComponentManifest.ComponentGroups)
			{
				if (!AppSettings.ChartGroups.Contains(component.Code))
				{
					continue;
				}
				foreach (lorriRo.Updating.Component member in component.Components)
				{
					if (!(component.IsSelected && member.IsSelected) && member.LocalSize != 0L)
					{
						member.RemoveLocalFile();
					}
				}
			}
			ApplyStateSelections();
		}

		/// <summary>
		/// The totals are added to the caller's values, so the caller must zero them first. An
		/// unselected group counts all its LocalSize as removable. In a selected group, each
		/// selected component adds its Size to selectedBytes, and also to the download totals if it
		/// can be downloaded.
		/// </summary>
		public void ComputeDownloadSizes(ref int downloadCount, ref long downloadBytes, ref long selectedBytes, ref long removableBytes)
		{
			foreach (lorriRo.Updating.ComponentGroup current in ComponentManifest.ComponentGroups)
			{
				if (!current.IsSelected)
				{
					removableBytes += current.LocalSize;
					continue;
				}
				foreach (lorriRo.Updating.Component component in current.Components)
				{
					if (component.IsSelected)
					{
						if (component.IsDownloadPossible)
						{
							downloadCount++;
							downloadBytes += component.Size;
						}
						selectedBytes += component.Size;
					}
					else
					{
						removableBytes += component.LocalSize;
					}
				}
			}
		}

		public void Refresh()
		{
			ApplyStateSelections();
		}

		private void ApplyStateSelections()
		{
			foreach (lorriRo.Updating.ComponentGroup item in ComponentManifest.ComponentGroups)
			{
				foreach (lorriRo.Updating.Component component in item.Components)
				{
					// A component with a StateMemberships array is selected if any of those states
					// is visible. Otherwise its single state decides.
					bool selected = false;
					if (component.StateMemberships != null)
					{
						lorriRo.Updating.StateCode[] stateMemberships = component.StateMemberships;
						for (int i = 0; i < stateMemberships.Length; i++)
						{
							if (StateEntries[(byte)stateMemberships[i]].IsVisible)
							{
								selected = true;
								break;
							}
						}
					}
					else
					{
						selected = StateEntries[(byte)component.SingleStateMembership].IsVisible;
					}
					// Writes only on a change, so components whose selection is unchanged are not
					// set again.
					if (component.IsSelected != selected)
					{
						component.IsSelected = selected;
					}
				}
			}
			UpdateStateMaps();
		}

		/// <summary>
		/// For each state, takes the highest mapped data state among components whose parent group
		/// is selected, comparing enum values. States with no selected components become Current.
		/// </summary>
		public void UpdateStateMaps()
		{
			for (int stateIndex = 54; stateIndex >= 0; stateIndex--)
			{
				System.Collections.Generic.List<lorriRo.Updating.Component> stateComponents = StateMembershipMap.ComponentsBySingleState[stateIndex];
				if (stateComponents == null)
				{
					continue;
				}
				lorriRo.Forms.MapDataState highestState = lorriRo.Forms.MapDataState.Current;
				foreach (lorriRo.Updating.Component component in stateComponents)
				{
					if (!component.ParentComponentGroup.IsSelected)
					{
						continue;
					}
					// Status is used directly as an index into the seven-entry table, so it must
					// lie in 0..6.
					lorriRo.Forms.MapDataState mapDataState = mapDataStates[(int)component.Status];
					if (mapDataState > highestState)
					{
						highestState = mapDataState;
					}
				}
				if (StateEntries[stateIndex].DataState != highestState)
				{
					StateEntries[stateIndex].DataState = highestState;
				}
			}
		}

		static ComponentTraversal()
		{
			StateFlags = new bool[55];
			mapDataStates = new lorriRo.Forms.MapDataState[7]
			{
				lorriRo.Forms.MapDataState.UpdateMandatory,
				lorriRo.Forms.MapDataState.UpdateMandatory,
				lorriRo.Forms.MapDataState.UpdateMandatory,
				(lorriRo.Forms.MapDataState)2,
				lorriRo.Forms.MapDataState.UpdatAvailable,
				lorriRo.Forms.MapDataState.Current,
				(lorriRo.Forms.MapDataState)0
			};
		}

		/// <summary>
		/// Keeps deselectedGroups in step with the group's flag and never adds a code twice. An
		/// unknown code changes nothing.
		/// </summary>
		public void SetGroupSelected(lorriRo.Updating.GroupCode groupCode, bool selected, System.Collections.Generic.List<lorriRo.Updating.GroupCode> deselectedGroups)
		{
			lorriRo.Updating.ComponentGroup componentGroup = ComponentManifest.GetGroupByCode(groupCode);
			if (componentGroup == null)
			{
				return;
			}
			componentGroup.IsSelected = selected;
			int deselectedIndex = deselectedGroups.IndexOf(groupCode);
			if (!componentGroup.IsSelected)
			{
				if (deselectedIndex < 0)
				{
					deselectedGroups.Add(groupCode);
				}
			}
			else if (deselectedIndex >= 0)
			{
				deselectedGroups.RemoveAt(deselectedIndex);
			}
		}

		/// <summary>
		/// Returns the state of the last entry that matches the color, or _None when none match.
		/// </summary>
		public lorriRo.Updating.StateCode GetStateForColor(System.Drawing.Color color)
		{
			lorriRo.Updating.StateCode stateCode = lorriRo.Updating.StateCode._None;
			foreach (StateMapEntry item in GetStatesWithColor(color))
			{
				stateCode = item.State;
			}
			return stateCode;
		}

		public System.Collections.Generic.IEnumerable<StateMapEntry> GetStatesWithColor(System.Drawing.Color color)
		{
			return new ComponentCatalog.ComponentTraversal.ColorLookupEnumerator(-2)
			{
				Owner = this,
				FilterColor = color
			};
		}

		/// <summary>
		/// Adds 4 and then truncates to a multiple of 50: 96 gives 100, but 120 gives 100 and 45
		/// gives 0.
		/// </summary>
		private int RoundUpTo50(int value)
		{
			return (value + 4) / 50 * 50;
		}

		public bool IsStateEnabled(lorriRo.Updating.StateCode state)
		{
			return StateEntries[(byte)state].IsVisible;
		}

		public System.Collections.Generic.IEnumerable<StateMapEntry> EnumerateStateEntries()
		{
			// Each enumerable starts in state -2 with Owner set; its enumerator reads the owner's
			// current data as it runs.
			return new ComponentCatalog.ComponentTraversal.StateEntryEnumerator(-2)
			{
				Owner = this
			};
		}

		public System.Collections.Generic.IEnumerable<lorriRo.Updating.Component> EnumerateComponents()
		{
			return new ComponentCatalog.ComponentTraversal.ComponentEnumerator(-2)
			{
				Owner = this
			};
		}

		public System.Collections.Generic.IEnumerable<lorriRo.Updating.Component> EnumerateDownloadableComponents()
		{
			return new ComponentCatalog.ComponentTraversal.ComponentStatusEnumerator(-2)
			{
				Owner = this
			};
		}

		internal sealed partial class ColorLookupEnumerator : IDisposable, IEnumerator, IEnumerable, IEnumerable<StateMapEntry>, IEnumerator<StateMapEntry>
		{
			private int state;

			private StateMapEntry current;

			private readonly int initialThreadId;

			public ComponentTraversal Owner;

			private Color targetColor;

			public Color FilterColor;

			private bool found;

			private Color lastColor;

			private List<StateMapEntry>.Enumerator entryEnumerator;

			/// <summary>
			/// Records the creating thread's id beside the starting state.
			/// </summary>
			public ColorLookupEnumerator(int initialState)
			{
				state = initialState;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			void IDisposable.Dispose()
			{
				// Releases the inner enumerator that matches the current state: the first for -3
				// or 1, the second for -4 or 2. Other states release nothing.
				switch (state)
				{
				case -3:
				case 1:
					DisposeFirstEnumerator();
					break;
				case -4:
				case 2:
					DisposeSecondEnumerator();
					break;
				}
			}
		}
	}
}
