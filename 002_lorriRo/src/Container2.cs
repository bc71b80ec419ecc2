/// <summary>
/// A control container: AddControl places a control in it and returns the control.
/// </summary>
internal interface Container2
{
	T AddControl<T>(T control) where T : ControlBase;
}
