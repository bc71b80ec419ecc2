using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Abstract view: can be a map, or an instrument, or a symbol on screen.
    /// </summary>
    public interface IView3D
    {
        /// <summary>
        /// Indicates whether the model is active (true) or not (false).
        /// </summary>
        bool IsActive { get; }

        bool IsFastUpdated { get; }

        System.Drawing.Rectangle ViewportBounds { get; }

        /// <summary>
        /// Called with the locked destination pixels after this view has been copied into
        /// ViewportBounds.
        /// </summary>
        void OnBlitted(BitmapData destData);
    }
}
