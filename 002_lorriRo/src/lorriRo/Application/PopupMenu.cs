/*
 * Builds and shows popup menus: each PopupMenu works out row size and grid capacity from screen
 * and font settings, creates its view through AppServices.AppSettings.Create, and forwards every
 * item, header and close call to that view. Static fields shared by all instances track the most
 * recently constructed menu, the menu last shown, and a short window in which a second Show with
 * the same header text is ignored. Callers construct a menu, add items (each AddItem returns the
 * menu for chaining), then call Show. The same file holds a tick-count stopwatch and a wav player
 * that estimates playback progress from a duration the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

// ReSharper disable SpecifyACultureInStringConversionExplicitly

// ReSharper disable CheckNamespace
namespace lorriRo.Application
{
    //###############################################################################################
    /// <summary>
    ///     Context or drop-down menu, OPENED INVISIBLE. Call the .Show() method afterwards to make visible.
    /// </summary>
    public class PopupMenu
    {
        /// <summary>
        /// Backing field of ActiveInstance; every constructor overwrites it, so it holds the most
        /// recently built menu even if that menu was never shown.
        /// </summary>
        private static PopupMenu staticReference;
        public const int DefaultTextIndex = 50;

        /// <summary>
        /// Static and written by every constructor, so it holds the click point of the newest menu.
        /// </summary>
        public static Point LastClickPoint;

        private Action<PopupMenu> optionSelected;         // called when ANY menu item is selected

        public Action<PopupMenu, object> SelectionMade;   // called when ANY menu item is selected
        private Action<PopupMenu> closeOptionSelected;    // called when the Close Method Option is selected

        /// <summary>
        /// Created once in the constructor; item, highlight, count and Closed calls are all
        /// forwarded to it.
        /// </summary>
        internal readonly DetailForm menuView;

        /// <summary>
        /// These four statics are shared by all menus and drive the duplicate-show throttle and the
        /// closing of a previously shown menu in Show.
        /// </summary>
        private static Time nextShowTime;
        private static string lastShownHeader;
        private static bool isShowingNow;
        private static PopupMenu shownInstance;

        public event Action<PopupMenu> OptionSelected
        {
            add
            {
                // Lock-free subscribe: combine with the current list, then swap it in only if no
                // other thread changed the field meanwhile; otherwise retry with the value
                // CompareExchange returned.
                Action<PopupMenu> initialValue, previousValue = optionSelected;
                do
                {
                    initialValue = previousValue;
                    Action<PopupMenu> desiredValue = (Action<PopupMenu>)Delegate.Combine(initialValue, value);
                    previousValue = System.Threading.Interlocked.CompareExchange(ref optionSelected, desiredValue, initialValue);
                } while (previousValue != initialValue);
            }
            remove
            {
                // Same compare-and-swap retry loop as add, using Delegate.Remove instead of
                // Combine.
                Action<PopupMenu> initialValue, previousValue = optionSelected;
                do
                {
                    initialValue = previousValue;
                    Action<PopupMenu> desiredValue = (Action<PopupMenu>)Delegate.Remove(initialValue, value);
                    previousValue = System.Threading.Interlocked.CompareExchange(ref optionSelected, desiredValue, initialValue);
                } while (previousValue != initialValue);
            }
        }
        public event Action<PopupMenu> CloseOptionSelected
        {
            add
            {
                Action<PopupMenu> initialValue, previousValue = closeOptionSelected;
                do
                {
                    initialValue = previousValue;
                    Action<PopupMenu> desiredValue = (Action<PopupMenu>)Delegate.Combine(initialValue, value);
                    previousValue = System.Threading.Interlocked.CompareExchange(ref closeOptionSelected, desiredValue, initialValue);
                } while (previousValue != initialValue);
            }
            remove
            {
                Action<PopupMenu> initialValue, previousValue = closeOptionSelected;
                do
                {
                    initialValue = previousValue;
                    Action<PopupMenu> desiredValue = (Action<PopupMenu>)Delegate.Remove(initialValue, value);
                    previousValue = System.Threading.Interlocked.CompareExchange(ref closeOptionSelected, desiredValue, initialValue);
                } while (previousValue != initialValue);
            }
        }

        /// <summary>  Not CALLED, exactly (rather, mimicked) - use the closeOptionSelectedDelegate after adding this button to menu.</summary>
        public void RaiseOptionSelected()
        {
            if (optionSelected != null) 
                optionSelected(this);
        }
        public void RaiseCloseOptionSelected()
        {
            if (closeOptionSelected != null) 
                closeOptionSelected(this);
        }

        public string RadioImage(bool value) { return Constants.ImagesDir + (value ? "radio_selected32.png" : "radio_unselected32.png"); }
        public string CheckImage(bool value) { return GetCheckImage(value); }
        public static string GetCheckImage(bool value) { return value ? Constants.ImagesDir + "green_check7_32s.png" : Constants.ImagesDir + "red_x7_32s.png"; }
        public string PushpinImage(bool value) { return GetPushpinImage(value); }
        public static string GetPushpinImage(bool value) { return value ? Constants.ImagesDir + "pushpin_down_32s.png" : Constants.ImagesDir + "pushpin_32s2.png"; }
        public string ForwardImgPath { get { return forwardImgPath; } }
        private static string forwardImgPath = Constants.ImagesDir + "arrow_right_black32.png";

        public static bool IsShowing // does not have to be visible
        {
            get 
            {
                if (isShowingNow) return true;

                // Outside a Show call, this reports on the most recently constructed menu, which
                // need not be the one on screen; a closed view counts as not showing even if
                // Visible is still set.
                return ActiveInstance != null && (ActiveInstance.menuView.IsClosed ? false : ActiveInstance.menuView.Visible);
            }
        }

        public static PopupMenu ActiveInstance
        {
            get { return staticReference; }
            private set { staticReference = value; }
        }

        public static void CloseActiveInstance()
        {
            if (ActiveInstance != null)
            {
                // Only a visible view is closed; a built but not yet shown menu is left alone.
                if (ActiveInstance.menuView.Visible)
                    ActiveInstance.menuView.Close();
            }
        }

        public string HeaderText { get; private set; } // set in the constructor only

        public static int DefaultRowHeight
        {
            get
            {
                // Non-compact layouts use a fixed height: 75 on high-density screens, 55
                // otherwise.
                if (!Constants.IsCompactLayout)
                {
                    if (FontScaling.isHighDensity) return 75;
                    else return 55;
                }

                if (!Constants.IsLandscapeMode)
                {
                    // Compact portrait caps the row so about twelve rows fit below 40 pixels of
                    // margin; with Height 640 the cap is 600 / 12 = 50, so min(52, 50) gives 50 on
                    // a normal-density screen.
                    int maxPer = (Constants.Height - 40) / 12;
                    int defaultRow = FontScaling.isHighDensity ? 62 : 52;

                    return Math.Min(defaultRow, maxPer);
                }

                return 47;
            }
        }
        /// <summary>
        /// Matches the height + 2 pitch that GetItemSize uses to count rows.
        /// </summary>
        public int RowSpace { get { return RowHeight + 2; } }  // a space between
        /// <summary>
        /// 29 pixels scaled by the layout factor and truncated; at a scale of 1.5 this is 43.
        /// </summary>
        public static int HeaderLabelHeight { get { return (int)(29f * FontScaling.layoutScale); } }

        public static int GetMaxItemsPerScreen(int height)
        {
            // A height of zero or less means use DefaultRowHeight.
            int rowHeight = height > 0 ? height : DefaultRowHeight;
            int RowWidth, maxColumns, itemsPerScreen;
            GetItemSize(out RowWidth, ref rowHeight, out maxColumns, out itemsPerScreen);

            return maxColumns * itemsPerScreen;
        }

        public static void GetItemSize(out int width, ref int height, out int maxColumns, out int maxRows)
        {
            // Height is a ref parameter: callers get back either their value, DefaultRowHeight
            // when theirs is not positive, or 80 in the large-font case below.
            height = height > 0 ? height : DefaultRowHeight;
            width = 398;

            if (Constants.IsCompactLayout)
            {
                if (Constants.IsLandscapeMode || !FontScaling.isHighDensity)
                {
                    // Division binds tighter than the shifts, so for Width 750 this is 375 rounded
                    // down to the even 374, minus 4, giving 370, which lets two columns fit.
                    if (Constants.Width > 700 && Constants.Width < 800) width = (Constants.Width / 2 >> 1 << 1) - 4;
                }
            }
            else if (FontScaling.isHighDensity && (int)FontSizes.Rating > 7)
            {
                // On non-compact high-density screens with a font rating above 7, both width and
                // height are fixed regardless of the requested row height.
                width = 500;
                height = 80;
            }

            // When the screen is narrower than the item, maxColumns below becomes exactly 1.
            if (width > Constants.Width) width = Constants.Width; // constrict to screen size

            int maxseen = height + 2;

            // Rows are counted below the header at a pitch of height + 2; for an 800 by 1280
            // screen, height 55 and scale 1, rows are (800 - 29) / 57 = 13 and columns 1280 / 398
            // = 3.
            maxRows = (Constants.Height - HeaderLabelHeight) / maxseen;
            maxColumns = Constants.Width / width;
        }

        //.......................................................................
        public int TextIndent = DefaultTextIndex;
        /// <summary>
        /// These initial values are replaced in the constructor by GetItemSize.
        /// </summary>
        public int RowHeight = DefaultRowHeight, RowWidth = 398;
        public int MAX_ITEMS_PER_COL = 8;
        public int MAX_COLUMNS = 3;
        public PopupMenu(string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
            : this(headerText, clickCoord, clickPoint, owner, DefaultRowHeight, DefaultTextIndex)
        {
        }
        public PopupMenu(string headerText, Coordinate clickCoord, Point clickPoint)
            : this(headerText, clickCoord, clickPoint, null)
        {
        }
        public PopupMenu(string headerText, Coordinate clickCoord, Point clickPoint, IForm owner, int rowHeight, int textIndent)
        {
            // Layout fields are computed before the view is created, because the view is built
            // from this instance.
            LastClickPoint = clickPoint;

            HeaderText = headerText;
            RowHeight = rowHeight;
            TextIndent = textIndent;
            // Overwrites RowWidth, MAX_COLUMNS and MAX_ITEMS_PER_COL, and may also change
            // RowHeight, so the rowHeight argument is only a request.
            GetItemSize(out RowWidth, ref RowHeight, out MAX_COLUMNS, out MAX_ITEMS_PER_COL);
            menuView = AppServices.AppSettings.Create(this, headerText, clickCoord, clickPoint, owner);

            // Runs on every construction, so building a menu without showing it still changes
            // ActiveInstance and what IsShowing and CloseActiveInstance act on.
            ActiveInstance = this;// saves this menu, as the current menu
        }

        public static PopupMenu Create(string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
        {
            return new PopupMenu(headerText, clickCoord, clickPoint, owner);
        }

        public PopupMenu AddItem(string text, string iconFilename, MenuItemSelectedDelegate callback)
        {
            // A null icon becomes the right-arrow image.
            if (iconFilename == null)
                iconFilename = forwardImgPath;

            menuView.CreateNewButton(text, iconFilename, null, callback);

            return this;
        }

        public void HighlightLastItem()
        {
            menuView.HighlightLastItem();
        }
        public void AddControlToLastItem(object button)
        {
            menuView.AddControlToLastItem(button);
        }

        public void AddSectionHeader(string text)
        {
            menuView.AddSectionHeader(text);
        }

        //! Use this to avoid delegate closures in some cases. 
        public PopupMenu AddItem<TTag1>(string text, string iconFilename, TTag1 tag1, Action<Coordinate, Point, TTag1> callback)
        {
            MenuItemSelectedDelegate handler = null;
            // The wrapper ignores the data argument from the view and passes the stored tag
            // instead; with a null callback the button gets a null handler.
            if (callback != null)
                handler = delegate(Coordinate coord, Point clickLoc, object data) { callback(coord, clickLoc, tag1); };

            if (iconFilename == null)
                iconFilename = forwardImgPath;

            menuView.CreateNewButton(text, iconFilename, null, handler);

            return this;
        }

        /// <summary>  Closed Event occurs after the form is closed by our code OR the UI, You can NOT cancel the closing process by responding to Closed event.</summary>
        public event EventHandler Closed
        {
            // Subscriptions go straight to the view, so they follow the view's lifetime rather
            // than this wrapper's.
            add { menuView.Closed += value; }
            remove { menuView.Closed -= value; }
        }

        public void RaiseSelectionMade(object selectedItem)
        {
            if (SelectionMade != null)
                SelectionMade(this, selectedItem);
        }

        public int MenuItemsCount { get { return menuView.MenuItemsCount; } }

        //! Use this to avoid delegate closures in some cases. 
        public PopupMenu AddItem<TTag1, TTag2>(string text, string iconFilename, TTag1 tag1, TTag2 tag2, Action<Coordinate, Point, TTag1, TTag2> callback)
        {
            MenuItemSelectedDelegate handler = null;
            if (callback != null)
                handler = delegate(Coordinate coord, Point clickLoc, object data) { callback(coord, clickLoc, tag1, tag2); };

            menuView.CreateNewButton(text, iconFilename, null, handler);

            return this;
        }

        public delegate void MenuItemSelectedDelegate(Coordinate coord, Point clickLoc, object data); // shared delegate for all menu items


        public Action<Point> BackMenuMethod
        {
            // Stored on the view only; Show(Action<Point>) sets it the same way before showing.
            get { return menuView.BackMenuMethod; } 
            set { menuView.BackMenuMethod = value; }
        }

        /// <summary> Show the menu, and define the Back Menu Method for the menu navigation page. </summary>
        /// <param name="backMenuMethod"> Points passed in should be zero based. </param>
        public void Show(Action<Point> backMenuMethod)
        {
            menuView.BackMenuMethod = backMenuMethod;

            Show();
        }

        //! Refuses to show two menus of the same header text in rapid succession.
        public void Show()
        {
            Time.UpdateApplicationTime();
            // Throttle: a second Show with the same header inside the delay window is dropped; on
            // Android, a "Layers" menu shown at 0 s makes another "Layers" at 0.6 s do nothing,
            // while a different header shows at once.
            if (Time.ApplicationTime < nextShowTime && HeaderText == lastShownHeader)
                return;

            // Nothing is shown until the map has rendered at least twice, unless a form is open;
            // this check comes after the throttle test and before the throttle state is updated.
            if (AviationMap.Instance.RenderScreenCount < 2 && FormBase.OpenForms.Count == 0)
                return;

            lastShownHeader = HeaderText;
            int delayMsec = Constants.IsDroid ? 1000 : 400;
            nextShowTime = Time.ApplicationTime + Time.FromMilliseconds(delayMsec);

            // Only one menu stays on screen: a different, still open and visible menu shown
            // earlier is closed first.
            if (shownInstance != null && shownInstance != this && !shownInstance.menuView.IsClosed && shownInstance.menuView.Visible)
                shownInstance.menuView.Close();
            shownInstance = this;

            Log.Info(StringTable.Lookup(307731), HeaderText);

            try
            {
                // Makes IsShowing report true while the view is being shown, before its Visible
                // flag may be set; the finally block clears it even if Show throws.
                isShowingNow = true;
                menuView.Show();
            }
            finally
            {
                isShowingNow = false;
            }
        }

        public static PopupMenu CreateStringListSelectionMenu(IForm parentForm, string caption, IEnumerable<string> list, string activeItem, Point mouseLoc, Action<Coordinate, Point, string> callback)
        {
            return CreateStringListSelectionMenu(parentForm, caption, list, activeItem, mouseLoc, callback, false);
        }

        public static PopupMenu CreateStringListSelectionMenu(IForm parentForm, string caption, IEnumerable<string> list, string activeItem, Point mouseLoc, Action<Coordinate, Point, string> callback, bool omitActiveItem)
        {
            // Built with Coordinate.Null, so callbacks receive that coordinate rather than a map
            // position.
            PopupMenu popupMenu = new PopupMenu(caption, Coordinate.Null, mouseLoc, parentForm);

            foreach (string listItem in list)
            {
                // Each string is its own tag, so the callback receives the chosen string; a list
                // that repeats activeItem gets a selected radio and highlight on every copy, and
                // an empty list yields a menu with no items.
                bool isCurrentList = listItem == activeItem;
                if (isCurrentList && omitActiveItem) continue;

                popupMenu.AddItem(listItem, popupMenu.RadioImage(isCurrentList), listItem, callback);

                if (isCurrentList)
                    popupMenu.HighlightLastItem();
            }

            return popupMenu;
        }
    }

    //###############################################################################################
    /// <summary>
    ///     Measures elapsed milliseconds from the system tick count.
    /// </summary>
    public class Stopwatch
    {
        /// <summary>
        /// Tick count captured by Start; it stays 0 until Start is called, so GetMills then returns
        /// the raw tick count.
        /// </summary>
        private uint ticks;
        private long builtTimestamp;

        public Stopwatch() { }

        public void Start() // call, to reset everything
        {
            ticks = (uint)Environment.TickCount;
        }

        public int GetMills()
        {
            // Elapsed milliseconds since Start, found by subtracting the stored tick count from
            // the current one.
            return Environment.TickCount - (int)ticks;
        }
    }

    //###############################################################################################
    /// <summary>
    ///      Play a wav file.  Create a Sound object, then call Play.
    /// </summary>
    public class Sound
    {
        private string fileName;
        private System.Media.SoundPlayer player;
        private bool soundLoaded = true;
        private int durationMsec;
        /// <summary>
        /// Despite the name, Play stores the tick count at which playback began; the constructor
        /// backdates it by the duration so the sound starts out as not playing.
        /// </summary>
        private int waveEndMsec;

        public int DurationMsec
        {
            get { return durationMsec; }
        }
        public bool IsPlaying
        {
            get { return TimeElapsedMsec >= 0; }
        }
        public int TimeElapsedMsec
        {
            get
            {
                // Elapsed time since the recorded start, counted as playing only while below the
                // caller-supplied duration; with a 1500 ms duration started at tick 10000, tick
                // 10600 gives 600 and tick 11500 gives -1.
                int timeDelta = Environment.TickCount - waveEndMsec;
                if (timeDelta >= 0 && timeDelta < durationMsec)
                    return timeDelta; // return delta - positive, waveform is still running

                return -1; // return neg, waveform has not been started yet OR has completed
            }
        }


        public Sound(string fileName, int msecDuration)
        {
            // The duration comes from the caller and is never read from the file.
            this.fileName = Constants.SoundsDir + fileName;
            this.durationMsec = msecDuration;
            this.waveEndMsec = Environment.TickCount - msecDuration; // mark as already expired
            try
            {
                if (this.fileName == null || !File.Exists(this.fileName))
                {
                    // A missing file, or a SoundPlayer constructor that throws, leaves soundLoaded
                    // false, and Play and Stop then do nothing.
                    soundLoaded = false;
                    return;
                }
                player = new System.Media.SoundPlayer(this.fileName);
            }
            catch (Exception)
            {
                soundLoaded = false;
            }
        }

        public void Stop()
        {
            try
            {
                if (soundLoaded)
                    player.Stop();
            }
            catch (Exception ex)
            {
                Log.Error("Error stopping sound {0}", (object)ex);
            }
        }

        public void Play()
        {
            try
            {
                if (soundLoaded)
                {
                    // SoundPlayer.Play returns without waiting for playback to finish, so the
                    // start time is recorded immediately after it.
                    player.Play();
                    waveEndMsec = Environment.TickCount; // THEN  mark sound as currently playing
                }
            }
            catch (Exception)
            {
                // Any failure to play turns the sound off for the rest of this object's life.
                soundLoaded = false;
            }
        }
    }
}
