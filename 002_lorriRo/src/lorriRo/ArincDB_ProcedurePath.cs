/*
 * Models a terminal procedure as a common path plus up to two layers of named transitions, and
 * lists the full paths that combining them gives. ProcedurePathSet looks up paths by String5 ID.
 * Procedure<T> keeps the transitions in two dictionaries created on demand. PathCount,
 * GetAllPathIDs, GetAllPaths and FirstPath all walk the same cross product, with the first
 * transition varying fastest, and build names joined by ArincDB.Suffix for GetPath to resolve.
 * OnReasonableAltitudeSet adjusts the entry altitude of a loaded arrival or approach. Abstract
 * members leave the insert index, path choice and loading to each procedure kind.
 */
namespace lorriRo
{
    using lorriRo.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public partial class ArincDB
    {
        public class ProcedurePathSet : Dictionary<String5, IProcedurePath>
        {
            /// <summary>
            /// Yields the stored paths lazily, so the dictionary must not change while the sequence
            /// is walked.
            /// </summary>
            public IEnumerable<IProcedurePath> GetAll()
            {
                foreach (var p in this.Values)
                    yield return p;
                yield break;
            }

            /// <summary>
            /// 根据路径ID获得路径
            /// </summary>
            /// <param name="pathID"></param>
            /// <returns></returns>
            public IProcedurePath Get(String5 pathID)
            {
                // Returns null when the ID is absent, where the indexer would throw.
                this.TryGetValue(pathID, out var result);
                return result;
            }
        }


        public abstract partial class Procedure<T> : IProcedure
            where T : ProcedureElement
        {
            public string PlateName { get; set; }

            /// <summary>
            /// 是否为空类型, 表示此种程序不需要做任何改变，使用它的场合为正常接近时
            /// </summary>
            public bool IsEmpty { get; set; }

            /// <summary>
            /// 程序图表, 适用于APP和ENROUTE
            /// </summary>
            public Charts.FileSet Plate { get; set; }

            private String5 airportCode;
            public String5 AirportId { get { return airportCode; } set { airportCode = value; } }

            /// <summary>
            /// 程序ID, 两种情况：
            /// 1. 机场程序的ID通常为： 跑道ID+程序代码(5位机场ID + R或RW + 跑道号 + 程序代码 + 程序代号); APP: APP/INST, 离场SID或STAR, 进近是APP或者在到离场程序代码后加2/3/4
            /// 2. 航路程序的ID通常为： 程序代码(6位机场ID + ENR + 程序代码 + 程序代号)
            /// </summary>
            public string ID { get; set; }

            public String5 CycleDate;

            /// <summary>
            /// Looks up this procedure's airport in the given flight plan by AirportId;
            /// OnReasonableAltitudeSet treats a null result as nothing to do.
            /// </summary>
            public Waypoint GetAirportWaypoint(FlightPlan fp) => fp.FindAirportWaypoint(AirportId.Value);

            /// <summary>
            /// For arrivals and approaches, raises the first waypoint's target altitude to that of
            /// the first real constrained waypoint, but only when that constraint is above the
            /// altitude set at the preceding takeoff location (or the route's first waypoint).
            /// Example: previous 5000 ft, constraint 8000 ft, first waypoint 6000 ft gives 8000 ft;
            /// a 4000 ft constraint changes nothing.
            /// </summary>
            public virtual void OnReasonableAltitudeSet(FlightPlan fp, ILoadedProcedure lp)
            {
                if (this.PlateType == Charts.Type.Departure)
                    return;

                if (lp == null || lp.Waypoints.Count < 2)
                    return;

                Altitude alt;
                Waypoint firstWaypoint;

                var aptWP = GetAirportWaypoint(fp);
                if (aptWP == null)
                    return;

                var prevWP = aptWP.PreviousTakeOffLocation;
                if (prevWP == null)
                    prevWP = fp.Route.FirstWaypoint;
                var prevAlt = prevWP._TargetAltitudeSet;
                Waypoint firstRealWP = null;
                // The first real waypoint is the first that is not a procedural runway, has a
                // procedure element with a positive default altitude, and has a valid target
                // altitude set.
                foreach (var wp in lp.Waypoints)
                {
                    if (!wp.IsProceduralRunway && wp.ProcedureElement != null)
                    {
                        alt = wp.ProcedureElement._DefaultAltitude;
                        if (alt.Feet > 0)
                        {
                            alt = wp._TargetAltitudeSet;
                            if (alt.IsValid)
                            {
                                firstRealWP = wp;
                                break;
                            }
                        }
                    }
                }

                if (firstRealWP == null)
                    return;

                if (!prevAlt.IsNull && firstRealWP._TargetAltitudeSet.Feet <= prevAlt.Feet)
                    return;

                firstWaypoint = lp.Waypoints[0];

                alt = firstWaypoint._TargetAltitudeSet;
                // Only raises: an existing first-waypoint target at or above the constraint is
                // kept.
                if (alt.IsNull || alt.Feet < firstRealWP._TargetAltitudeSet.Feet)
                    firstWaypoint.TargetAltitude = firstRealWP._TargetAltitudeSet;
            }

            /// <summary>
            /// Keyed by transition ID. Either may be null, which counts as one in PathCount, while
            /// an empty dictionary makes PathCount zero.
            /// </summary>
            public Dictionary<String5, ProcedurePath<T>> Transitions1;
            public Dictionary<String5, ProcedurePath<T>> Transitions2;
            public ProcedurePath<T> CommonPath;

            public AirportProcedures Procedures;

            /// <summary>
            /// Creates the dictionary on first use so it can be filled; until then the public field
            /// stays null.
            /// </summary>
            protected Dictionary<String5, ProcedurePath<T>> _GetTransitions1()
            {
                if (this.Transitions1 == null)
                {
                    this.Transitions1 = new Dictionary<String5, ProcedurePath<T>>();
                }
                return this.Transitions1;
            }

            protected Dictionary<String5, ProcedurePath<T>> _GetTransitions2()
            {
                if (this.Transitions2 == null)
                {
                    this.Transitions2 = new Dictionary<String5, ProcedurePath<T>>();
                }
                return this.Transitions2;
            }

            /// <summary>
            /// 优先第1转移中的第一个，如果第1转移不存在，则优先第2转移中的第一个，如果存在，则返回第1和第2转移的全路径,
            /// 如果都没有，则返回第一个转移项加可能的CommonPath，如果如果不存在转移，则返回CommonPath。
            /// 所有可能的返回都会有1个（不能同时为空）；只在没有转移的情况下返回CommonPath
            /// </summary>
            /// <returns></returns>
            public IProcedurePathSet FirstPath
            {
                get
                {
                    String5 t1 = new String5();

                    var count = this.PathCount;
                    // The body runs at most once. When PathCount is positive it returns the path
                    // whose name is the first key of each non-empty dictionary joined by
                    // ArincDB.Suffix, or the empty name if neither has keys. Only a PathCount of
                    // zero leads to CommonPath alone.
                    for (var index = 0; index < count; ++index)
                    {
                        string name = "";
                        if (this.Transitions1 != null && this.Transitions1.Count > 0)
                        {
                            name = this.Transitions1.Keys.First().Value;
                            if (this.Transitions2 != null && this.Transitions2.Count > 0)
                            {
                                t1 = this.Transitions2.Keys.First();
                                name += $"{ArincDB.Suffix}{t1.Value}";
                            }
                        }
                        else if (this.Transitions2 != null && this.Transitions2.Count > 0)
                        {
                            t1 = this.Transitions2.Keys.First();
                            name = t1.Value;
                        }
                        return GetPath(name);
                    }
                    return new ProcedurePath<T>.Set("CommonPath", this, null, this.CommonPath, null);
                }
            }

            /// <summary>
            /// 是否两种转移
            /// </summary>
            public bool HasMultiTransitions => this.Transitions1 != null && this.Transitions2 != null;

            /// <summary>
            /// Yields nothing when the dictionary was never created.
            /// </summary>
            public IEnumerable<String5> GetTransition1IDS()
            {
                if (this.Transitions1 != null)
                {
                    foreach (var key in this.Transitions1.Keys)
                        yield return key;
                }
                yield break;
            }

            public IEnumerable<String5> GetTransition2IDS()
            {
                if (this.Transitions2 != null)
                {
                    foreach (var key in this.Transitions2.Keys)
                        yield return key;
                }
                yield break;
            }

            /// <summary>
            /// 获得转移路径, 不考虑CommonPath
            /// </summary>
            /// <param name="withSuffix"></param>
            /// <returns></returns>
            public IEnumerable<string> GetAllPathIDs(bool withSuffix)
            {
                var count = this.PathCount;
                if (count == 0)
                    yield break;

                // Only the withSuffix form matches the names GetAllPaths passes to GetPath;
                // otherwise parts are joined by a slash.
                var suffix = withSuffix ? ArincDB.Suffix : "/";

                for (var index = 0; index < count; ++index)
                {
                    string name = "";
                    if (this.Transitions1 != null)
                    {
                        // The first transition varies fastest. For example, with 3 first and 2
                        // second transitions, index 4 gives first index 1 and second index 2.
                        name = this.Transitions1.ElementAt(index % this.Transitions1.Count).Key.Value;
                    }
                    if (this.Transitions2 != null)
                    {
                        if (this.Transitions1 != null)
                            name += suffix;
                        // The second index is the index divided by the first transition count, or
                        // by 1 when there is none, so it advances once per full cycle of the
                        // first.
                        name += this.Transitions2.ElementAt(index / (this.Transitions1 != null ? this.Transitions1.Count : 1)).Key.Value;
                    }
                    yield return name;
                }
                yield break;
            }

            /// <summary>
            /// Example: 3 first and 2 second transitions give 6; only 3 first transitions give 3;
            /// neither dictionary gives 1.
            /// </summary>
            public int PathCount => (this.Transitions1 != null ? this.Transitions1.Count : 1) * (this.Transitions2 != null ? this.Transitions2.Count : 1);

            /// <summary>
            /// Builds the same names in the same order as GetAllPathIDs(true) and resolves each
            /// with GetPath; the first unresolved name logs an error and ends the sequence early.
            /// </summary>
            public IEnumerable<IProcedurePathSet> GetAllPaths()
            {
                int pathCount = this.PathCount;
                if (pathCount > 0)
                {
                    int total = this.Transitions1 != null ? this.Transitions1.Count : 0;
                    int count = this.Transitions2 != null ? this.Transitions2.Count : 0;

                    var seg = new StringBuilder();

                    // x walks the first transitions cyclically, and j moves to the next second
                    // transition once x reaches the last first transition, or on every step when
                    // there are none. Example: 3 and 2 give (0,0), (1,0), (2,0), (0,1), (1,1),
                    // (2,1).
                    for (int x = 0, i = 0, j = 0; i < pathCount; ++x, ++i)
                    {
                        if (total > 0)
                            x %= total;
                        if (total > 0)
                        {
                            seg.Append(this.Transitions1.ElementAt(x).Key.Value);
                        }
                        if (count > 0)
                        {
                            if (total > 0) seg.Append(ArincDB.Suffix);
                            seg.Append(this.Transitions2.ElementAt(j).Key.Value);
                        }

                        var seg1 = seg.ToString();
                        var path = this.GetPath(seg1);
                        // The builder is reused, so it is emptied before the next name.
                        seg.Clear();

                        if (path == null)
                        {
                            Log.Error("");
                            yield break;
                        }
                        yield return path;

                        if (total == 0 || x == total - 1)
                        {
                            ++j;
                        }
                    }
                }
                else yield return new ProcedurePath<T>.Set("CommonPath", this, null, this.CommonPath, null);
                yield break;
            }

            IProcedurePath IProcedure.CommonPath => CommonPath;

            /// <summary>
            /// For an approach this is the last element of the common path; otherwise it is the
            /// last element of FirstPath.
            /// </summary>
            public ProcedureElement CrucialElement
            {
                get
                {
                    if (this.PlateType == Charts.Type.Approach)
                        return CommonPath.LastWaypoint;
                    return FirstPath.LastWaypoint;
                }
            }

            private IProcedurePathSet emptyPathSet;
            private static StringBuilder sharedBuilder;

            /// <summary>
            /// Factory that takes a path ID, the owning procedure and its element list and returns
            /// a path.
            /// </summary>
            protected System.Func<String5, Procedure<T>, List<T>, ProcedurePath<T>> _pathConstructor;
            /// <summary>
            /// Static, so each closed Procedure&lt;T&gt; type shares one copy of these path IDs.
            /// </summary>
            protected static String5 FinalID = new String5("FINAL");
            protected static String5 MissedID = new String5("MISSED");

            public abstract Charts.Type PlateType { get; }
            public abstract string PathType { get; }

            /// <summary>
            /// 找到此程序的新的机场航路点需要插入的起始索引
            /// </summary>
            /// <param name="fp"></param>
            /// <param name="aptWP"></param>
            /// <returns></returns>
            public abstract int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP);

            /// <summary>
            /// 查找和当前飞行计划飞行路线中最接近的路径
            /// </summary>
            /// <param name="fp"></param>
            /// <param name="aptWP"></param>
            /// <param name="preferredTransition"></param>
            /// <returns></returns>
            public abstract IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition);

            /// <summary>
            /// 自动尝试将本程序合并到飞行计划
            /// </summary>
            /// <param name="fp"></param>
            /// <param name="path"></param>
            /// <param name="airportWP"></param>
            /// <param name="aptInfo"></param>
            /// <param name="unloadIt"></param>
            /// <returns></returns>
            protected abstract ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt);
        }
    }
}
