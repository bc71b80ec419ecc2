/*
 * Produces the points of a turn as a hand-written iterator. It yields the start location first,
 * then one point for each arc increment after the first, then the final location. The state field
 * drives it: -2 means fresh, 0 means started, 1 means the start point was yielded, 2 means it is
 * inside the arc, 3 means the final point was yielded, and -1 means running or done. For example,
 * with four increments it yields the start, the points at indices 1 to 3, and the final location,
 * which is five coordinates in all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace lorriRo
{
    public partial class Waypoint
    {
        public partial class TurnInfo
        {
            /// <summary>
            /// Enumerates the start location, each arc increment on the arc, and the final location
            /// </summary>
            internal sealed partial class ArcCoordinateEnumerator : IDisposable, IEnumerator, IEnumerable, IEnumerable<Coordinate>, IEnumerator<Coordinate>
            {
                bool IEnumerator.MoveNext()
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // The angle begins perpendicular to the start course, minus 90 for a
                            // right turn and plus 90 for a left turn. It is advanced by one
                            // increment right away because the start point is yielded separately.
                            arcAngle = Angle.FromDegrees(Owner.StartCourse.Degrees + (Owner.IsRightTurn ? -90 : 90));
                            arcAngle.BaseUnits += Owner.ArcIncrement.BaseUnits;
                            current = Owner.StartLoc;
                            state = 1;
                            return true;
                        case 1:
                            state = -1;
                            arcIndex = 1;
                            break;
                        case 2:
                            state = -1;
                            arcIndex++;
                            break;
                        case 3:
                            state = -1;
                            return false;
                        default:
                            return false;
                    }

                    if (arcIndex < Owner.NumberOfIncrements)
                    {
                        // Fixed point: the trig value is shifted right by 9, multiplied by the
                        // scaled radius, then shifted right by 10. Cos moves latitude and sin
                        // moves longitude away from the center.
                        int cos = arcAngle.CosOf_s25() >> 9;
                        int latOffset = Owner.scaledRadiusLat * cos >> 10;
                        int sin = arcAngle.SinOf_s25() >> 9;
                        int lonOffset = Owner.scaledRadiusLon * sin >> 10;
                        Coordinate point = Owner.Center;
                        point.Latitude.BaseUnits += latOffset;
                        point.Longitude.BaseUnits += lonOffset;
                        arcAngle.BaseUnits += Owner.ArcIncrement.BaseUnits;
                        current = point;
                        state = 2;
                        return true;
                    }

                    // When no increments remain, arcPoint is yielded. With one or fewer
                    // increments, only the start and this final point appear.
                    current = arcPoint;
                    state = 3;
                    return true;
                }

                Coordinate IEnumerator<Coordinate>.Current
                {
                    [DebuggerHidden]
                    get
                    {
                        return current;
                    }
                }

                [DebuggerHidden]
                void IEnumerator.Reset()
                {
                    // Restarting is not supported; call GetEnumerator again to enumerate afresh.
                    throw new NotSupportedException();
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
                IEnumerator<Coordinate> IEnumerable<Coordinate>.GetEnumerator()
                {
                    ArcCoordinateEnumerator enumerator;
                    // This object is reused only for its first enumeration on the thread that
                    // created it. Any other call gets a fresh enumerator that shares Owner, so
                    // concurrent loops don't disturb each other.
                    if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                    {
                        state = 0;
                        enumerator = this;
                    }
                    else
                    {
                        enumerator = new ArcCoordinateEnumerator(0);
                        enumerator.Owner = Owner;
                    }
                    // FinalLocation is copied into arcPoint at the start of each enumeration.
                    enumerator.arcPoint = FinalLocation;
                    return enumerator;
                }

                [DebuggerHidden]
                IEnumerator IEnumerable.GetEnumerator()
                {
                    return ((IEnumerable<Coordinate>)this).GetEnumerator();
                }
            }
        }
    }
}
