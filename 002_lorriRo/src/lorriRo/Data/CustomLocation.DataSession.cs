using System;
using static lorriRo.NavDB;
using System.Xml.Linq;
using static lorriRo.Utilities;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;

#if ANDROID
    using lorriRo.Codex;
    using Point = Android.Graphics.Point;
#else
    using System.Windows.Forms;
    using lorriRo.Application;
    using static lorriRo.Platform;
#endif

namespace lorriRo.Data
{
    public partial class CustomLocation : IBinSerializable, IComparable<CustomLocation>
    {
        public enum DispQuant
        {
            Less,
            Moderate,
            More,
            Most
        }
        public class SearchResult : GeoSearchable
        {
            public CustomLocation CustomLocation;
            public SearchResult(CustomLocation location)
            {
                CustomLocation = location;
            }
            public override string ObjectCity { get { return ""; } }
            public override string ObjectShortName
            {
                get
                {
                    string rr = CustomLocation.Name;
                    if (rr.Length >= 10)
                        rr = rr.Substring(0, 8) + "..";
                    return rr;
                }
            }
            public override string ObjectCode { get { return "CUS," + CustomLocation.Name; } }
            public override bool ObjectCodeMatches(string code)
            {
                return code.StartsWith("CUS,") && code == ObjectCode;
            }
            public override Coordinate ObjectLocation { get { return CustomLocation.Location; } }
            public override string ObjectName { get { return CustomLocation.Name; } }
            public override bool ObjectNameMatches(string name)
            {
                return (CustomLocation.Name == name);
            }
            public override string ObjectState { get { return ""; } }
            public override string ObjectType { get { return "CUST"; } }
        }
        internal partial class DataSession : FormBase
        {
            private static Point lastClickLocation = new Point();
            private static ThemeBrush grayStyle = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker3));

            public string LocationName
            {
                get { return locationName; }
                set
                {
                    locationName = value;
                    NameBox.Text = locationName;
                }
            }

            protected override void OnClosed()
            {
                ActiveEditor = null;
                base.OnClosed();
                lastClickLocation = Location;
            }
            protected override void Activate()
            {
                base.Activate();
                AviationMap.Instance.SetMapChanged(StringTable.Lookup(207222));
                if (IsNewLocation)
                    AviationMap.Instance.OnMapRenderAfterNext += new Action(OpenOnMapRender);
            }

            private void BuildControls()
            {
                int height = 40 + PushButton.DefaultSize * 2 + TitleBarHeight;
                string title = EditedRecord == null ? StringTable.Lookup(207267) : StringTable.Lookup(207177);
                AddFormBase(lastClickLocation.X, lastClickLocation.Y, 480, height, title);

                int margin = 5;
                int x = margin;
                int y = TitleBar.TopMargin;
                int rowHeight = PushButton.DefaultSize;
                int h = 0;
                if (Constants.IsCompactLayout)
                    h = 16;
                else
                    h = 20;

                BitmapFont labelFont = FontScaling.Font11Regular;
                BitmapFont textFont = FontScaling.Font16Bold;

                LabelLayer nameLabel = Add(new LabelLayer(StringTable.Lookup(207250), new System.Drawing.Rectangle(x, y, 185, h), 0, labelFont, null, null));
                int spacing = 8;
                int width = (Width - spacing - 2 * margin) / 2;
                y = nameLabel.Bottom + 1;
                NameBox = Add(new TextField(StringTable.Lookup(167556), new System.Drawing.Rectangle(x, y, width, rowHeight), 5, textFont));
                NameBox.RequiresRedraw = true;
                NameBox.SelectItem += new Action<ControlBase, Point>(OnNameClicked);
                y = nameLabel.Y;

                x = NameBox.Right + spacing;
                LabelLayer iconLabel = Add(new LabelLayer(StringTable.Lookup(207292), new System.Drawing.Rectangle(x, y, 200, h), 0, labelFont, null, null));
                y = iconLabel.Bottom + 1;
                SaveButton = Add(new PushButton(StringTable.Lookup(207243), new System.Drawing.Rectangle(x, y, width, rowHeight)));
                SaveButton.TextOffset = SaveButton.Height;
                SaveButton.CenterText = false;
                SaveButton.DrawImage = new Action<ControlBase, Graphics, Bitmap, Point>(DrawIconPreview);
                SaveButton.SelectItem += new Action<ControlBase, Point>(ShowCodeMenu);

                y = Height - PushButton.DefaultSize - 7;
                bool includeDelete = EditedRecord != null;
                x = 10;
                int buttonWidth = includeDelete ? (Width - 40) / 3 : (Width - 30) / 2;
                if (includeDelete)
                {
                    CancelButton = AddButton(StringTable.Lookup(178875), x, y, buttonWidth, new Action<ControlBase, Point>(ConfirmDelete));
                    x = CancelButton.Right + 10;
                }
                BrowseButton = AddButton(StringTable.Lookup(56644), x, y, buttonWidth, null);
                BrowseButton.Result = iDialogResult.Cancel;
                x = BrowseButton.Right + 10;
                ClearButton = AddButton(StringTable.Lookup(164042), x, y, buttonWidth, new Action<ControlBase, Point>(SaveLocation));
                ClearButton.Highlighted = true;
                FinishLayout();
            }

            private void DrawIconPreview(ControlBase control, Graphics g, Bitmap target, Point location)
            {
                Bitmap image = originalImage.Bitmap.Bitmap;
                int offset = (control.Height - image.Height) >> 1;
                System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(control.X + offset, control.Y + offset, image.Width, image.Height);
                g.DrawImage(image, bounds);
            }

            private void ShowCodeMenu(ControlBase sender, Point location)
            {
                lorriRo.Application.PopupMenu menu = lorriRo.Application.PopupMenu.CreateStringListSelectionMenu(this, StringTable.Lookup(165077), LocationRecord.IconFiles.Keys, SaveButton.Text, Platform.Instance.MousePosition, new Action<Coordinate, Point, string>(OnCodeSelected));
                foreach (var item in menu.menuView.Items)
                {
                    LocationRecord.IconEntry icon = LocationRecord.IconFiles[item.Text];
                    item.Image = icon.Bitmap;
                    item.ShowImage = true;
                }
                menu.Show();
            }

            private void OnCodeSelected(Coordinate coordinate, Point location, string code)
            {
                if (!LocationRecord.IconFiles.TryGetValue(code, out originalImage))
                    originalImage = LocationRecord.DefaultIcon.Icon;
                SaveButton.Text = code;
                if (LocationName == "" && !LocationRecord.IconsByKey.ContainsKey(code))
                    LocationName = code;
                ContentCanvas.RequestRender(StringTable.Lookup(207261));
            }

            private void ConfirmDelete(ControlBase sender, Point location)
            {
                if (EditedRecord == null)
                    return;
                iMessageBox.HighlightButtonIndex = 2;
                iDialogResult r = iMessageBox.ShowModal(this, "Are you sure you want to delete group " + EditedRecord.IconKey + "?", "Are you sure?", iMessageBox.Buttons.YesNo, StringTable.Lookup(164826), StringTable.Lookup(56644));
                if (r == iDialogResult.Yes)
                {
                    LocationRecord.IconsByKey.Remove(EditedRecord.IconKey);
                    LocationRecord.AllIcons.Remove(EditedRecord);
                    LocationRecord.SaveIconFile();
                    foreach (Group group in Controller.Instance.AllGroups)
                    {
                        bool changed = false;
                        foreach (CustomLocation loc in group.Locations)
                        {
                            if (loc.IconType != EditedRecord)
                                continue;
                            changed = true;
                            loc.IconType = LocationRecord.DefaultIcon;
                        }
                        if (changed)
                            group.Save();
                    }
                }
                EditedRecord = null;
                RefreshAndClose();
            }

            private void SaveLocation(ControlBase sender, Point location)
            {
                try
                {
                    if (string.IsNullOrEmpty(LocationName))
                    {
                        iMessageBox.ShowModal(this, "Group name cannot be empty.", "Error", iMessageBox.Buttons.OK);
                        return;
                    }
                    if (EditedRecord == null)
                    {
                        if (!LocationRecord.IconsByKey.TryGetValue(LocationName, out EditedRecord))
                        {
                            EditedRecord = new LocationRecord(LocationName);
                            LocationRecord.AllIcons.Add(EditedRecord);
                            LocationRecord.IconsByKey.Add(EditedRecord.IconKey, EditedRecord);
                        }
                    }
                    else if (EditedRecord.IconKey != LocationName)
                    {
                        if (LocationRecord.IconsByKey.ContainsKey(LocationName))
                        {
                            iMessageBox.ShowModal(null, "Group '" + LocationName + "' already exists.", "Error", iMessageBox.Buttons.OK);
                            return;
                        }
                        LocationRecord.IconsByKey.Remove(EditedRecord.IconKey);
                        LocationRecord.IconsByKey.Add(LocationName, EditedRecord);
                        EditedRecord.IconKey = LocationName;
                    }
                    EditedRecord.Icon = originalImage;
                    LocationRecord.SaveIconFile();
                    LocationRecord.ActiveDefault = EditedRecord;
                    RefreshAndClose();
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("CustomLocationEditor::OnOk", new object[] { ex });
                }
            }

            private void RefreshAndClose()
            {
                foreach (CustomLocation loc in CustomLocation.Controller.Instance.All)
                {
                    if (loc.IconType.IconKey == LocationName)
                        loc.IsRenderedLabelDirty = true;
                }
                AppState.MapEventRouter.Refresh();
                DialogResult = iDialogResult.OK;
                Close();
            }

            private void OnNameClicked(ControlBase sender, Point location)
            {
                Platform.Instance.ExecuteOnNextTick(new Action(PromptRename));
            }

            private void OpenOnMapRender()
            {
                AppServices.Schedule(StringTable.Lookup(207222), new Action(OpenEditor));
            }

            private void OpenEditor()
            {
                new LocationDialog(null) { SelectedGroup = EditedRecord }.Show();
            }

            private void PromptRename()
            {
                try
                {
                    string try1 = ValidatedInputDialog.ShowInputDialogWithLimit(this, "Edit Group Name", null, LocationName, 1, false, 25);
                    if (string.IsNullOrEmpty(try1))
                        return;
                    bool wasEmpty = string.IsNullOrEmpty(LocationName);
                    LocationName = try1;
                    if (wasEmpty && originalImage == LocationRecord.DefaultIcon.Icon)
                    {
                        LocationRecord.IconEntry icon;
                        if (LocationRecord.IconFiles.TryGetValue(try1, out icon))
                        {
                            originalImage = icon;
                            SaveButton.Text = try1;
                        }
                    }
                    ContentCanvas.RequestRender(StringTable.Lookup(189610));
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("CustomLocations::OnSelectRename", new object[] { ex });
                }
            }
        }
    }
}
