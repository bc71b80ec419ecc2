/*
 * Maps a state code to a display name and to a latitude/longitude bounding box, using parallel
 * 55-entry tables indexed by the code's numeric value. ResolveStateName turns a text id into a
 * StateCode and falls back to _None on failure before looking up the name. StatesContaining goes
 * the other way: it tests a coordinate against every box and yields the codes of the boxes that
 * contain it. AllStateCodes lists codes 0 through 54 in order, matching the length of both tables.
 */
using lorriRo;
using lorriRo.Updating;
using static lorriRo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class StateNames
{
    /// <summary>
    /// Position i holds the name for the StateCode whose numeric value is i. Inserting or removing
    /// an entry shifts every later name, so this table must stay aligned with StateBounds and with
    /// the 55 used by AllStateCodes.
    /// </summary>
    public static readonly string[] StateNames2 = new string[]
    {
        StringTable.Lookup(84082),
        StringTable.Lookup(88849),
        StringTable.Lookup(88841),
        StringTable.Lookup(88934),
        StringTable.Lookup(88859),
        StringTable.Lookup(88946),
        StringTable.Lookup(88957),
        StringTable.Lookup(88905),
        StringTable.Lookup(88996),
        StringTable.Lookup(88920),
        StringTable.Lookup(89020),
        StringTable.Lookup(88967),
        StringTable.Lookup(88978),
        StringTable.Lookup(89078),
        StringTable.Lookup(88988),
        StringTable.Lookup(89058),
        StringTable.Lookup(89070),
        StringTable.Lookup(89086),
        StringTable.Lookup(89032),
        StringTable.Lookup(89044),
        StringTable.Lookup(88630),
        StringTable.Lookup(88618),
        StringTable.Lookup(88609),
        StringTable.Lookup(88583),
        StringTable.Lookup(88592),
        StringTable.Lookup(88684),
        StringTable.Lookup(88605),
        StringTable.Lookup(88696),
        StringTable.Lookup(88719),
        StringTable.Lookup(88801),
        StringTable.Lookup(88643),
        StringTable.Lookup(88662),
        StringTable.Lookup(88743),
        StringTable.Lookup(88757),
        StringTable.Lookup(88652),
        StringTable.Lookup(88707),
        StringTable.Lookup(88817),
        StringTable.Lookup(88825),
        StringTable.Lookup(88773),
        StringTable.Lookup(83235),
        StringTable.Lookup(83251),
        StringTable.Lookup(83263),
        StringTable.Lookup(83215),
        StringTable.Lookup(83297),
        StringTable.Lookup(83313),
        StringTable.Lookup(83323),
        StringTable.Lookup(83265),
        StringTable.Lookup(83366),
        StringTable.Lookup(83284),
        StringTable.Lookup(83273),
        StringTable.Lookup(83375),
        StringTable.Lookup(83342),
        StringTable.Lookup(83389),
        StringTable.Lookup(83355),
        StringTable.Lookup(88783)
    };

    /// <summary>
    /// Never throws from parsing: a failed parse is logged and replaced by _None, so callers always
    /// get a name from the table. The final lookup can still fail if the parsed code falls outside
    /// the table.
    /// </summary>
    public static string ResolveStateName(string id)
    {
        var code = StateCode._None;

        try
        {
            // An id equal to this looked-up string is not parsed at all and resolves directly to
            // _None's name.
            if (id != StringTable.Lookup(29874))
                code = (StateCode)Enums.Parse(typeof(StateCode), id);
        }
        catch (Exception ex)
        {
            // Logs both the rejected id and the exception, then resets code so the lookup below
            // uses _None.
            Log.Error(StringTable.Lookup(84012), new object[] { id, ex });
            code = StateCode._None;
        }

        return GetStateName(code);
    }

    /// <summary>
    /// The code's numeric value, cast to byte, must be below 55, the table's length. A value
    /// outside that range throws instead of returning a name.
    /// </summary>
    public static string GetStateName(StateCode code)
    {
        return StateNames2[(byte)code];
    }

    /// <summary>
    /// Built once at type initialization by casting 0 through 54 to StateCode. It therefore
    /// includes the codes whose bounds and screen regions are empty. The list is a public mutable
    /// field, so any caller's changes are seen by all later readers.
    /// </summary>
    public static List<StateCode> AllStateCodes = Enumerable.Range(0, 55).Select(i => (StateCode)i).ToList();
}

internal static class StateGeometry
{
    /// <summary> From a LatLon get all states that match </summary>
    public static IEnumerable<StateCode> StatesContaining(Coordinate pos)
    {
        // Runs lazily, repeating this linear scan each time the result is enumerated. Codes come
        // out in ascending order, and a point can match several codes because some boxes overlap
        // or are identical. For example, entries 7, 20 and 41 share one box, so a point inside it
        // yields all three. A point inside no box yields an empty sequence.
        for (var i = 0; i < StateBounds.Length; ++i)
        {
            var rect = StateBounds[i];
            if (!rect.ContainsCoord(pos))
                continue;

            // The array index is the code, so StateBounds must stay in StateCode order.
            yield return (StateCode)i;
        }

        yield break;
    }

    /// <summary>
    /// Takes edges in west, south, east, north order but passes them to FromDegrees as south, west
    /// for one corner and north, east for the other. For example, Box(-88.46, 30.21, -84.85, 35.00)
    /// gives corners (30.21, -88.46) and (35.00, -84.85).
    /// </summary>
    private static GeoRectangle Box(double west, double south, double east, double north)
    {
        return new GeoRectangle(Coordinate.FromDegrees(south, west), Coordinate.FromDegrees(north, east));
    }

    /// <summary>
    /// Has 55 entries in StateCode order. Entries 0, 40, 48 and 54 are Box(0, 0, 0, 0), with both
    /// corners at the same point, and their screen regions in LayoutPlan are also zero-size.
    /// </summary>
    public static readonly GeoRectangle[] StateBounds = new GeoRectangle[]
    {
        Box(0, 0, 0, 0),
        Box(-180.00, 54.66, -130.00, 71.83),
        Box(-88.46, 30.21, -84.85, 35.00),
        Box(-94.70, 33.00, -89.68, 36.50),
        Box(-114.83, 31.33, -109.05, 37.00),
        Box(-124.40, 32.50, -114.13, 42.00),
        Box(-109.00, 37.00, -102.00, 41.00),
        Box(-73.73, 40.96, -68.95, 42.88),
        Box(-79.55, 37.88, -75.50, 39.83),
        Box(-79.55, 37.88, -75.50, 39.83),
        Box(-87.63, 24.50, -79.80, 31.00),
        Box(-85.88, 30.51, -81.00, 35.00),
        Box(-162.00, 18.91, -154.66, 29.00),
        Box(-96.51, 40.58, -89.08, 43.50),
        Box(-117.00, 43.00, -111.00, 49.00),
        Box(-91.30, 36.96, -87.50, 42.50),
        Box(-88.06, 37.78, -84.81, 41.76),
        Box(-102.01, 37.00, -94.63, 40.00),
        Box(-89.56, 36.50, -81.96, 39.15),
        Box(-94.00, 29.00, -89.00, 33.00),
        Box(-73.73, 40.96, -68.95, 42.88),
        Box(-79.55, 37.88, -75.50, 39.83),
        Box(-71.11, 43.06, -66.95, 47.63),
        Box(-90.51, 41.48, -82.43, 47.50),
        Box(-97.20, 43.56, -89.56, 49.38),
        Box(-95.70, 36.00, -89.10, 40.58),
        Box(-91.68, 30.21, -88.11, 35.00),
        Box(-116.03, 44.43, -104.03, 49.00),
        Box(-84.31, 33.83, -75.46, 36.58),
        Box(-104.00, 45.91, -97.00, 49.00),
        Box(-104.00, 40.00, -95.41, 43.00),
        Box(-73.43, 42.66, -70.61, 45.30),
        Box(-75.58, 38.91, -73.88, 41.35),
        Box(-109.00, 31.33, -103.00, 37.00),
        Box(-120.00, 35.00, -114.00, 42.00),
        Box(-79.75, 40.48, -71.78, 45.00),
        Box(-84.81, 38.45, -80.53, 41.96),
        Box(-103.00, 33.58, -94.48, 37.00),
        Box(-124.50, 42.00, -116.75, 46.25),
        Box(-80.51, 39.71, -74.71, 42.00),
        Box(0, 0, 0, 0),
        Box(-73.73, 40.96, -68.95, 42.88),
        Box(-83.33, 32.06, -78.00, 35.20),
        Box(-104.05, 42.48, -98.46, 45.93),
        Box(-90.46, 35.00, -81.61, 36.68),
        Box(-106.63, 25.83, -93.51, 36.50),
        Box(-114.00, 37.00, -109.00, 42.00),
        Box(-83.61, 36.51, -75.21, 39.61),
        Box(0, 0, 0, 0),
        Box(-73.43, 42.66, -70.61, 45.30),
        Box(-124.80, 45.53, -116.95, 49.00),
        Box(-92.90, 42.50, -86.81, 47.05),
        Box(-82.66, 37.16, -77.66, 40.66),
        Box(-111.05, 41.00, -104.05, 45.00),
        Box(0, 0, 0, 0)
    };
}
