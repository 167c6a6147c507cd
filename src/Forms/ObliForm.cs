namespace ValnoVik.Forms;

/// <summary>The themed base form under its older name.</summary>
public class ObliForm : ElsatiaForm
{
}
