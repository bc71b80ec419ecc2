// Provides current scaling info
partial class FontScaling
{
    /// <summary>
    /// Setting either property reruns RecalcScale with the other stored factor, which recomputes
    /// the fields below and clears every scaled-font cache.
    /// </summary>
    public static float ScaleX { get { return _uiScale; } set { RecalcScale(value, _uiBaseScale); } }
    public static float ScaleY { get { return _uiBaseScale; } set { RecalcScale(_uiScale, value); } }
    public static float baseScale = 1;
    public static float zoomScale = 1;
    public static float layoutScale = 1;
    public static bool isHighDensity = false;
}
