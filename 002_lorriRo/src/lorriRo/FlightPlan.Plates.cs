/*
 * Extends the flight plan with pinned approach charts (plates) and the procedures loaded from
 * them. Pinned plates live in chartList, and the PinnedPlates getter reorders that list by route
 * airport and then chart type, but only when DisplayPending is false. PlatesData turns the list
 * into text and back, one serialized plate per line. Procedure IDs, path IDs, custom paths and
 * procedures for each plate are kept in loadedProcedures through GetOrCreateProcInfo. Unloading
 * and lookup of loaded procedures walk the Route's airport waypoints.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using lorriRo;
using static lorriRo.Charts;
using static lorriRo.ArincDB;
using lorriRo.Data;
namespace lorriRo{
public partial class FlightPlan{
/// <summary>
/// Returns true only if unloading shrank the Route; c holds the count from before.
/// </summary>
public bool UnloadProcedures(bool includeDepartures){int
c=Route.Count;
for(int j=Route.Count-1;j>=0;j--){
while(j>=Route.Count)j--;
if(j<0)continue;
if(Route[j].TypeInfo is Waypoint.WaypointTypeInfo.AirportWaypointInfo airport){
if(airport.LoadedArrival!=null)airport.LoadedArrival.UnloadFromFlightPlan(StringTable.Lookup(51392),true);
if(airport.LoadedApproach!=null)airport.LoadedApproach.UnloadFromFlightPlan(StringTable.Lookup(51408),true);
// Departures are unloaded only on request, so a plan can drop its arrival and approach and keep
// its departure.
if(includeDepartures){if(airport.LoadedDeparture!=null)airport.LoadedDeparture.UnloadFromFlightPlan(StringTable.Lookup(51423),true);}}}
// Indices are fixed once, after all removals, not after each one.
Route.SetCorrectIndices();return Route.Count!=c;}

public void UnAssignCompetingProcedure(FileSet plate,bool updateRoute){
	ILoadedProcedure loaded=GetLoadedAirportProcedure(plate.Airport,plate.ChartType);
	// A loaded procedure of the same chart type at the same airport but from a different plate is
	// unassigned, so only one plate per airport and type stays loaded.
	if(loaded!=null){if(loaded.Plate!=plate){loaded.UnAssign(StringTable.Lookup(52015),updateRoute);}}}

public ILoadedProcedure GetLoadedAirportProcedure(Airport.Header airport,Charts.Type
chartType){foreach(Waypoint waypoint in Route){if(waypoint.TypeInfo is 
Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo){if((string)waypoint.GetAssociatedAirport(
false).AirportCode==(string)airport.AirportCode){switch(chartType){case Charts.Type.
Approach:return airportInfo.LoadedApproach;case Charts.Type.Departure:return 
airportInfo.LoadedDeparture;case Charts.Type.STAR:return airportInfo.LoadedArrival;
// The first airport waypoint whose code matches decides the result, even if that slot is empty;
// chart types other than Approach, Departure and STAR give null.
default:return null;}}}}return null;}

public ILoadedProcedure GetLoadedPlateProcedure(FileSet plate){if(plate==null)
return null;ILoadedProcedure result=null;foreach(Waypoint waypoint in Route
){Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo=waypoint.TypeInfo as 
Waypoint.WaypointTypeInfo.AirportWaypointInfo;if(airportInfo!=null){FindMatchingProcedure(plate,
airportInfo.LoadedArrival,ref result);FindMatchingProcedure(plate,airportInfo.LoadedApproach,ref 
result);FindMatchingProcedure(plate,airportInfo.LoadedDeparture,ref result);if(result!=
null){break;}}}return result;}private void FindMatchingProcedure(FileSet plate,
ILoadedProcedure procedure,ref ILoadedProcedure match){if(procedure!=null){if(procedure.
PlateType==plate.ChartType){if(procedure.IsLoadedToFlightPlan){if(plate.UniqueID==
procedure.Plate.UniqueID){match=procedure;}}}}}

/// <summary>
/// Pinning is tested by UniqueID, not by reference, so a plate read back from text still counts as
/// pinned.
/// </summary>
public bool IsPlatePinned(FileSet plate){if(plate==null)return false;string
uniqueID=plate.UniqueID;foreach(FileSet pinned in this.chartList){if(pinned.
UniqueID==uniqueID)return true;}return false;}public ChartList
GetPinnedPlatesForAirport(Airport.Header airport){ChartList results=new 
ChartList(chartList.Count);foreach(FileSet pinned in chartList){if((string)pinned.Airport.
AirportCode==(string)airport.AirportCode)results.Add(pinned);}return results;}

[XmlIgnore]public 
ChartList PinnedPlates{get{if(!DisplayPending){DisplayPending=true;
List<FileSet>ordered=new List<FileSet>(chartList.Count);List<string>airportCodes=new 
List<string>();foreach(Waypoint waypoint in Route){var associatedAirport=waypoint.
GetAssociatedAirport(false);if(associatedAirport.IsValid){var airportCode=associatedAirport.
AirportCode.StringValue;if(airportCodes.Contains(airportCode)==false){airportCodes.Add(airportCode);foreach(FileSet plate in chartList){if(plate.AirportCode==airportCode)
ordered.Add(plate);}}}}foreach(FileSet plate in chartList){if(airportCodes.Contains(plate.
AirportCode)==false){airportCodes.Add(plate.AirportCode);foreach(FileSet other in chartList){if(other.AirportCode==plate.AirportCode)
ordered.Add(other);}}}
// This is a bubble sort that swaps only neighbours of the same airport, so airport groups keep
// their order and chart types rise within each group. For types 3,1,2 the first pass gives 1,3,2
// and then 1,2,3.
for(int pass=0;pass<ordered.Count;pass++){bool swapped=false;FileSet previous=ordered[0];
for(int j=1;j<ordered.Count;j++){FileSet current=ordered[j];
if(previous.AirportCode==current.AirportCode&&previous.ChartType>current.ChartType){swapped=true;
// current is set to the larger plate so it keeps moving right in the same pass.
ordered[j-1]=current;ordered[j]=previous;current=previous;}
previous=current;}
if(!swapped)break;}
// A count mismatch is logged, but chartList is still replaced with the ordered list.
if(ordered.Count!=chartList.Count){
Log.Error(StringTable.Lookup(52025),ordered.Count,chartList.Count);}chartList.Clear();chartList.AddRange(ordered);}return 
this.chartList;}}

public bool HasPlates{get{return chartList.Count>0;}}
/// <summary>
/// The same nonLoadedPinnedPlates instance is cleared and refilled on each call, so a list returned
/// earlier changes too.
/// </summary>
public ChartList GetNonLoadedPinnedPlates(){nonLoadedPinnedPlates.Clear();foreach(FileSet plate in chartList){if(IsProcedureLoaded(plate,true)==false)nonLoadedPinnedPlates.Add(plate);}return 
nonLoadedPinnedPlates;}public void ClearAllPinnedPlates(bool clearLoaded){List<FileSet>
plates=new List<FileSet>(chartList);foreach(FileSet plate in plates){if(clearLoaded==false){if(
IsProcedureLoaded(plate,true))continue;}SetPlatePinning(false,plate,
true,false);}}

public ChartList GetPinnedPlatesForAirport(Airport.Header airport,bool
excludeShownChart){FileSet shownChart=null;GeorefPlateLayer activeLayer=Controller.ActiveLayer;
// The shown chart is left out only when the active layer exists and is showing; otherwise uniqueID
// stays null and nothing is skipped.
if(excludeShownChart){if(activeLayer!=null&&activeLayer.IsShowing){shownChart=Controller.
ActiveLayer.CurrentChart;}}string
uniqueID=shownChart!=null?shownChart.UniqueID:null; ChartList results=new ChartList(this.chartList.Count);foreach(FileSet
plate in AppState.ActiveFlightPlan.PinnedPlates){if((string)plate.Airport.AirportCode==(string)airport.AirportCode){if(uniqueID!=null){if(plate.UniqueID==uniqueID)continue;}
results.Add(plate);}}return results;}

/// <summary>
/// Plates are handled from last to first, so for an airport with several pinned plates SetPlate is
/// called on the earliest one last.
/// </summary>
public void ApplyPlateSelections(){for(int i=chartList.Count-1;i>=0;i--){FileSet
plate=chartList[i];Controller.PlateSetData plateSetData;if(!Controller.LastChartViewedPerAirport.TryGetValue(plate.
Airport.AirportCode,out plateSetData)){plateSetData=new Controller.PlateSetData(plate.Airport.AirportCode);
Controller.LastChartViewedPerAirport.Add(plate.Airport.AirportCode,plateSetData);}
plateSetData.SetPlate(plate);}PlatesAreDirty=true;}

public string GetPlatesData(bool includeCrop){string
plateData;ChartList plates=PinnedPlates;if(plates.Count==0)return"";
StringBuilder builder=new StringBuilder(plates.Count*50);foreach(FileSet
plate in plates){if(plate!=null){plateData=plate.
ToSerializedString(this,includeCrop);builder.Append(plateData);builder.Append(StringTable.Lookup(46321));}}
return builder.ToString();}

public string PlatesData{get{return GetPlatesData(true);}set{string plateData
=null;try{chartList.Clear();StringReader readStringPlates=new StringReader(value);
plateData=readStringPlates.ReadLine();
// Reading stops at the end of the text or at the first empty line.
while(!string.IsNullOrEmpty(plateData)){FileSet plate=FileSet.
FromSerializedString(this,plateData);Controller.PlateSetData plateSetData;if(Controller.
LastChartViewedPerAirport.TryGetValue(plate.Airport.AirportCode,out plateSetData)){
// FindMatch may swap the parsed plate for another through ref, or set it to null; a null plate is
// skipped.
plateSetData.FindMatch(plateData,ref plate);}if(plate!=null){if(IsPlatePinned(plate)==
false)chartList.Add(plate);}plateData=readStringPlates.ReadLine();}
// If an error occurs, chartList keeps the plates parsed so far, and DisplayPending and
// PlatesAreDirty stay as they were.
DisplayPending=false;PlatesAreDirty=false;}catch(Exception ex){Log.Error(StringTable.Lookup(52074),plateData,
value,ex);}}}

public void SetProcedureID(FileSet plate,string procID){LoadedProcInfo
loadedInfo=GetOrCreateProcInfo(plate,true);if(loadedInfo!=null){
loadedInfo.ProcedureID=procID;}}
public string GetProcedureID(FileSet plate){LoadedProcInfo loadedInfo=
GetOrCreateProcInfo(plate,false);return loadedInfo!=null?loadedInfo.
ProcedureID:null;}

public void SetPathID(FileSet plate,string pathID){LoadedProcInfo loadedInfo=
GetOrCreateProcInfo(plate,true);if(loadedInfo!=null){loadedInfo.PathID
=pathID;}}
/// <summary>
/// Unlike GetProcedureID, this gives an empty string rather than null when no info exists.
/// </summary>
public string GetPathID(FileSet plate){LoadedProcInfo loadedInfo=GetOrCreateProcInfo(plate,false);return loadedInfo!=null?loadedInfo.PathID:"";}

public void SetCustomProcPath(FileSet plate,string customPath){LoadedProcInfo
loadedInfo=GetOrCreateProcInfo(plate,true);if(loadedInfo!=null){
loadedInfo.CustomPath=customPath;}}
public string GetCustomProcPath(FileSet plate){LoadedProcInfo loadedInfo=
GetOrCreateProcInfo(plate,false);return loadedInfo!=null?loadedInfo.
CustomPath:"";}

public void SetProcedure(FileSet plate,IProcedure proc){LoadedProcInfo
loadedInfo=GetOrCreateProcInfo(plate,true);if(loadedInfo!=null){
loadedInfo.Procedure=proc;}}
/// <summary>
/// If the plate's airport is not on a non-empty Route, any stored info is removed and null is
/// returned, so setters then do nothing and getters give their defaults. With an empty Route, the
/// info is kept.
/// </summary>
public IProcedure GetProcedure(FileSet plate){LoadedProcInfo loadedInfo=
GetOrCreateProcInfo(plate,false);return loadedInfo!=null?loadedInfo.
Procedure:null;}private LoadedProcInfo GetOrCreateProcInfo(FileSet plate,bool
ensureSettingsExist){LoadedProcInfo result;if(!loadedProcedures.TryGetValue(plate,out result
)&&ensureSettingsExist){result=new LoadedProcInfo{Plate=plate};loadedProcedures.Add(plate,
result);}if(FindAirportWaypoint(plate.AirportCode)==null){if(Route.Count>0){if(result!=
null){loadedProcedures.Remove(plate);}return null;}}return 
result;}public void RemoveProcedure(FileSet plate){if(loadedProcedures.ContainsKey(plate)){
loadedProcedures.Remove(plate);}}}}
