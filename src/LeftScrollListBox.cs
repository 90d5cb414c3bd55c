namespace TrackPixel;
/// <summary>
/// Setting this extended style moves the vertical scrollbar to the left side.
/// </summary>
public sealed class LeftScrollListBox : ListBox { protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x4000; return p; } } } // WS_EX_LEFTSCROLLBAR: scrollbar on the left side.
