using System;
using System.Linq;
using System.Drawing;

namespace lorriRo.Forms
{
    /// <summary>
    /// This class allows us to pass back a search string that the user has entered
    /// </summary>
    public class SearchRequest
    {
        public string SearchText;

        public override string ToString()
        {
            return "Search: '" + SearchText + "'";
        }
    }

    /// <summary>
    /// This is all the info that is broadcast to controls/touchables when the user
    /// is touch/mouseing something.
    /// </summary>
    public class iMouseEventArgs : EventArgs
    {
        /// <summary>
        /// Shared by every instance and thread; the last write wins.
        /// </summary>
        static Point mLastMousePosition = default(Point);

        /// <summary>
        /// This allows us to know where the last place the user touched was
        /// </summary>
        public static Point LastMousePosition { get { return mLastMousePosition; } set { mLastMousePosition = value; } }
        public int X, Y;

        /// <summary>
        /// Defaults to true so args built without a button flag count as a left touch.
        /// </summary>
        bool mIsLeftButton = true;
        public bool IsLeftButton { get { return mIsLeftButton; } private set { mIsLeftButton = value; } }

        /// <summary>
        /// Creates a new iMouseEventArgs class for a left button touch
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public iMouseEventArgs(int x, int y)
            : this(x, y, 0, 0, true)
        {

        }

        /// <summary>
        /// Creates a new iMouseEventArgs class for an origin touch
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="isLeftButton">True if it was the left button, false if it was the right</param>
        public iMouseEventArgs(int x, int y, bool isLeftButton)
            : this(x, y, 0, 0, isLeftButton)
        {
        }

        /// <summary>
        /// Used for a redirected touch
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public iMouseEventArgs(IForm owner, int x, int y)
            : this(x, y, owner.Left, owner.Top, true)
        {
        }

        #region TimeStamp

        /// <summary>
        /// The time that this event was inited
        /// </summary>
        public Time TimeStamp;

        #endregion

        #region WasCancelled

        /// <summary>
        /// When a control/child of a control has received the inputs, they can tell the owner of the touch that they shouldn't handle it as well.
        /// </summary>
        public bool WasCancelled = false;

        #endregion

        /// <summary>
        /// Creates the iMouseEventArgs for the given location
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="ofsX"></param>
        /// <param name="ofsY"></param>
        /// <param name="isLeftButton"></param>
        public iMouseEventArgs(int x, int y, int ofsX, int ofsY, bool isLeftButton)
        {
            Time.UpdateApplicationTime();

            // The offsets ofsX and ofsY are accepted but never applied, so X and Y are stored
            // exactly as passed.
            X = x;
            Y = y;
            TimeStamp = Time.ApplicationTime;
            IsLeftButton = isLeftButton;
        }

        /// <summary>
        /// Prints only the coordinates; button, timestamp and cancel state are left out.
        /// </summary>
        public override string ToString()
        {
            return "(X: " + X + ", Y: " + Y + ")";
        }
    }

    public class PinchEventArgs : EventArgs
    {
        /// <summary>
        /// Scale and ScaleVelocity are plain fields set by the sender; nothing here checks their
        /// range.
        /// </summary>
        public float Scale;
        public float ScaleVelocity;

        public Point CenterPosition;

        public override string ToString()
        {
            // The text pieces come from the string table, so the wording follows the current
            // language.
            return StringTable.Lookup(229712) + CenterPosition + StringTable.Lookup(229719) + Scale + StringTable.Lookup(36248);
        }
    }
}
