using lorriRo.Data;
using static lorriRo.Map;
using static lorriRo.AviationMap;
using System.Collections.Generic;
using static lorriRo.MathUtil;
using System.IO;

namespace lorriRo
{
    public partial class NavDB
    {
        public partial class NavaidLayer : VectorLayer, IClickableLayer
        {
            public class NavaidSerializer : ISerializer<NavaidStub>
            {
                public ushort SerializationFormat { get; set; } = 1;
                public NavaidStub Deserialize(BinaryReader reader)
                {
                    return NavaidStub.Deserialize(reader);
                }
                public void Serialize(NavaidStub navaid, BinaryWriter writer)
                {
                    navaid.Serialize(writer);
                }

                public BinaryReader Reader { get; set; }

            }

            /// <summary>
            /// Holds the map and layer needed to redraw the highlighted fix so the work can run as
            /// a single parameterless call.
            /// </summary>
            internal sealed class NavaidRefreshTask
            {
                public Map MapView;
                public NavaidLayer Layer;

                internal void RunRefresh()
                {
                    Layer.DrawHighlightedFix(MapView);
                }
            }

            /// <summary>
            /// Captures one area query; each navaid found yields a result whose intersection point
            /// is the navaid itself.
            /// </summary>
            internal sealed class MetaDataContext
            {
                public GeoRectangle SearchArea;
                public MetaDataResult.List ResultList;
                public NavaidLayer Layer;

                internal void RunSearch()
                {
                    MetaDataResult clickMetadata;

                    // Search fills the layer's shared MetaDataLock list, so concurrent searches on
                    // one layer would overwrite each other's results.
                    NavaidsData.Search(SearchArea, ref Layer.MetaDataLock);
                    ResultList.Layer = Layer;
                    foreach (NavaidStub navaid in Layer.MetaDataLock)
                    {
                        clickMetadata = new MetaDataResult();
                        clickMetadata.Item = navaid;
                        clickMetadata.IntersectionPoint = navaid.Location;
                        ResultList.AddResult(clickMetadata);
                    }
                }
            }

            internal sealed class DistanceMetaDataContext
            {
                public DistanceFromLineCalculator LineCalculator;
                public MetaDataResult.List ResultList;
                public NavaidLayer Layer;

                internal void RunLineSearch()
                {
                    MetaDataResult clickMetadata;
                    NavaidsData.Search(LineCalculator, ref Layer.MetaDataLock);
                    ResultList.Layer = Layer;
                    foreach (NavaidStub navaid in Layer.MetaDataLock)
                    {
                        // Distance from the line y = Slope*x + Offset measured along latitude
                        // only, in coordinate base units; the absolute value is then compared with
                        // the scaled limit.
                        long latDiff = (long)(LineCalculator.Slope * navaid.Location.Longitude.BaseUnits) - navaid.Location.Latitude.BaseUnits + LineCalculator.Offset;
                        if (latDiff < 0)
                        { latDiff = -latDiff; }
                        // Area search returns everything in the box around the line, so candidates
                        // farther than the limit are dropped here.
                        if (latDiff > LineCalculator.ScaledMaxUnitsFromLine) { continue; }
                        clickMetadata = new MetaDataResult();
                        clickMetadata.Item = navaid;
                        clickMetadata.IntersectionPoint = navaid.Location;
                        ResultList.AddResult(clickMetadata);
                    }
                }
            }

        }
    }

}
