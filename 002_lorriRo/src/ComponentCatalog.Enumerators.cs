/*
 * Lazy sequences over a ComponentTraversal's data: state-map entries whose fill matches a color
 * (with a rounded-color fallback), visible state entries, selected components across all groups,
 * and components whose status ranks below Installed that pass a selection rule. Each sequence
 * object serves as its own first enumerator when asked on the thread that created it, and
 * otherwise hands out a fresh instance bound to the same Owner. MoveNext keeps its progress in an
 * integer state field and resumes from it on each call. Nested list enumerators are held across
 * calls and released through Dispose, including when MoveNext throws. The file also holds a
 * session holder that exposes the current manifest, and a dialog routine that reports corrupted
 * resource files.
 */
using lorriRo;
using lorriRo.Data;
using lorriRo.Updating;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

internal partial class ComponentCatalog : FormBase
{
	internal partial class ComponentTraversal
	{
		internal sealed partial class ColorLookupEnumerator : IEnumerable, IEnumerator, IDisposable, IEnumerable<StateMapEntry>, IEnumerator<StateMapEntry>
		{
			StateMapEntry IEnumerator<StateMapEntry>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			/// <summary>
			/// Yields the entries of Owner.StateEntries whose Fill equals targetColor. Only if none
			/// match does it build a rounded color and yield the entries whose Fill equals that
			/// instead. State 1 means suspended in the exact-match pass and 2 in the rounded pass;
			/// -3 and -4 mean running inside those passes with entryEnumerator open; any other
			/// value ends the sequence.
			/// </summary>
			bool IEnumerator.MoveNext()
			{
				// Stays false only when an exception escapes, so the finally block disposes
				// whatever is open; every normal return sets it first.
				bool completed = false;
				try
				{
					switch (state)
					{
					case 0:
						state = -1;
						found = false;
						entryEnumerator = Owner.StateEntries.GetEnumerator();
						state = -3;
						break;
					case 1:
						state = -3;
						break;
					case 2:
						state = -4;
						break;
					default:
						completed = true;
						return false;
					}
					// Exact-match pass. Resuming from state 1 continues the same entryEnumerator,
					// so every matching entry is yielded in list order.
					if (state == -3)
					{
						while (entryEnumerator.MoveNext())
						{
							StateMapEntry entry = entryEnumerator.Current;
							if (object.Equals(targetColor, entry.Fill))
							{
								found = true;
								current = entry;
								state = 1;
								completed = true;
								return true;
							}
						}
						DisposeFirstEnumerator();
						entryEnumerator = default(List<StateMapEntry>.Enumerator);
						// A match in the exact pass ends the sequence here, with no warning and no
						// rounded attempt.
						if (found)
						{
							completed = true;
							return false;
						}
						// Each channel of the target goes through Owner.RoundUpTo50. The
						// three-argument FromArgb makes the result fully opaque, so targetColor's
						// alpha plays no part in the fallback match.
						lastColor = Color.FromArgb(Owner.RoundUpTo50(targetColor.R), Owner.RoundUpTo50(targetColor.G), Owner.RoundUpTo50(targetColor.B));
						// If rounding changes nothing, a second pass would only repeat the first.
						// It is skipped, state stays -1, and control falls straight through to the
						// not-found warning.
						if (!object.Equals(lastColor, targetColor))
						{
							entryEnumerator = Owner.StateEntries.GetEnumerator();
							state = -4;
						}
					}
					if (state == -4)
					{
						while (entryEnumerator.MoveNext())
						{
							StateMapEntry entry = entryEnumerator.Current;
							if (object.Equals(lastColor, entry.Fill))
							{
								// Each rounded-color match that is yielded marks the owner as
								// having unsaved changes.
								Owner.pendingSave = true;
								found = true;
								current = entry;
								state = 2;
								completed = true;
								return true;
							}
						}
						DisposeSecondEnumerator();
						entryEnumerator = default(List<StateMapEntry>.Enumerator);
					}
					// Reached once the rounded pass ends or is skipped. found is true only if the
					// rounded pass matched, so one warning reports a total miss with the channel
					// values and the other reports which rounded color was substituted.
					if (!found)
					{
						Log.WarnLimited(StringTable.Lookup(183103), targetColor, targetColor.R, targetColor.G, targetColor.B, targetColor.A);
					}
					else
					{
						Log.WarnLimited(StringTable.Lookup(183164), targetColor, lastColor);
					}
					lastColor = default(Color);
					completed = true;
					return false;
				}
				finally
				{
					if (!completed)
					{
						((IDisposable)this).Dispose();
					}
				}
			}

			private void DisposeFirstEnumerator()
			{
				state = -1;
				entryEnumerator.Dispose();
			}

			private void DisposeSecondEnumerator()
			{
				state = -1;
				entryEnumerator.Dispose();
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			[DebuggerHidden]
			IEnumerator<StateMapEntry> IEnumerable<StateMapEntry>.GetEnumerator()
			{
				ComponentTraversal.ColorLookupEnumerator enumerator;
				// The sequence object is reused as the first enumerator only while it is still in
				// state -2 and on its creating thread. Any other call gets a fresh instance, so
				// repeated or concurrent loops do not share progress.
				if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new ComponentTraversal.ColorLookupEnumerator(0)
					{
						Owner = Owner
					};
				}
				// targetColor is the working copy that MoveNext compares against. It is reloaded
				// from FilterColor on every GetEnumerator, so each enumeration starts from the
				// same color.
				enumerator.targetColor = FilterColor;
				return enumerator;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<StateMapEntry>)this).GetEnumerator();
			}
		}

		/// <summary>
		/// Yields, in list order, the entries of Owner.StateEntries whose IsVisible is true.
		/// </summary>
		internal sealed class StateEntryEnumerator : IEnumerable, IEnumerator, IDisposable, IEnumerable<StateMapEntry>, IEnumerator<StateMapEntry>
		{
			private int state;

			private StateMapEntry current;

			private int threadId;

			public ComponentTraversal Owner;

			private int index;

			StateMapEntry IEnumerator<StateMapEntry>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			[DebuggerHidden]
			public StateEntryEnumerator(int initialState)
			{
				state = initialState;
				threadId = Environment.CurrentManagedThreadId;
			}

			/// <summary>
			/// Nothing to release, because progress is kept as an index rather than as a held list
			/// enumerator.
			/// </summary>
			[DebuggerHidden]
			void IDisposable.Dispose()
			{
			}

			bool IEnumerator.MoveNext()
			{
				switch (state)
				{
				case 0:
					state = -1;
					index = 0;
					break;
				case 1:
					state = -1;
					index++;
					break;
				default:
					return false;
				}
				// Count and the indexer are read afresh on each call, so entries changed between
				// calls shift what is seen instead of making a List enumerator throw. For example,
				// with entries visible, hidden, visible: the first call yields index 0. The second
				// starts at 1, skips it and yields index 2. The third starts at 3 and returns
				// false.
				while (index < Owner.StateEntries.Count)
				{
					if (Owner.StateEntries[index].IsVisible)
					{
						StateMapEntry entry = Owner.StateEntries[index];
						current = entry;
						state = 1;
						return true;
					}
					index++;
				}
				return false;
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			[DebuggerHidden]
			IEnumerator<StateMapEntry> IEnumerable<StateMapEntry>.GetEnumerator()
			{
				ComponentTraversal.StateEntryEnumerator enumerator;
				if (state == -2 && threadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new ComponentTraversal.StateEntryEnumerator(0);
					enumerator.Owner = Owner;
				}
				return enumerator;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<StateMapEntry>)this).GetEnumerator();
			}
		}

		/// <summary>
		/// Yields every component whose IsSelected is true, walking
		/// ComponentManifest.ComponentGroups in order and each group's Components in order.
		/// </summary>
		internal sealed class ComponentEnumerator : IEnumerable, IEnumerator, IDisposable, IEnumerable<Component>, IEnumerator<Component>
		{
			private int state;

			private Component current;

			private int threadId;

			public ComponentTraversal Owner;

			private List<ComponentGroup>.Enumerator groupEnumerator;

			private List<Component>.Enumerator componentEnumerator;

			Component IEnumerator<Component>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			[DebuggerHidden]
			public ComponentEnumerator(int initialState)
			{
				state = initialState;
				threadId = Environment.CurrentManagedThreadId;
			}

			/// <summary>
			/// States -4 and 1 hold both list enumerators, and -3 holds only the group one. The
			/// inner enumerator is released first, and the finally releases the outer one even if
			/// the inner disposal throws. Disposal leaves state at -1, so later MoveNext calls
			/// return false.
			/// </summary>
			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				int num = state;
				if (num == -4 || num == -3 || num == 1)
				{
					try
					{
						if (num == -4 || num == 1)
						{
							DisposeComponentEnumerator();
						}
					}
					finally
					{
						DisposeGroupEnumerator();
					}
				}
			}

			bool IEnumerator.MoveNext()
			{
				bool completed = false;
				try
				{
					switch (state)
					{
					case 0:
						// Kept at -1 while the group enumerator is fetched, so if fetching throws,
						// Dispose finds nothing held.
						state = -1;
						groupEnumerator = Owner.ComponentManifest.ComponentGroups.GetEnumerator();
						state = -3;
						break;
					case 1:
						state = -4;
						break;
					default:
						completed = true;
						return false;
					}
					// Each round first drains the current group's components and then advances to
					// the next group. Resuming from state 1 re-enters the inner loop with the same
					// componentEnumerator.
					while (true)
					{
						if (state == -4)
						{
							while (componentEnumerator.MoveNext())
							{
								Component component = componentEnumerator.Current;
								if (component.IsSelected)
								{
									current = component;
									state = 1;
									completed = true;
									return true;
								}
							}
							// DisposeComponentEnumerator sets state to -3, recording that only the
							// group enumerator is still open.
							DisposeComponentEnumerator();
							componentEnumerator = default(List<Component>.Enumerator);
						}
						if (!groupEnumerator.MoveNext())
						{
							break;
						}
						ComponentGroup group = groupEnumerator.Current;
						componentEnumerator = group.Components.GetEnumerator();
						state = -4;
					}
					DisposeGroupEnumerator();
					groupEnumerator = default(List<ComponentGroup>.Enumerator);
					completed = true;
					return false;
				}
				finally
				{
					if (!completed)
					{
						((IDisposable)this).Dispose();
					}
				}
			}

			private void DisposeGroupEnumerator()
			{
				state = -1;
				groupEnumerator.Dispose();
			}

			private void DisposeComponentEnumerator()
			{
				state = -3;
				componentEnumerator.Dispose();
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			[DebuggerHidden]
			IEnumerator<Component> IEnumerable<Component>.GetEnumerator()
			{
				ComponentTraversal.ComponentEnumerator enumerator;
				if (state == -2 && threadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new ComponentTraversal.ComponentEnumerator(0);
					enumerator.Owner = Owner;
				}
				return enumerator;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<Component>)this).GetEnumerator();
			}
		}

		/// <summary>
		/// Yields components whose Status ranks below ComponentStatus.Installed. In groups without
		/// state associations every such component qualifies; in groups with them, only components
		/// whose IsSelected is true.
		/// </summary>
		internal sealed class ComponentStatusEnumerator : IEnumerable, IEnumerator, IDisposable, IEnumerable<Component>, IEnumerator<Component>
		{
			private int state;

			private Component current;

			private int threadId;

			public ComponentTraversal Owner;

			/// <summary>
			/// The group being walked, kept so that HasStateAssociations can be checked for each of
			/// its components; null between groups.
			/// </summary>
			private ComponentGroup group;

			private Component component;

			private List<ComponentGroup>.Enumerator groupEnumerator;

			private List<Component>.Enumerator componentEnumerator;

			Component IEnumerator<Component>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}

			[DebuggerHidden]
			public ComponentStatusEnumerator(int initialState)
			{
				state = initialState;
				threadId = Environment.CurrentManagedThreadId;
			}

			/// <summary>
			/// Same release order as ComponentEnumerator, with state 2 also counted as holding the
			/// inner enumerator.
			/// </summary>
			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				int num = state;
				if (num != -3 && num != -4 && num != 1 && num != 2)
				{
					return;
				}
				try
				{
					if (num == -4 || num == 1 || num == 2)
					{
						DisposeComponentEnumerator();
					}
				}
				finally
				{
					DisposeGroupEnumerator();
				}
			}

			bool IEnumerator.MoveNext()
			{
				bool completed = false;
				try
				{
					switch (state)
					{
					case 0:
						state = -1;
						groupEnumerator = Owner.ComponentManifest.ComponentGroups.GetEnumerator();
						state = -3;
						break;
					case 1:
					case 2:
						// Both suspended states resume the inner loop the same way; 2 and 1 only
						// record which rule let the last component through.
						state = -4;
						component = null;
						break;
					default:
						completed = true;
						return false;
					}
					while (true)
					{
						if (state == -4)
						{
							while (componentEnumerator.MoveNext())
							{
								component = componentEnumerator.Current;
								// Relies on the enum's numeric order: any status whose value is
								// below Installed qualifies.
								if (component.Status < ComponentStatus.Installed)
								{
									if (!group.HasStateAssociations)
									{
										current = component;
										state = 2;
										completed = true;
										return true;
									}
									if (component.IsSelected)
									{
										current = component;
										state = 1;
										completed = true;
										return true;
									}
								}
								component = null;
							}
							DisposeComponentEnumerator();
							componentEnumerator = default(List<Component>.Enumerator);
							group = null;
						}
						if (!groupEnumerator.MoveNext())
						{
							break;
						}
						group = groupEnumerator.Current;
						componentEnumerator = group.Components.GetEnumerator();
						state = -4;
					}
					DisposeGroupEnumerator();
					groupEnumerator = default(List<ComponentGroup>.Enumerator);
					completed = true;
					return false;
				}
				finally
				{
					if (!completed)
					{
						((IDisposable)this).Dispose();
					}
				}
			}

			private void DisposeGroupEnumerator()
			{
				state = -1;
				groupEnumerator.Dispose();
			}

			private void DisposeComponentEnumerator()
			{
				state = -3;
				componentEnumerator.Dispose();
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			[DebuggerHidden]
			IEnumerator<Component> IEnumerable<Component>.GetEnumerator()
			{
				ComponentTraversal.ComponentStatusEnumerator enumerator;
				if (state == -2 && threadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new ComponentTraversal.ComponentStatusEnumerator(0);
					enumerator.Owner = Owner;
				}
				return enumerator;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<Component>)this).GetEnumerator();
			}
		}
	}

	/// <summary>
	/// Holds the current DataUpdateManager and exposes its manifest.
	/// </summary>
	internal class SessionState
	{
		private DataUpdateManager context;

		public DataUpdateManager Context
		{
			get
			{
				return context;
			}
			set
			{
				context = value;
			}
		}

		/// <summary>
		/// Reads through Context on every access, so it reflects whichever manager was assigned
		/// last.
		/// </summary>
		public Manifest CurrentManifest
		{
			get
			{
				return Context.Manifest;
			}
		}
	}

	/// <summary>
	/// Reports corrupted resource files through modal dialogs and offers to call
	/// AppServices.AppSettings.Launch.
	/// </summary>
	[Serializable]
	internal sealed class CorruptedResourceWarner
	{
		/// <summary>
		/// Single shared instance; the class has no instance fields.
		/// </summary>
		public static readonly ComponentCatalog.CorruptedResourceWarner Instance = new ComponentCatalog.CorruptedResourceWarner();

		public static Action Callback;

		/// <summary>
		/// Logs the count from FileResource.CorruptedResourceFiles, shows one of two messages
		/// depending on whether that count is zero, then asks a yes/no question. Only a Yes answer
		/// calls AppServices.AppSettings.Launch. Each dialog is modal, so the steps run strictly in
		/// sequence.
		/// </summary>
		internal void WarnCorruptedResources()
		{
			Log.Warn(StringTable.Lookup(183214), FileResource.CorruptedResourceFiles.Count);
			if (FileResource.CorruptedResourceFiles.Count != 0)
			{
				// The count is placed between two looked-up text fragments to form the message.
				iMessageBox.ShowModal(null, StringTable.Lookup(182790) + FileResource.CorruptedResourceFiles.Count + StringTable.Lookup(182811), StringTable.Lookup(182900), iMessageBox.Buttons.OK);
			}
			else
			{
				iMessageBox.ShowModal(null, StringTable.Lookup(183181), StringTable.Lookup(182828), iMessageBox.Buttons.OK);
			}
			if (iMessageBox.ShowModal(null, StringTable.Lookup(182859), StringTable.Lookup(182939), iMessageBox.Buttons.YesNo, StringTable.Lookup(114520), StringTable.Lookup(2132)) == iDialogResult.Yes)
			{
				AppServices.AppSettings.Launch(StringTable.Lookup(183026));
			}
		}
	}
}
