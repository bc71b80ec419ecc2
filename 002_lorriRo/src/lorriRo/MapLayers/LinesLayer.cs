/*
 * Draws a GPS track onto the map's base bitmap as clipped, thinned polylines and marks each
 * polyline's start with a circle. Render first converts the points into runs of screen points. It
 * then draws those runs into the locked bitmap, outline first if one is set, and draws the start
 * circles through the Graphics object after unlocking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Drawing = lorriRo.Map.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.MapLayers{

public class LinesLayer : Map.VectorLayer{


internal LinesLayer(Map.VectorLayer.Type type,ThemedPen Pen):this(type,Pen,null){}
internal LinesLayer(Map.VectorLayer.Type type,ThemedPen Pen,ThemedPen OutlinePen):base(type){
this.Pen=Pen;
this.OutlinePen=OutlinePen;
}

public List<GPS.TrackPoint> Points;
private ThemedPen Pen=MapStyleCatalog.DashedOrangePen2;
private ThemedPen OutlinePen;
public bool FinalPointToAirplaneLocation;

public override void Render(Map map){
List<Point> line=null;
if(Points!=null){
Coordinate first=Coordinate.Null;
Point firstPoint=new Point();
bool firstInside=false;
Coordinate second=Coordinate.Null;
Point secondPoint=new Point();
bool secondInside=false;
if(Points.Count>1){
GeoRectangle.OutOfBoundsFlags firstFlags=0;
GeoRectangle.OutOfBoundsFlags secondFlags=GeoRectangle.OutOfBoundsFlags._None;
bool ss;

// The per-pixel X distance is divided by the cosine of the centre latitude, which gives the
// threshold below for dropping points.
double korTune=map.MapInfo.CenterLocation.Latitude.CosOf();
Distance approxDist=map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
double distInNM=approxDist.InNauticalMiles/korTune;

// minDist is three times that per-pixel distance, scaled by fixed factors into the units compared
// against BaseUnits below.
int minDist=(int)(3*distInNM*0.0002908882086657216*1.12648086E+8);



LinkedList<List<Point>> Lines=new LinkedList<List<Point>>();

GeoRectangle mbr=map.MapInfo.GeoPoly.GeoMbr;

first=Points[0].Location;
firstPoint=Drawing.CoordToScreenPoint(first,map.Projection);
firstInside=mbr.ContainsCoord(first,out firstFlags);
for(int j=1;j<Points.Count;j++){
second=Points[j].Location;
secondInside=mbr.ContainsCoord(second,out secondFlags);
// A segment is kept if either end lies inside the bounding rectangle, or if the two ends share no
// out-of-bounds flag, meaning they are not both outside on the same side.
ss=firstInside|secondInside;
if(!ss){
    if((firstFlags&secondFlags)==0)ss=true;
}
    
    if(ss){
        if(line==null){
        firstPoint=Drawing.CoordToScreenPoint(first,map.Projection);
        line=new List<Point>();
        line.Add(firstPoint);
        Lines.AddLast(line);
        }
}


if(ss){
        bool ret=false;
if(
    Math.Abs(first.Longitude.BaseUnits-second.Longitude.BaseUnits)<minDist &&
    Math.Abs(first.Latitude.BaseUnits-second.Latitude.BaseUnits)<minDist
){
ret=true;
}

// A point closer than minDist in both axes is skipped by carrying the previous point forward, so
// later points are measured from the last kept point rather than the dropped one.
if(ret && line.Count>1){
second=first;
secondPoint=firstPoint;
secondInside=firstInside;
}else{
secondPoint=Drawing.CoordToScreenPoint(second,map.Projection);
line.Add(secondPoint);
}

}

else{
// A rejected segment ends the current run, and the next kept segment starts a new list.
line=null;
}
if(map.AbortRendering)break;
first=second;
firstPoint=secondPoint;
firstInside=secondInside;
firstFlags=secondFlags;
}
if(!map.AbortRendering){
if(FinalPointToAirplaneLocation){
if(map.MapInfo.GpsLocation.IsValid && line!=null)line.Add(Drawing.CoordToScreenPoint(map.MapInfo.GpsLocation,map.Projection));
}}

Bitmap bm=map.ImageManager.BaseImage;       
List<Point> points=new List<Point>(Lines.Count);
BitmapData data=null;
try{
    data=bm.LockBits(new Rectangle(0,0,bm.Width,bm.Height),ImageLockMode.ReadWrite,Bitmaps.PixelFormat);
foreach(var x in Lines){
if(x.Count>=2){
if(OutlinePen!=null)
    ImageUtility.DrawLines(data,ImageUtility.Color565.FromColor(OutlinePen.CurrentColor),
            x.ToArray(),(int)OutlinePen.Width,false);
ImageUtility.DrawLines(data,ImageUtility.Color565.FromColor(Pen.CurrentColor),
        x.ToArray(),(int)Pen.Width,false);
points.Add(x[0]);
}
}}catch(Exception e){
    Log.ErrorLimited("IRD.LayerRenderException.LinesLayer",e);
}finally{
if(data!=null)
bm.UnlockBits(data);
}
foreach(Point p in points){
    // For example, a pen width of 2 gives a radius of 3 and a 7-pixel box.
    int pointRadius=(int)(Pen.Width+1);
int size=1+2*pointRadius;
Rectangle boundingBox=new Rectangle(p.X-pointRadius,p.Y-pointRadius,size,size);
if(OutlinePen!=null)
    map.ImageManager.BaseImageG.DrawEllipse((System.Drawing.Pen)OutlinePen,boundingBox);
map.ImageManager.BaseImageG.DrawEllipse((System.Drawing.Pen)Pen,boundingBox);
}
}
}
}
}
}
