namespace ValnoVik.Forms;

/// <summary>
/// The themed base form: UiTheme's background, text colour and font. Child controls keep their
/// own styling, so the forms style them themselves.
/// </summary>
public class ElsatiaForm : Form
{
    public ElsatiaForm()
    {
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.BodyFont;
    }
}
