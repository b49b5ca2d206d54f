namespace BD2ModDesktop;

/// <summary>
/// A flat button: Primary gives the filled accent look, otherwise white with a thin border.
/// </summary>
internal sealed class ClearButton : Button
{
    internal ClearButton()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        FlatAppearance.BorderColor = Color.FromArgb(205, 212, 225);
        Primary = false;
    }

    internal bool Primary
    {
        set
        {
            BackColor = value ? Color.FromArgb(48, 77, 190) : Color.White;
            ForeColor = value ? Color.White : Color.FromArgb(26, 36, 53);
            FlatAppearance.BorderSize = value ? 0 : 1;
        }
    }
}
