/*
 * Lists, filters and searches a controller's custom locations, and declares a dialog for them.
 * GetAllVisible walks the visible groups and can add a start location and the location in the
 * active editor. GetByLocation uses it or the full set, keeps entries within a radius and sorts
 * them by distance. GetByText matches names without regard to case and can limit matches to an
 * area. The dialog keeps a static instance, and its static opener closes any open editor and
 * earlier instance before showing a new modal one.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;

using static lorriRo.Utilities;

namespace lorriRo.Data
{
    public partial class CustomLocation : IBinSerializable, IComparable<CustomLocation>
    {
        // this class is used to manage a collection of custom locations (waypoints)
        public partial class Controller
        {
            /// <summary>
            /// Lazily yields one display name per entry of AllGroups, in list order.
            /// </summary>
            public IEnumerable<string> GroupsDisplayNames
            {
                get
                {
                    for (int i = 0; i < AllGroups.Count; i++)
                        yield return AllGroups[i].GetDisplayName();
                }
            }

            /// <summary>
            /// Yields the start location first when given, then waypoints of every visible group.
            /// </summary>
            public IEnumerable<CustomLocation> GetAllVisible(bool includeAll, CustomLocation StartLocation)
            {
                if (StartLocation != null)
                    yield return StartLocation;

                // When an editor is active, its edited copy is yielded and the stored original it
                // came from is skipped by reference, so the location appears once in its edited
                // form.
                if (includeAll && LocationEditor.ActiveEditor != null)
                {
                    yield return LocationEditor.ActiveEditor.EditedLocation;

                    CustomLocation excludedLocation = LocationEditor.ActiveEditor.existingLocation;
                    foreach (Group group in VisibleGroups)
                        foreach (CustomLocation waypoint in group.Locations)
                            if (!ReferenceEquals(waypoint, excludedLocation))
                                yield return waypoint;
                    // Stops here so the plain loop below does not yield the visible waypoints a
                    // second time.
                    yield break;
                }

                foreach (Group group in VisibleGroups)
                    foreach (CustomLocation waypoint in group.Locations)
                        yield return waypoint;
            }

            public List<SearchResult> GetByLocation(Coordinate searchPoint, Distance radius, int maxResults, bool onlyVisible)
            {
                // Points at bearings 0, 90, 180 and 270 degrees and the given radius span a
                // rectangle, used as a cheap pre-filter before the exact distance check.
                var boundingPolygon = new List<Coordinate>();
                boundingPolygon.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
                boundingPolygon.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
                boundingPolygon.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
                boundingPolygon.Add(Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));
                GeoRectangle boundingBox = new GeoRectangle(boundingPolygon);

                // The visible path passes false and null, so neither a start location nor editor
                // locations are searched.
                IEnumerable<CustomLocation> customLocationsToSearch = onlyVisible ? GetAllVisible(false, null) : All;
                List<SearchResult> queryResult = new List<SearchResult>();
                foreach (CustomLocation currentLocation in customLocationsToSearch)
                    if (boundingBox.ContainsCoord(currentLocation.Location))
                        if (Geo.FindDistance(currentLocation.Location, searchPoint, false) <= radius)
                        {
                            var searchResult = new SearchResult(currentLocation);
                            searchResult.DistanceDirectionTo = new DistanceBearing(currentLocation.Location, searchPoint);
                            queryResult.Add(searchResult);
                        }
                // Sorts nearest first: the comparer gives -1 when a is strictly nearer, 0 when
                // equal, 1 otherwise. For distances 2 and 5 it returns -1. Distances are
                // recomputed on each comparison.
                queryResult.Sort((a, b) =>
                {
                    var distanceA = Geo.FindDistance(a.ObjectLocation, searchPoint, false);
                    var distanceB = Geo.FindDistance(b.ObjectLocation, searchPoint, false);
                    return distanceA <= distanceB ? (distanceB <= distanceA ? 0 : -1) : 1;
                });
                // Zero or a negative value means no limit; with 10 results and a limit of 3, the 7
                // entries from index 3 on are removed.
                if (maxResults > 0 && queryResult.Count > maxResults)
                    queryResult.RemoveRange(maxResults, queryResult.Count - maxResults);
                return queryResult;
            }

            public List<SearchResult> GetByText(string text, GeoRectangle? searchArea)
            {
                // Both sides are upper-cased so matching ignores case; an empty text matches every
                // name.
                text = text.ToUpper();

                List<SearchResult> searchResult = new List<SearchResult>();
                foreach (CustomLocation location in All)
                    if (location.Name.ToUpper().Contains(text))
                        searchResult.Add(new SearchResult(location));

                // Walks backwards so RemoveAt does not shift entries not yet checked.
                if (searchArea != null)
                    for (int i = searchResult.Count - 1; i >= 0; i--)
                        if (!searchArea.Value.ContainsCoord(searchResult[i].ObjectLocation))
                            searchResult.RemoveAt(i);

                return searchResult;
            }
        }

        internal partial class LocationDialog : FormBase
        {
            private static LocationDialog instance;

            public LocationRecord SelectedGroup;
            private SelectableList<LocationRecord> LocationList;
            private PushButton AddButton;
            private PushButton EditButton;
            private PushButton MoreButton;
            private bool IsListEmpty;

            public static LocationDialog Instance
            {
                get { return instance; }
                private set { instance = value; }
            }

            /// <summary>
            /// The active editor is marked as not new before closing; then any earlier dialog is
            /// closed and a new modal one is shown without an owner.
            /// </summary>
            public static void ShowLocationDialog()
            {
                if (DataSession.ActiveEditor != null)
                {
                    DataSession.ActiveEditor.IsNewLocation = false;
                    DataSession.ActiveEditor.Close();
                }

                if (Instance != null)
                    Instance.Close();

                LocationDialog dialog = new LocationDialog(null);
                dialog.ShowDialog();
            }

            public LocationRecord Groups
            {
                // Returns the list's current selection, a single record.
                get { return LocationList.SelectedItem; }
            }

            private int selectedIndex = -1;

            /// <summary>
            /// Builds the controls through BuildLayout.
            /// </summary>
            public LocationDialog(IForm owner) : base(owner)
            {
                BuildLayout();
            }
        }
    }
}
