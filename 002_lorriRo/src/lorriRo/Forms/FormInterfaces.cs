using System.Drawing;

namespace lorriRo.Forms
{
	/// <summary>Marks the forms shown beside the vertical profile.</summary>
	internal interface IVerticalProfileView
	{
	}

	/// <summary>The airspace check window: steps through the airspaces a route crosses.</summary>
	internal interface IAirspaceCheckForm
	{
		bool Visible { get; }
		int CurrentIndex { get; set; }
		bool HasCurrentCheckpoint { get; }
		void AddCheckPoint(Coordinate intersectionPoint, AirspaceCheckEntry airspace);
		void ShowAirspace();
		void Show();
		void Close();
	}

	/// <summary>The emergency artificial horizon window fed by the horizon gauge.</summary>
	internal interface IEmergencyArtificialHorizonForm
	{
		void InvalidatePicture();
		Bitmap FinalImage { get; }
		IForm Owner { get; set; }
		bool TopMost { get; set; }
		void Show();
		void Close();
		void Dispose();
	}

	/// <summary>The search dialog made by AppSettings.CreateSearchForm.</summary>
	internal interface ISearchHost
	{
		NavDB.GeoSearchable.ResultsList results { get; }
		SearchRequest request { get; }
		string searchText { get; }
		IForm Owner { get; set; }
		iDialogResult ShowDialog();
	}
}
