using System;
using System.Drawing;
using System.Globalization;
using lorriRo;

/// <summary>
/// Asks for a coordinate in the field editor, typed as decimal degrees "latitude, longitude"
/// (south and west negative).
/// </summary>
internal static class CoordinatePrompt
{
	/// <summary>
	/// Shows the editor with the given title, starting from the given coordinate. Returns the
	/// typed coordinate, or Coordinate.Null when the editor is cancelled or the text is not a
	/// coordinate.
	/// </summary>
	public static Coordinate Ask(string title, Coordinate initial)
	{
		string text = initial.IsValid
			? initial.Latitude.Degrees.ToString("0.00000", CultureInfo.InvariantCulture) + ", " + initial.Longitude.Degrees.ToString("0.00000", CultureInfo.InvariantCulture)
			: "";
		TextField field = new TextField(text, new Rectangle(0, 0, 1, 1), 0, FontScaling.Font14Bold);
		bool done = false;
		FieldEditor.Edit(AppState.MainForm, title, field, (control, isDone) => done = isDone);
		return done ? ParseDegrees(field.Text) : Coordinate.Null;
	}

	static Coordinate ParseDegrees(string text)
	{
		string[] parts = (text ?? "").Split(',');
		double latitude, longitude;
		if (parts.Length != 2
			|| !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
			|| !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
			|| Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180) {
			return Coordinate.Null;
		}
		return Coordinate.FromDegrees(latitude, longitude);
	}
}
