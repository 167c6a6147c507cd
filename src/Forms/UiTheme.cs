/*
 * Defines a shared color palette and fonts and applies them to WinForms controls. ApplyToForm
 * colors the form and then walks its control tree depth-first through ApplyToControls, which
 * styles each control by its concrete type with ApplyToControl before going into its children. The
 * Style helpers can also be called directly. The generic pass gives every Button the secondary
 * look, so primary or danger styling must be applied after any theme pass or it is overwritten.
 * StyleContextMenu installs a renderer backed by a nested color table, so menu highlights use the
 * accent color.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValnoVik.Forms;

public static class UiTheme
{
    /// <summary>
    /// The styling methods below read these colors; they are static readonly, so the values are
    /// fixed once the type is initialized.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(15, 23, 42);
    public static readonly Color Panel = Color.FromArgb(17, 24, 39);
    public static readonly Color PanelAlt = Color.FromArgb(30, 41, 59);
    public static readonly Color InputBackground = Color.FromArgb(2, 6, 23);
    public static readonly Color Accent = Color.FromArgb(56, 189, 248);
    public static readonly Color AccentDark = Color.FromArgb(2, 132, 199);
    public static readonly Color Text = Color.FromArgb(229, 231, 235);
    public static readonly Color MutedText = Color.FromArgb(148, 163, 184);
    public static readonly Color Border = Color.FromArgb(51, 65, 85);
    public static readonly Color Success = Color.FromArgb(34, 197, 94);
    public static readonly Color Warning = Color.FromArgb(245, 158, 11);
    public static readonly Color Danger = Color.FromArgb(239, 68, 68);

    /// <summary>
    /// Each read constructs a new Font, so two reads return distinct objects rather than one shared
    /// instance.
    /// </summary>
    public static Font TitleFont => new("Segoe UI", 18, FontStyle.Bold);
    public static Font SubtitleFont => new("Segoe UI", 9, FontStyle.Regular);
    public static Font HeaderFont => new("Segoe UI", 10, FontStyle.Bold);
    public static Font BodyFont => new("Segoe UI", 9, FontStyle.Regular);

    /// <summary>
    /// Sets the form's own colors and font first and then recurses through nested controls;
    /// controls with no explicit Font inherit the form's font as an ambient property.
    /// </summary>
    public static void ApplyToForm(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Text;
        form.Font = BodyFont;
        ApplyToControls(form.Controls);
    }

    /// <summary>
    /// Depth-first: each control is styled and then its children are visited, so nesting of any
    /// depth is covered. An empty collection does nothing.
    /// </summary>
    public static void ApplyToControls(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            ApplyToControl(control);
            if (control.HasChildren)
            {
                ApplyToControls(control.Controls);
            }
        }
    }

    public static void ApplyToControl(Control control)
    {
        // Set for every control, including types that match no case below, so unmatched controls
        // still get the theme text color.
        control.ForeColor = Text;

        // The first matching case wins, so derived types are tested before their bases.
        // CheckedListBox comes before ListBox, and TableLayoutPanel, FlowLayoutPanel and TabPage
        // come before Panel, so a TabPage gets Panel rather than Background. CheckBox and
        // RadioButton derive from ButtonBase, not Button, so the Button case does not catch them.
        switch (control)
        {
            case Button button:
                StyleSecondaryButton(button);
                break;
            case TextBox textBox:
                StyleTextBox(textBox);
                break;
            case DataGridView grid:
                StyleGrid(grid);
                break;
            case ComboBox comboBox:
                StyleComboBox(comboBox);
                break;
            case NumericUpDown numeric:
                numeric.BackColor = InputBackground;
                numeric.ForeColor = Text;
                break;
            case CheckedListBox list:
                list.BackColor = InputBackground;
                list.ForeColor = Text;
                break;
            case ListBox listBox:
                listBox.BackColor = InputBackground;
                listBox.ForeColor = Text;
                break;
            case CheckBox checkBox:
                checkBox.BackColor = Panel;
                checkBox.ForeColor = Text;
                break;
            case RadioButton radioButton:
                radioButton.BackColor = Panel;
                radioButton.ForeColor = Text;
                break;
            // Transparent lets the parent's background show through, so labels match the panel or
            // form that holds them.
            case Label label:
                label.BackColor = Color.Transparent;
                label.ForeColor = Text;
                break;
            case GroupBox groupBox:
                groupBox.BackColor = Panel;
                groupBox.ForeColor = Text;
                break;
            case TabPage tabPage:
                tabPage.BackColor = Panel;
                tabPage.ForeColor = Text;
                break;
            case TableLayoutPanel tableLayout:
                tableLayout.BackColor = Background;
                break;
            case FlowLayoutPanel flowLayout:
                flowLayout.BackColor = Background;
                break;
            case Panel panel:
                panel.BackColor = Background;
                break;
        }
    }

    /// <summary>
    /// Builds a centered label that fills its container, in muted text. Its font takes BodyFont's
    /// family at 11 points, so a change to BodyFont's family carries over to it.
    /// </summary>
    public static Label CreateEmptyStateLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = MutedText,
            BackColor = Background,
            Font = new Font(BodyFont.FontFamily, 11, FontStyle.Regular),
            Padding = new Padding(24)
        };
    }

    /// <summary>
    /// Hover switches to Accent, and press returns to AccentDark, which is the same as the resting
    /// BackColor.
    /// </summary>
    public static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = AccentDark;
        button.ForeColor = Color.White;
        button.Font = HeaderFont;
        button.Height = 34;
        button.AutoSize = true;
        button.Padding = new Padding(10, 4, 10, 4);
        button.FlatAppearance.BorderColor = Accent;
        button.FlatAppearance.MouseOverBackColor = Accent;
        button.FlatAppearance.MouseDownBackColor = AccentDark;
    }

    public static void StyleSecondaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = PanelAlt;
        button.ForeColor = Text;
        button.Font = BodyFont;
        button.Height = 32;
        button.AutoSize = true;
        button.Padding = new Padding(9, 4, 9, 4);
        button.FlatAppearance.BorderColor = Border;
        button.FlatAppearance.MouseOverBackColor = Border;
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(71, 85, 105);
    }

    /// <summary>
    /// The press color equals the resting BackColor, so only hover gives visible feedback. The
    /// Danger border sets these buttons apart from secondary ones.
    /// </summary>
    public static void StyleDangerButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(127, 29, 29);
        button.ForeColor = Color.White;
        button.Font = BodyFont;
        button.Height = 32;
        button.AutoSize = true;
        button.Padding = new Padding(9, 4, 9, 4);
        button.FlatAppearance.BorderColor = Danger;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 28, 28);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(127, 29, 29);
    }

    public static void StyleTextBox(TextBox textBox)
    {
        textBox.BackColor = InputBackground;
        textBox.ForeColor = Text;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.Font = BodyFont;
    }

    public static void StyleComboBox(ComboBox comboBox)
    {
        comboBox.BackColor = InputBackground;
        comboBox.ForeColor = Text;
        comboBox.FlatStyle = FlatStyle.Flat;
        comboBox.Font = BodyFont;
    }

    /// <summary>
    /// EnableHeadersVisualStyles must be false, or the system visual style overrides the column
    /// header colors set below. Header selection colors equal the normal header colors, so headers
    /// do not change when cells are selected. Alternating rows get their own shade.
    /// </summary>
    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Panel;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Border;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = PanelAlt;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
        grid.ColumnHeadersDefaultCellStyle.Font = HeaderFont;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = PanelAlt;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Text;
        grid.DefaultCellStyle.BackColor = Panel;
        grid.DefaultCellStyle.ForeColor = Text;
        grid.DefaultCellStyle.SelectionBackColor = AccentDark;
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.DefaultCellStyle.Font = BodyFont;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(21, 32, 50);
        grid.AlternatingRowsDefaultCellStyle.ForeColor = Text;
        grid.RowHeadersDefaultCellStyle.BackColor = Panel;
        grid.RowHeadersDefaultCellStyle.ForeColor = Text;
        grid.RowHeadersVisible = false;
    }

    /// <summary>
    /// Each call creates a new renderer and color table. The renderer supplies the menu's
    /// highlight, border, margin and separator colors from the nested table.
    /// </summary>
    public static void StyleContextMenu(ContextMenuStrip menu)
    {
        menu.BackColor = Panel;
        menu.ForeColor = Text;
        menu.RenderMode = ToolStripRenderMode.Professional;
        menu.Renderer = new ToolStripProfessionalRenderer(new ElsatiaMenuColorTable());
    }

    /// <summary>
    /// Overrides only these colors; every other professional-renderer color falls back to the
    /// ProfessionalColorTable defaults. The image margin uses Panel at all three gradient stops, so
    /// it renders as a flat color.
    /// </summary>
    private sealed class ElsatiaMenuColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => UiTheme.Accent;
        public override Color MenuItemBorder => UiTheme.Accent;
        public override Color ToolStripDropDownBackground => UiTheme.Panel;
        public override Color ImageMarginGradientBegin => UiTheme.Panel;
        public override Color ImageMarginGradientMiddle => UiTheme.Panel;
        public override Color ImageMarginGradientEnd => UiTheme.Panel;
        public override Color SeparatorDark => UiTheme.Border;
        public override Color SeparatorLight => UiTheme.Border;
    }
}
