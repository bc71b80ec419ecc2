/*
 * Sorts and collects search results. AlphaComparer orders results by code, then by type, with
 * runways first. ResultsList keeps real matches in its base list. It keeps NullResult placeholders
 * for codes that found nothing in a separate list, each tagged with the position it would take.
 * GetMultiEntryResults merges the two back into one ordered sequence, and VirtualCount and
 * RemoveLast work over that merged order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace lorriRo {
	public partial class NavDB {
        public abstract partial class GeoSearchable : IComparable, IComparable<GeoSearchable> {
            /// <summary>
            /// Codes are compared with the current-culture string comparison; only results whose
            /// codes are exactly equal reach the Equals and type checks.
            /// </summary>
            public class AlphaComparer<T> : IComparer<T> where T : GeoSearchable {
                /// <summary>
                /// Shared per-type instance, so callers can sort without creating a comparer; it is
                /// a public, writable static field.
                /// </summary>
                public static AlphaComparer<T> Instance = new GeoSearchable.AlphaComparer<T>();

                public int Compare( T g1, T g2 ) {
                    string s1 = g1.ObjectCode;
                    string s2 = g2.ObjectCode;
                    if ( s1 == s2 ) {
                        // Equal codes alone do not make two results equal; Equals returns 0, and
                        // otherwise the object types decide the relative order.
                        if ( g1.Equals( g2 ) )
                            return 0;

                        // If both sides are runways with the same code but are not Equal, the
                        // type comparison below returns 0, so the ordering stays consistent.
                        if ( g1.ObjectType == "Runway" && g2.ObjectType != "Runway" )
                            return -1;
                        if ( g2.ObjectType == "Runway" && g1.ObjectType != "Runway" )
                            return 1;

                        // Example: with equal codes, types "Airport" and "Navaid" fall through to
                        // here and sort as the two type strings do.
                        return g1.ObjectType.CompareTo( g2.ObjectType );
                    }
                    return s1.CompareTo( s2 );
                }
            }
            #region ResultsList
            /// <summary>
            /// Placeholder list nullResults is created on first use. In the merged "virtual" order,
            /// each placeholder sits at the VirtualIndex it was given and real items fill the
            /// remaining positions in list order.
            /// </summary>
            public class ResultsList : List<GeoSearchable> {
                List<NullResult> nullResults;

                public bool IsMultiEntry;

                public ResultsList() {
                }
                public ResultsList( int capacity )
                    : base( capacity ) {
                }

                /// <summary>
                /// Returns the last real result and ignores placeholders; returns null when the
                /// base list is empty.
                /// </summary>
                public GeoSearchable LastItem {
                    get {
                        if ( Count <= 0 )
                            return null;
                        return this[ Count - 1 ];
                    }
                }
                public override string ToString() {
                    return "Count=" + Count + ((nullResults != null) ? ",SparseCount=" + nullResults.Count : "") + " Results";
                }
                /// <summary>
                /// Hides List.Clear so that placeholders and the multi-entry flag are reset too; a
                /// call made through a List&lt;GeoSearchable&gt; reference runs only the base
                /// Clear.
                /// </summary>
                public new void Clear() {
                    base.Clear();
                    if ( nullResults != null )
                        nullResults.Clear();
                    IsMultiEntry = false;
                }
                /// <summary>
                /// Removes whatever sits last in the virtual order. Example: real A, a placeholder
                /// at 1, then real B gives VirtualCount 3. lastIndex 2 does not match the
                /// placeholder, so B goes; a second call sees lastIndex 1 and removes the
                /// placeholder.
                /// </summary>
                public void RemoveLast() {
                    int lastIndex = VirtualCount - 1;
                    if ( lastIndex < 0 )
                        return;
                    if ( nullResults != null && nullResults.Count > 0 ) {
                        // Only the newest placeholder can hold the last position, because
                        // placeholders are appended with rising indices.
                        int last = nullResults.Count - 1;
                        if ( nullResults[ last ].VirtualIndex == lastIndex ) {
                            nullResults.RemoveAt( last );
                            return;
                        }
                    }
                    RemoveAt( Count - 1 );
                }

                public int VirtualCount {
                    get {
                        return Count + ((nullResults != null) ? nullResults.Count : 0);
                    }
                }
                /// <summary>
                /// Appends a placeholder at the current end of the virtual order. The recorded
                /// indices stay correct only while real items are added and removed at the end.
                /// </summary>
                public void AddNullResult( string code ) {
                    NullResult nr;
                    if ( nullResults == null )
                        nullResults = new List<NullResult>();

		            int vi = Count + nullResults.Count;

		            nullResults.Add( nr = new NullResult( code, vi ) );
                }
                /// <summary>
                /// Walks each virtual position and yields the next placeholder if its index
                /// matches, else the next real item. Example: real [A, B] with a placeholder at 1
                /// yields A, the placeholder, then B.
                /// </summary>
                public IEnumerable<GeoSearchable> GetMultiEntryResults() {
                    if ( nullResults == null || nullResults.Count == 0 ) {
                        foreach ( GeoSearchable g in this )
                            yield return g;
                    } else {
                        int nullIndex = 0, listIndex = 0, virtualEnd = VirtualCount;

                        for ( int virtualIndex = 0; virtualIndex < virtualEnd; ++virtualIndex ) {
                            // nr becomes null once every placeholder has been yielded, so the
                            // remaining positions take real items.
                            NullResult nr = (nullIndex < nullResults.Count) ? nullResults[ nullIndex ] : null;

                            if ( nr != null && virtualIndex == nr.VirtualIndex ) {
                                ++nullIndex;
                                yield return nr;
                            } else
                                yield return this[ listIndex++ ];
                        }
                    }
                }
            }
            #endregion ResultsList
            #region NullResult
            /// <summary>
            /// Stands in for a searched code with no match: the code doubles as the name, the type
            /// is "Null", city and state are empty and the location is Coordinate.Null.
            /// </summary>
            public class NullResult : GeoSearchable {
                string code;
                int virtualIndex;

                public override string ObjectCode {
                    get {
                        return code;
                    }
                }
                public override bool ObjectCodeMatches( string code ) {
                    return this.code == code;
                }
                public override string ObjectName {
                    get {
                        return code;
                    }
                }
                public override bool ObjectNameMatches( string name ) {
                    return code == name;
                }
                public override string ObjectType {
                    get {
                        return "Null";
                    }
                }
                public override string ObjectCity {
                    get {
                        return "";
                    }
                }
                public override string ObjectState {
                    get {
                        return "";
                    }
                }
                public override Coordinate ObjectLocation {
                    get {
                        return Coordinate.Null;
                    }
                }
                public int VirtualIndex {
                    get {
                        return virtualIndex;
                    }
                    private set {
                        virtualIndex = value;
                    }
                }

                public NullResult( string code, int virtualIndex ) {
                    this.code = code;
                    VirtualIndex = virtualIndex;
                }
            }
            #endregion NullResult
        }
    }
}
