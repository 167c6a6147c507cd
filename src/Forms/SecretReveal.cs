namespace ValnoVik.Forms;

/// <summary>
/// Masks a secret text box and puts a Show/Hide toggle inside its right edge, so the box can be
/// placed in a layout as it is.
/// </summary>
public static class SecretReveal
{
    public static Control Attach(TextBox box)
    {
        box.UseSystemPasswordChar = true;
        var toggle = new Button
        {
            Text = "Show",
            Dock = DockStyle.Right,
            Width = 48,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Cursor = Cursors.Hand,
            BackColor = UiTheme.PanelAlt,
            ForeColor = UiTheme.MutedText
        };
        toggle.FlatAppearance.BorderSize = 0;
        toggle.Click += (_, _) =>
        {
            box.UseSystemPasswordChar = !box.UseSystemPasswordChar;
            toggle.Text = box.UseSystemPasswordChar ? "Show" : "Hide";
        };
        box.Controls.Add(toggle);
        return box;
    }
}
