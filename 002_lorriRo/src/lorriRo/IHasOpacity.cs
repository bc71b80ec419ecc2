namespace lorriRo
{
	/// <summary>
	/// A layer whose opacity and colour inversion OpacityForm edits.
	/// </summary>
	public interface IHasOpacity
	{
		int Opacity { get; }
		int MinOpacity { get; }
		int MaxOpacity { get; }
		bool IsActive { get; }
		bool CanInvertColors { get; }
		bool AreColorsInverted { get; }

		void SetOpacity(int opacity);
		void InvertColors();
		string GetCaption();
		void OnOpacityFormClosed();
	}
}
