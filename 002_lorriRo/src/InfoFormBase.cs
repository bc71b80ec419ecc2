/*
 * Base class for information dialogs that lay out label and data rows and push buttons on a
 * content panel, and that show, hide and close themselves through that panel. InitializeComponents
 * must run before any rows are built, because it sets the fonts that BuildItemPair measures with.
 * Rows stack downward from ControlBase.LastBottom, each pair sized to its taller cell.
 * SetVisibility clears ControlBase.LastCreated and re-renders. Pressing Enter on the content panel
 * closes the form through ExecuteClose; that handler is attached in InitializeComponents and
 * detached in OnCloseCleanup.
 */
using System;
using System.Drawing;
using lorriRo;

internal
class
InfoFormBase: FormBase
{
	protected InfoFormBase(lorriRo.IForm a, bool _showClickToDrag)
	{
		showClickToDrag = _showClickToDrag;
		// A null owner falls back to AppState.MainForm, which TryPrepareLayout later uses to
		// center this form.
		Owner= a ?? AppState.MainForm;
	}
	/// <summary>
	/// No explicit owner, and the click-to-drag flag is on.
	/// </summary>
	protected InfoFormBase(): this(null, true)
	{
	}
	protected virtual void InitializeComponents()
	{
		_initFormTitle();
		// Label, data and hint fonts use the three base fonts directly, while body, title and
		// button fonts are scaled copies of them. BodyStyle and TitleStyle stay null until this
		// runs.
		DataStyle= BaseStyle;
		LabelStyle= SecondaryStyle;
		HintStyle= PrimaryStyle;
		BodyStyle= FontScaling.ScaleFont(BaseStyle);
		TitleStyle= FontScaling.ScaleFont(SecondaryStyle);
		ButtonStyle= FontScaling.ScaleFont(PrimaryStyle);
		FinishLayout();
	}

	protected override void Dispose(bool disposing)
	{
		// Only the icon's bitmap is released here, not the Icon layer itself.
		if (Icon != null && Icon.ImageBitmap != null)
		{
			Icon.ImageBitmap.Dispose();
		}

		base.Dispose(disposing);
	}

	protected void ShowHostMessage()
	{
		if (ContentPanel != null)
		{
			ContentPanel.RequestRedraw(StringTable.Lookup(169804));
		}
	}

	/// <summary>
	/// By default, selecting an item closes the form; subclasses override this to react
	/// differently.
	/// </summary>
	protected virtual void OnItemSelected(ControlBase sender, Point location)
	{
		Close();
	}

	protected override void OnReset()
	{
		base.OnReset();
		// Clears the flag that SetVisibility sets.
		visibilityChanged = false;
	}

	protected override bool TryPrepareLayout()
	{
		try
		{
			// Dropping the cached icon bitmap and nulling it makes the next render start without
			// it. Failures in this block are only logged, and layout continues.
			if (Icon != null)
			{
				if (Icon.ImageBitmap != null)
				{
					Icon.ImageBitmap.Dispose();
					Icon.ImageBitmap = null;
				}
			}

			Invalidate();
			RequestRender();
		}
		catch (Exception ex)
		{
			lorriRo.Log.WarnLimited(StringTable.Lookup(169892), this, ex);
		}
		
		ContentCanvas.ArmClickWindow();
		SetVisibility(true);
		// ClientSize is synced to Size only when the form is at least 50 pixels tall.
		if (Size.Height >= 50)
		{
			if (ClientSize != Size)
			{
				ClientSize = Size;
			}
		}

		Owner.CenterChildForm(this);
		if (ContentPanel != null)
		{
			ContentPanel.RequestRedraw(StringTable.Lookup(169952));
		}

		return base.TryPrepareLayout();
	}

	/// <summary>
	/// 		Closes each of the given forms.
	/// </summary>
	/// <param name="a">The forms to close.</param>
	protected void CloseForms(params FormBase[] a)
	{
		// Null entries are skipped, and an exception while closing one form is logged without
		// stopping the rest.
		foreach (var form in a)
		{
			if (form == null)
			{
				continue;
			}
            try
            {
                form.Close();
            }
            catch (Exception ex)
            {
                lorriRo.Log.Error(StringTable.Lookup(169983), TypeName, form.TypeName, ex);
            }
		}
	}

	protected PushButton CreateButton(
					string text,
					ref int x,
					ref int y,
					ref int i,
					Action<ControlBase, Point> paction
					)
	{
		// The counter is incremented before the button is built, so it includes this button. The
		// button sits at the incoming x and y, and AdvancePosition then moves them for the next
		// call.
		i++;
		if (lorriRo.Constants.IsLandscapeMode)
		{
			// In landscape mode, one looked-up substring in the caption is replaced by another.
			if (text.Contains(StringTable.Lookup(35801)))
			{
				text= text.Replace(StringTable.Lookup(35801), StringTable.Lookup(47022));
			}
		}

		PushButton ret= new PushButton(text, new Rectangle(x, y, ButtonWidth, ButtonHeight));

		if (paction != null)
		{
			ret.Click+= paction;
		}

		this.AddControl<PushButton>(ret);

		AdvancePosition(ref x, ref y, ref i);

		return ret;
	}

	/// <summary>
	/// Subclasses override this to move x and y, and may use i, so that successive buttons do not
	/// overlap; the default leaves them unchanged.
	/// </summary>
	protected virtual void AdvancePosition(ref int x, ref int y, ref int i)
	{
		// no position changing by default
	}

	public void Hide()
	{
		SetVisibility(false);
	}

	public void SetVisibility(bool a)
	{
		// Hiding an already hidden form does nothing, but showing always runs the full refresh,
		// even when the form is visible.
		if (!Visible && !a)
		{
			return;
		}

		visibilityChanged= true;

		ContentPanel.ApplyVisibility(a);
		ControlBase.LastCreated= null;
		OnBeforeShow();
		ContentPanel.Invalidate();

		if (a)
		{
			// A render is requested only when showing.
			ContentCanvas.RequestRender(StringTable.Lookup(169474));
		}
	}
	protected virtual void OnBeforeShow()
	{
	}

	private void _initFormTitle()
	{
		if (ContentPanel != null)
		{
			ContentPanel.EnterPressed += _onFormTitleClick;
		}
	}

	protected override void OnCloseCleanup()
	{
		base.OnCloseCleanup();
		if (ContentPanel != null)
		{
			ContentPanel.EnterPressed -= _onFormTitleClick;
		}
	}
	protected void OnScrollUp(ControlBase sender, Point location)
	{
		// The form is redisplayed only when StepRating reports true.
		if (FontSizes.StepRating(1))
		{
			SetVisibility(true);
		}
	}
	protected void OnScrollDown(ControlBase sender, Point location)
	{
		if (FontSizes.StepRating(-1))
		{
			SetVisibility(true);
		}
	}
	private void _onFormTitleClick()
	{
		// The Enter key closes through ExecuteClose, which ignores its argument and runs
		// OnBeforeClose before Close.
		ExecuteClose(OkButton);
	}
	protected void ExecuteClose(ControlBase a)
	{
		OnBeforeClose();
		Close();
	}
	protected virtual void OnBeforeClose()
	{
	}

	protected LabelLayer CreateRow(string text_label, string text_data, int extra_height)
	{
		// The row goes at column 0, one pixel below the last control's bottom, using the default
		// widths plus any extra height.
		return CreateItemPair(
						text_label,
						text_data,
						false,
						0,
						ControlBase.LastBottom+ 1,
						LabelWidth,
						ContentWidth,
						extra_height
						);
	}
	protected LabelLayer CreateItem(string text_label, string text_data)
	{
		return CreateItemPair(text_label, text_data, false, 0, ControlBase.LastBottom+ 1, LabelWidth, ContentWidth, 0);
	}
	protected LabelLayer CreateCheckedItem(string text_label, string text_data, bool _wordWrap)
	{
		return CreateItemPair(text_label, text_data, _wordWrap, 0, ControlBase.LastBottom+ 1, LabelWidth, ContentWidth, 0);
	}
	protected LabelLayer CreateItemWithLayout(
					string text_label,
					string text_data,
					bool _wordWrap,
					int _left,
					int _top,
					int _label_width,
					int _data_width
					)
	{
		return CreateItemPair(text_label, text_data, _wordWrap, _left, _top, _label_width, _data_width, 0);
	}
	protected LabelLayer CreateItemPair(
					string text_label,
					string text_data,
					bool _wordWrap,
					int _left,
					int _top,
					int _label_width,
					int _data_width,
					int _extra_height
					)
	{
		// Both cells are added to the content panel; the data cell becomes HintControl and the
		// label cell is returned.
		LabelLayer[] pair = BuildItemPair(text_label, text_data, _wordWrap, _left, _top, _label_width, _data_width, _extra_height);
		foreach (var item in pair)
		{
			ResolveElement(item);
		}
		HintControl= pair[1];
		return pair[0];
	}
	public LabelLayer[] BuildItemPair(
					string text_label,
					string text_data,
					bool _wordWrap,
					int _left,
					int _top,
					int _label_width,
					int _data_width,
					int _extra_height
					)
	{
		// Empty or null texts are replaced with a looked-up string so that measuring never sees an
		// empty value.
		if (string.IsNullOrEmpty(text_label))
		{
			text_label = StringTable.Lookup(47022);
		}
		if (string.IsNullOrEmpty(text_data))
		{
			text_data = StringTable.Lookup(47022);
		}
		// Text is measured 10 pixels narrower than its cell.
		Size sizeData = BodyStyle.MeasureWrapped(text_data, _data_width - 10);
		Size sizeLabel = TitleStyle.MeasureWrapped(text_label, _label_width - 10);

		// Both cells share one height, so the row stays aligned. For example, data 40 high, label
		// 20 and extra 0 give 44.
		int height = Math.Max(sizeData.Height, sizeLabel.Height) + 4;
		height += _extra_height;

		var label= new LabelLayer(
					text_label,
					new Rectangle(_left, _top, _label_width, height),
					5,
					LabelStyle,
					LabelBackgroundBrush,
					LabelTextColor
					);
		// The data cell starts right after the label cell.
		var data= new LabelLayer(
					text_data,
					new Rectangle(_left + _label_width, _top, _data_width, height),
					5,
					DataStyle,
					DataBackgroundBrush,
					DataTextColor
					);
		return new LabelLayer[] { label, data };
	}
	protected LabelLayer Caption;
	protected ImageLayer2 Icon;
	protected PushButton OkButton;
	protected BitmapFont BaseStyle= FontScaling.LargeCoordinateFont;
	protected BitmapFont SecondaryStyle= FontScaling.Font13Regular;
	protected BitmapFont PrimaryStyle= FontScaling.LargeLabelFont;
	protected BitmapFont BodyStyle;
	protected BitmapFont TitleStyle;
	protected BitmapFont ButtonStyle;
	protected BitmapFont LabelStyle;
	protected BitmapFont DataStyle;
	protected BitmapFont HintStyle;
	/// <summary>
	/// These static theme brushes and colors are shared by every info form.
	/// </summary>
	public static readonly ThemeBrush LabelBackgroundBrush= ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.LabelBackground);
	public static readonly ThemeBrush DataBackgroundBrush= ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.DataBackground);
	public static readonly lorriRo.iColor LabelTextColor= lorriRo.iColors.UI.InfoForms.LabelText;
	public static readonly lorriRo.iColor DataTextColor= lorriRo.iColors.UI.InfoForms.DataText;
	public static readonly ThemeBrush HeaderBackgroundBrush= ThemeBrush.GetOrCreateFromIColor(lorriRo.iColors.UI.InfoForms.HeaderBackground);
	public static readonly lorriRo.iColor HeaderTextColor= lorriRo.iColors.UI.InfoForms.HeaderText;

	/// <summary>
	/// A value of zero or less means LabelWidth returns a layout default instead.
	/// </summary>
	private int labelWidth;
	protected int ButtonWidth= 150;
	protected int ButtonHeight= 60;
	protected LabelLayer HintControl;
	protected ControlBase ResolveElement(ControlBase a)
	{
		return ContentPanel.AddControl(a);
	}
	protected int ScaledPadding
	{
		get
		{
			return (int)Math.Round((double)(FontScaling.layoutScale * ContentPanel.HeaderHeight));
		}
	}
	protected int LabelWidth
	{
		get
		{
			// Defaults are not cached, so they follow the current mode on each read. Compact
			// layout uses 110, or 132 at high density, and WeatherBriefingForm uses 96, or 115.
			// Otherwise the width is 162, or 202.
			if (labelWidth <= 0)
			{
				if (lorriRo.Constants.IsCompactLayout)
				{
					if (this is WeatherBriefingForm)
					{
						if (FontScaling.isHighDensity)
						{
							return 115;
						}
						return 96;
					}
					if (FontScaling.isHighDensity)
					{
						return 132;
					}
					return 110;
				}
				if (FontScaling.isHighDensity)
				{
					return 202;
				}
				return 162;
			}
			return labelWidth;
		}
		set
		{
			labelWidth = value;
		}
	}
	protected int ContentWidth
	{
		get
		{
			// The remaining panel width after the label column. For example, a 480-pixel panel
			// with a 162 label gives 318.
			return ContentPanel.Width - LabelWidth;
		}
	}
	private bool visibilityChanged;
	private bool showClickToDrag;
}
