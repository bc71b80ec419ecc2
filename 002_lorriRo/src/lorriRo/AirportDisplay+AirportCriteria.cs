/*
 * Helpers for the airport criteria struct turn a runway's scaled dx/dy vector into a short
 * screen-space tick and project coordinates to points, while tracking the largest squared
 * distance. They also set the struct's boolean flags from fuel and runway-surface data, and two
 * enumerators yield the criteria's fixed label pairs followed by rows from extraLabelCache.
 * LabelPair packs two small points into four signed bytes. A search dialog writes four airport
 * filter switches into Filter from toggle buttons and saves app state only when the stored filter
 * flags change. A part of the airport marker control adds a factory, a vertical-centre helper and
 * shared icon fields.
 */
using lorriRo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using lorriRo.Data;
using lorriRo.Properties;
using static lorriRo.NavDB;
using static lorriRo.NavDB.Find;


	internal partial class AirportDisplay : FormBase, IDisposable, IForm, IAirportView
	{
		public partial struct AirportCriteria
		{
			/// <summary>
			/// Scales the vector, negates dy so that a positive dy points up where screen Y grows
			/// downward, and then steps one pixel past that point along each axis that carries at
			/// least half the other's length. The end point goes one step further on that axis, or
			/// two steps if it is the strictly longer axis. For example, dx=10, dy=4, scale 1 gives
			/// start (11,-4) and end (13,-4), and dx=dy=5 gives start (6,-6) and end (7,-7). A zero
			/// vector leaves both points at (0,0).
			/// </summary>
			private static void ComputeRunwayEnds(int dx, int dy, double scale, out Point start, out Point end)
			{
				dx = (int)Math.Round((double)dx * scale);
				dy = (int)Math.Round((double)dy * scale);
				start = new Point(dx, -dy);
				// end is copied before either axis steps, so an axis that is skipped leaves end
				// equal to start on that axis.
				end = start;
				int absX = Math.Abs(dx);
				int absY = Math.Abs(dy);
				if (absX > (absY >> 1))
				{
					int stepX = Math.Sign(dx);
					start.X += stepX;
					if (absX > absY)
					{
						end.X = start.X + 2 * stepX;
					}
					else
					{
						end.X = start.X + stepX;
					}
				}
				if (absY > (absX >> 1))
				{
					int stepY = -Math.Sign(dy);
					start.Y += stepY;
					if (absY > absX)
					{
						end.Y = start.Y + 2 * stepY;
					}
					else
					{
						end.Y = start.Y + stepY;
					}
				}
			}

			/// <summary>
			/// Divides both base-unit values by 8 with an arithmetic shift, which rounds negative
			/// values toward negative infinity. maxDistanceSquared is raised only when this point
			/// lies farther from the origin, so the caller must seed it before the first call, for
			/// example with 0.
			/// </summary>
			private static Point ProjectCoordinate(Coordinate value, ref int maxDistanceSquared)
			{
				Point first = new Point(value.Longitude.BaseUnits >> 3, value.Latitude.BaseUnits >> 3);
				int distanceSquared = first.X * first.X + first.Y * first.Y;
				if (distanceSquared > maxDistanceSquared)
				{
					maxDistanceSquared = distanceSquared;
				}
				return first;
			}

			/// <summary>
			/// Does nothing unless the fuel type is known, so all three flags keep their earlier
			/// values otherwise. HasAvionics becomes true if any of the 100, 100LL or 115 grades is
			/// present, HasCustoms becomes true if any of the five jet grades is present, and
			/// IsMilitary is true when either of them is.
			/// </summary>
			private void SetFuelFlags(Airport.Details value)
			{
				if (value.FuelInfo != Airport.Fuel_Info.HasFuel_TypeKnown)
				{
					return;
				}
				if (!value.HasFuelGrade100 && !value.HasFuelGrade100LL && !value.HasFuelGrade115)
				{
					this.HasAvionics = false;
				}
				else
				{
					this.HasAvionics = true;
				}
				if (!value.HasJetA && !value.HasJetA1 && !value.HasJetA1Plus && !value.HasJetB && !value.HasJetBPlus)
				{
					this.HasCustoms = false;
				}
				else
				{
					this.HasCustoms = true;
				}
				bool flag = this.HasAvionics || this.HasCustoms;
				this.IsMilitary = flag;
			}

			/// <summary>
			/// Each runway contributes both of its surface types. Flags are only ever set to true
			/// here, never cleared, so the result is the union over all runways.
			/// </summary>
			private void ApplyRunwaySurfaces(Airport.Details value)
			{
				using (List<AirportRunway>.Enumerator enumerator = value.Runways.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						AirportRunway current = enumerator.Current;
						this.MarkSurfaceClass(current.SurfaceType1);
						this.MarkSurfaceClass(current.SurfaceType2);
					}
				}
			}

			/// <summary>
			/// Maps the surface class to a flag: Hard and any unlisted class set HasHardSurface,
			/// Soft sets HasFuelAvailable, Water sets HasServices, and Frozen sets HasLandingFee.
			/// </summary>
			private void MarkSurfaceClass(Airport.Surface_Type value)
			{
				Airport.Surface_Class runwaySurfaceClass = AirportRunway.GetRunwaySurfaceClass(value);
				switch (runwaySurfaceClass)
				{
				case Airport.Surface_Class.Hard:
					this.HasHardSurface = true;
					return;
				case Airport.Surface_Class.Soft:
					this.HasFuelAvailable = true;
					return;
				case Airport.Surface_Class.Water:
					this.HasServices = true;
					return;
				case Airport.Surface_Class.Frozen:
					this.HasLandingFee = true;
					return;
				default:
					this.HasHardSurface = true;
					return;
				}
			}

			/// <summary>
			/// A hand-written iterator that yields labels A, C and E. Then, only when
			/// HasRunwayGeometry is true, it yields column 0 of the extra labels kept for
			/// Identifier. States: -2 means not yet enumerated, 0 to 3 are the fixed yields, 4
			/// means inside the table, and -1 means finished or running.
			/// </summary>
			internal sealed class LabelEnumerator : IEnumerator, IDisposable, IEnumerable, IEnumerable<AirportDisplay.LabelPair>, IEnumerator<AirportDisplay.LabelPair>
			{
				[DebuggerHidden]
				public LabelEnumerator(int state)
				{
					this.state = state;
					this.initialThreadId = Environment.CurrentManagedThreadId;
				}

				[DebuggerHidden]
				void IDisposable.Dispose()
				{
				}

				/// <summary>
				/// Each step sets state to -1 before computing the next value, so the enumerator
				/// reads as finished until the new state is stored. State 4 advances index and then
				/// falls through to the same bounds check used for the first table row.
				/// </summary>
				bool IEnumerator.MoveNext()
				{
					switch (this.state)
					{
					case 0:
						this.state = -1;
						this.current = this.criteria.RunwayLabelA;
						this.state = 1;
						return true;
					case 1:
						this.state = -1;
						this.current = this.criteria.RunwayLabelC;
						this.state = 2;
						return true;
					case 2:
						this.state = -1;
						this.current = this.criteria.RunwayLabelE;
						this.state = 3;
						return true;
					case 3:
						this.state = -1;
						// Without extra labels, enumeration stops after the three fixed labels
						// and the table is never read.
						if (!this.criteria.HasRunwayGeometry)
						{
							return false;
						}
						// The extra labels were cached under Identifier when the criteria were built.
						this.pairs = AirportDisplay.AirportCriteria.extraLabelCache[this.criteria.Identifier];
						this.index = 0;
						break;
					case 4:
						this.state = -1;
						this.index++;
						break;
					default:
						return false;
					}
					// Once the rows run out, pairs is released and state stays -1, so any later
					// MoveNext returns false at the default case.
					if (this.index < this.pairs.GetLength(0))
					{
						this.current = this.pairs[this.index, 0];
						this.state = 4;
						return true;
					}
					this.pairs = null;
					return false;
				}

				AirportDisplay.LabelPair IEnumerator<AirportDisplay.LabelPair>.Current
				{
					[DebuggerHidden]
					get
					{
						return this.current;
					}
				}

				[DebuggerHidden]
				void IEnumerator.Reset()
				{
					throw new NotSupportedException();
				}

				object IEnumerator.Current
				{
					[DebuggerHidden]
					get
					{
						return this.current;
					}
				}

				[DebuggerHidden]
				IEnumerator<AirportDisplay.LabelPair> IEnumerable<AirportDisplay.LabelPair>.GetEnumerator()
				{
					AirportDisplay.AirportCriteria.LabelEnumerator result;
					// The object is reused as its own enumerator only on the first request made
					// from the creating thread while it is still in state -2. Any other request
					// gets a fresh instance starting at state 0.
					if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
					{
						this.state = 0;
						result = this;
					}
					else
					{
						result = new AirportDisplay.AirportCriteria.LabelEnumerator(0);
					}
					// Because AirportCriteria is a struct, the enumerator works on a copy of
					// Criteria taken at this moment, so later changes to the source do not affect
					// a running enumeration.
					result.criteria = this.Criteria;
					return result;
				}

				[DebuggerHidden]
				IEnumerator IEnumerable.GetEnumerator()
				{
					return ((IEnumerable<AirportDisplay.LabelPair>)this).GetEnumerator();
				}

				private int state;

				private AirportDisplay.LabelPair current;

				private int initialThreadId;

				/// <summary>
				/// This is the working copy read by MoveNext. It is filled from Criteria when
				/// GetEnumerator runs.
				/// </summary>
				public AirportDisplay.AirportCriteria criteria;

				/// <summary>
				/// The creator sets this before enumeration starts. It is copied into criteria by
				/// GetEnumerator.
				/// </summary>
				public AirportDisplay.AirportCriteria Criteria;

				private AirportDisplay.LabelPair[,] pairs;

				private int index;
			}

			/// <summary>
			/// This mirrors LabelEnumerator but yields labels B, D and F, then column 1 of the same
			/// cached row. The two enumerators together produce the two ends of each label pair.
			/// </summary>
			internal sealed class RunwayLabelEnumerator : IEnumerator, IDisposable, IEnumerable, IEnumerable<AirportDisplay.LabelPair>, IEnumerator<AirportDisplay.LabelPair>
			{
				[DebuggerHidden]
				public RunwayLabelEnumerator(int state)
				{
					this.state = state;
					this.initialThreadId = Environment.CurrentManagedThreadId;
				}

				[DebuggerHidden]
				void IDisposable.Dispose()
				{
				}

				bool IEnumerator.MoveNext()
				{
					switch (this.state)
					{
					case 0:
						this.state = -1;
						this.current = this.criteria.RunwayLabelB;
						this.state = 1;
						return true;
					case 1:
						this.state = -1;
						this.current = this.criteria.RunwayLabelD;
						this.state = 2;
						return true;
					case 2:
						this.state = -1;
						this.current = this.criteria.RunwayLabelF;
						this.state = 3;
						return true;
					case 3:
						this.state = -1;
						if (!this.criteria.HasRunwayGeometry)
						{
							return false;
						}
						this.pairs = AirportDisplay.AirportCriteria.extraLabelCache[this.criteria.Identifier];
						this.index = 0;
						break;
					case 4:
						this.state = -1;
						this.index++;
						break;
					default:
						return false;
					}
					// Column 1 of each row pairs with column 0, which LabelEnumerator yields for
					// the same index.
					if (this.index < this.pairs.GetLength(0))
					{
						this.current = this.pairs[this.index, 1];
						this.state = 4;
						return true;
					}
					this.pairs = null;
					return false;
				}

				AirportDisplay.LabelPair IEnumerator<AirportDisplay.LabelPair>.Current
				{
					[DebuggerHidden]
					get
					{
						return this.current;
					}
				}

				[DebuggerHidden]
				void IEnumerator.Reset()
				{
					throw new NotSupportedException();
				}

				object IEnumerator.Current
				{
					[DebuggerHidden]
					get
					{
						return this.current;
					}
				}

				[DebuggerHidden]
				IEnumerator<AirportDisplay.LabelPair> IEnumerable<AirportDisplay.LabelPair>.GetEnumerator()
				{
					AirportDisplay.AirportCriteria.RunwayLabelEnumerator result;
					if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
					{
						this.state = 0;
						result = this;
					}
					else
					{
						result = new AirportDisplay.AirportCriteria.RunwayLabelEnumerator(0);
					}
					result.criteria = this.Criteria;
					return result;
				}

				[DebuggerHidden]
				IEnumerator IEnumerable.GetEnumerator()
				{
					return ((IEnumerable<AirportDisplay.LabelPair>)this).GetEnumerator();
				}

				private int state;

				private AirportDisplay.LabelPair current;

				private int initialThreadId;

				public AirportDisplay.AirportCriteria criteria;

				public AirportDisplay.AirportCriteria Criteria;

				private AirportDisplay.LabelPair[,] pairs;

				private int index;
			}
		}

		/// <summary>
		/// X and Y hold the first point and Width and Height hold the second, each stored in a
		/// signed byte.
		/// </summary>
		public struct LabelPair
		{
			public sbyte X;

			public sbyte Y;

			public sbyte Width;

			public sbyte Height;

			public bool IsZero
			{
				get
				{
					// This is true only when all four bytes are zero, so a pair whose first point
					// is at the origin but whose second point is not still counts as non-zero.
					return this.X == 0 && this.Y == 0 && this.Width == 0 && this.Height == 0;
				}
			}

			public LabelPair(Point p1, Point p2) : this(p1.X, p1.Y, p2.X, p2.Y)
			{
			}

			/// <summary>
			/// The int-to-sbyte casts keep only the low 8 bits in the default unchecked context, so
			/// 200 is stored as -56.
			/// </summary>
			public LabelPair(int x1, int y1, int x2, int y2)
			{
				this.X = (sbyte)x1;
				this.Y = (sbyte)y1;
				this.Width = (sbyte)x2;
				this.Height = (sbyte)y2;
			}
		}

		private struct PointPair
		{
			public PointPair(Point from, Point to)
			{
				this.Start = from;
				this.End = to;
			}

			public Point Start;

			public Point End;
		}

		public class AirportSearchDialog : FormBase
		{
			/// <summary>
			/// AirportSearchFilterFlags is captured first so that the four Filter writes can be
			/// compared against it afterwards. The method returns true, and saves state, only when
			/// the flags value differs after the writes.
			/// </summary>
			private bool ApplyFilters()
			{
				int airportSearchFilterFlags = AppState.StateStore.AirportSearchFilterFlags;
				Filter.FilterAirportsByRunwayLengthType = this.runwayLengthCheck.IsChecked;
				Filter.FilterAirportsByFuel = this.fuelCheck.IsChecked;
				Filter.FilterAirportsByLightedRunway = this.lightedRunwayCheck.IsChecked;
				Filter.FilterAirportsByHasPlates = this.platesCheck.IsChecked;
				// When all four toggles are off, the result type is forced to all airports.
				if (!this.runwayLengthCheck.IsChecked && !this.fuelCheck.IsChecked && !this.platesCheck.IsChecked && !this.lightedRunwayCheck.IsChecked)
				{
					Filter.ResultsType = ResultsType.AllAirports;
				}
				if (AppState.StateStore.AirportSearchFilterFlags != airportSearchFilterFlags)
				{
					AppState.StateStore.SaveIfNeeded(true);
					return true;
				}
				return false;
			}

			public AirportSearchDialog(Point p) : base()
			{
				this.location = p;
				this.BuildLayout();
			}

			/// <summary>
			/// Lays out a 420x220 form with four toggle rows, each 44 pixels high. The first row
			/// spans up to the profile image at Width-70, and the other three stop 110 pixels short
			/// of the right edge. The search button ends up at Height-60, because its top is
			/// Height-2*50-20 plus 50+10. FinishLayout runs last, after every control has been
			/// added.
			/// </summary>
			private void BuildLayout()
			{
				this.TopMost = true;
				this.HeaderHeight -= 5;
				Point point = this.location;
				this.AddFormBase(point.X, point.Y, 420, 220, StringTable.Lookup(159342));
				ContentCanvas.BackColor = (iColor)Resources.oam.ActiveColor;
				int margin = 5;
				int left = margin - 5;
				int top = TitleBar.Bottom;
				_ = FontScaling.Font14Bold;
				int rowHeight = 44;
				int rowStep = rowHeight;
				int checkWidth = this.Width - margin - 110;
				Bitmap image = AppState.IsNightMode ? Resources.oax : Resources.oaw;
				this.runwayLengthCheck = this.CreateFilterCheck(this, StringTable.Lookup(159301), new Rectangle(left, top, this.Width - 70 - margin, rowHeight), Filter.FilterAirportsByRunwayLengthType);
				// This call must come after runwayLengthCheck is created, because it writes that
				// control's Text.
				this.UpdateAircraftLabel();
				ImageLayer2 profileImage = this.AddControl<ImageLayer2>(new ImageLayer2(new Rectangle(this.Width - 70, top, image.Width, image.Height), null));
				profileImage.ImageBitmap = image;
				profileImage.IsActive = true;
				profileImage.Click += new Action<ControlBase, Point>(this.OnHelpClicked);
				top += rowStep;
				this.fuelCheck = this.CreateFilterCheck(this, StringTable.Lookup(159423), new Rectangle(left, top, checkWidth, rowHeight), Filter.FilterAirportsByFuel);
				top += rowStep;
				this.lightedRunwayCheck = this.CreateFilterCheck(this, StringTable.Lookup(159407), new Rectangle(left, top, checkWidth, rowHeight), Filter.FilterAirportsByLightedRunway);
				top += rowStep;
				this.platesCheck = this.CreateFilterCheck(this, StringTable.Lookup(159392), new Rectangle(left, top, checkWidth, rowHeight), Filter.FilterAirportsByHasPlates);
				int buttonLeft = this.Width - 100;
				int buttonHeight = 50;
				top = this.Height - 2 * buttonHeight - 20;
				top += buttonHeight + 10;
				PushButton searchButton = this.AddControl<PushButton>(new PushButton(StringTable.Lookup(1722), new Rectangle(buttonLeft, top, 90, buttonHeight), null));
				searchButton.Highlighted = true;
				searchButton.Click += new Action<ControlBase, Point>(this.OnSearchClicked);
				// Font sizes are equalised only after all four toggles exist.
				ControlBase.EqualizeFontSizes(new ControlBase[] { this.fuelCheck, this.platesCheck, this.lightedRunwayCheck, this.runwayLengthCheck });
				base.FinishLayout();
			}

			/// <summary>
			/// Without a current profile that has a non-empty AircraftID, string 159374 is used.
			/// Otherwise the ID is placed between two copies of string 43839. Either way the text
			/// is prefixed with string 159386.
			/// </summary>
			private void UpdateAircraftLabel()
			{
				string text = StringTable.Lookup(159374);
				if (AircraftProfile.Current != null && !string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
				{
					text = StringTable.Lookup(43839) + AircraftProfile.Current.AircraftID + StringTable.Lookup(43839);
				}
				this.runwayLengthCheck.Text = StringTable.Lookup(159386) + text;
			}

			private ToggleImageButton CreateFilterCheck(Container2 container, string text, Rectangle r, bool value)
			{
				ToggleImageButton result = container.AddControl<ToggleImageButton>(new ToggleImageButton(text, r));
				// Only a true value is written, so for false the toggle keeps whatever default its
				// constructor gives.
				if (value)
				{
					result.IsChecked = value;
				}
				return result;
			}

			private void OnCancelClicked(ControlBase owner, Point pt)
			{
				this.DialogResult = iDialogResult.Cancel;
				this.Close();
			}

			/// <summary>
			/// The dialog reports OK only when the filter flags actually changed. Pressing search
			/// with nothing changed closes it with Cancel.
			/// </summary>
			private void OnSearchClicked(ControlBase owner, Point pt)
			{
				this.DialogResult = this.ApplyFilters() ? iDialogResult.OK : iDialogResult.Cancel;
				this.Close();
			}

			/// <summary>
			/// After the profile dialog returns, the runway label is rebuilt from the possibly new
			/// profile and TopMost is set again.
			/// </summary>
			private void OnHelpClicked(ControlBase owner, Point pt)
			{
				AircraftProfileForm.ShowProfileDialog(this, false);
				this.UpdateAircraftLabel();
				this.TopMost = true;
			}

			private ToggleImageButton runwayLengthCheck;

			private ToggleImageButton lightedRunwayCheck;

			private ToggleImageButton fuelCheck;

			private ToggleImageButton platesCheck;

			private Point location;
		}

		// AirportMarker's other fields are declared in AirportDisplay.AirportMarker*.cs; this part repeated them.
		public partial class AirportMarker : ControlBase
		{
			public static AirportDisplay.AirportMarker Create(GeoSearchable geoSearchable, int x)
			{
				return new AirportDisplay.AirportMarker(geoSearchable, x);
			}

			/// <summary>
			/// Uses a shift to halve Height, which rounds down: Top 10 and Height 31 give 25.
			/// </summary>
			public int CenterY
			{
				get
				{
					return this.Top + (this.Height >> 1);
				}
			}

			private LabelLayer weatherButton;

			private GeoSearchable searchable;

			/// <summary>
			/// The plain, light and heavy icons and their Alt variants are static, so every marker
			/// shares the same six bitmaps.
			/// </summary>
			private static AlphaBitmap plainIcon;

			private static AlphaBitmap plainIconAlt;

			private static AlphaBitmap lightIcon;

			private static AlphaBitmap lightIconAlt;

			private static AlphaBitmap heavyIcon;

			private static AlphaBitmap heavyIconAlt;

			protected Time NextRefreshTime;

		}
	}
