/*
 * Gathers hit-test results from clickable map layers, for either a geographic area or a
 * distance-from-line calculator. The static GetMetaData overloads walk the layer list from the
 * last index to the first and can skip disabled layers. They ask each layer for a List of results
 * and keep only the lists that hold results, inside a ListSet. Each List belongs to one vector
 * layer and stamps that layer onto every result added through AddResult. A ListSet can then be
 * counted, or enumerated as one flat sequence of results in layer-walk order.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace lorriRo.Data
{
    public class MetaDataResult
    {
        public class ListSet : IEnumerable<MetaDataResult>
        {
            public List<List>   ResultsSet  = new List<List>();
            /// <summary>
            /// Null and empty lists are dropped here, so every stored list holds at least one
            /// result.
            /// </summary>
            public void AddResultList(List list)
            {
                if (list == null) return;
                if (list.Count <= 0) return;
                ResultsSet.Add(list);
            }
            /// <summary>
            /// Adds up the sizes of the stored lists; for example, lists of 2 and 3 results give 5.
            /// </summary>
            public int GetResultCount()
            {
                int count = 0;
                foreach (List list in ResultsSet) count += list.Count;
                return count;
            }
            /// <summary>
            /// Yields the same lazy sequence as enumerating the set directly, in list order and
            /// then result order.
            /// </summary>
            public IEnumerable<MetaDataResult> ToFlatList()
            {
                foreach (List list in ResultsSet)
                    foreach (MetaDataResult meta in list.Results)
                        yield return meta;
            }
            public override string ToString()
            {
                return
                    "ListSet(Lists=" + ResultsSet.Count +
                    ", Results=" +  GetResultCount() +
                    ")";
            }
            
            public IEnumerator<MetaDataResult> GetEnumerator()
            {
                // pass through all Results
                foreach (List list in ResultsSet)
                    foreach (MetaDataResult meta in list.Results)
                        yield return meta;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }



            /// <summary>
            /// A point query becomes a rectangle whose two corners are both that point.
            /// </summary>
            public static ListSet GetMetaData(Coordinate point, bool enabledOnly, List<AviationMap.IClickableLayer> layers)
            {
                return GetMetaData(new GeoRectangle(point, point), enabledOnly, layers);
            }

            public static ListSet GetMetaData(GeoRectangle area, bool enabledOnly, List<AviationMap.IClickableLayer> layers)
            {
                ListSet     set     = new ListSet();
                // Walking backwards means results from layers later in the list come first in the
                // set.
                for (int i = layers.Count - 1; i >= 0; i--)
                {
                    AviationMap.IClickableLayer     layer   = layers[i];
                    // When enabledOnly is false, disabled layers are queried as well.
                    if (!enabledOnly || layer.Enabled)
                    {
                        List    list    = layer.GetMetaData(area);
                        set.AddResultList(list);
                    }
                }
                return set;
            }

            /// <summary>
            /// This overload always queries every layer, whether enabled or not.
            /// </summary>
            public static ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, List<AviationMap.IClickableLayer> layers)
            {
                return GetMetaData(dfl, false, layers);
            }

            public static ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, bool enabledOnly, List<AviationMap.IClickableLayer> layers)
            {
                MetaDataResult.List     list;
                ListSet                 set     = new ListSet();
                for (int i = layers.Count - 1; i >= 0; i-- )
                {
                    AviationMap.IClickableLayer     layer   = layers[i];
                    if (!enabledOnly || layer.Enabled)
                    {
                        list    = layer.GetMetaData(dfl);
                        if (list.Count > 0)
                            set.AddResultList(list);
                    } 
                }
                return set;
            }
        }

        public class List : IEnumerable<MetaDataResult>
        {
            public Map.VectorLayer                  Layer;
            public List<MetaDataResult>             Results         = new List<MetaDataResult>();

            /// <summary>
            /// Reads through Layer, so Layer must be non-null here, and also in ToString.
            /// </summary>
            public GeoShape.Type ShapeType
            {
                get { return Layer.ShapeType; }
            }

            /// <summary>
            /// Overwrites the result's Layer with this list's layer, so each result reports the
            /// layer whose list holds it; result must not be null.
            /// </summary>
            public void AddResult(MetaDataResult result)
            {
                result.Layer = Layer;
                Results.Add(result);
            }

            public int Count
            {
                get { return Results.Count; }
            }

            public List(Map.VectorLayer layer)
            {
                Layer = layer;
            }

            public override string ToString()
            {
                return
                    "List(Size=" + Count +
                    ":Type=" + ShapeType +
                    ":Layer=" + Layer +
                    ")";
            }

            public IEnumerator<MetaDataResult> GetEnumerator()
            {
                // pass through all results in this list
                foreach (MetaDataResult meta in Results)
                    yield return meta;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
        
        /// <summary>
        /// The hit object itself; Shape returns it cast to GeoShape, or null when it is some other
        /// kind of bounded item.
        /// </summary>
        public IHasBoundingRegion               Item;
        public GeoShape Shape
        {
            get { return Item as GeoShape; }
        }
        public Coordinate                       IntersectionPoint;
        public Map.VectorLayer                  Layer;

        
        //////////////////////////////////////////////////
        // Public
        
        public override string ToString()
        {
            // Item must be set before this is called.
            return  "MetaDataResult(" + Item.ToString() + ")";
        }

    }
}
