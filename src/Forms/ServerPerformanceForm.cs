/*
 * Shows a scrollable dialog that edits one server's `ServerPerformanceSettings` object in place.
 * The constructor builds the controls first and then calls `LoadSettings`, which copies the stored
 * values into them and clamps each one to its control's range. The Save button calls
 * `SaveSettings` to write every control back to the same object, then closes the dialog with OK.
 * Cancel writes nothing back, although `LoadSettings` may already have attached a new default
 * settings object to the server. `Header`, `Muted` and `Row` build the labels and horizontal rows
 * that stack in the top-down panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Per-server resource control: CPU priority, CPU affinity (which logical CPUs may run
/// the process), a sustained-load auto-restart when CPU or RAM stays above thresholds,
/// and hard memory/CPU limits. Changes apply on the next start.
/// </summary>
public sealed class ServerPerformanceForm : ObliForm
{
    private readonly ServerInstance _server;
    /// <summary>
    /// Its items are filled from `ServerPerformanceService.AllowedPriorities`, so their order
    /// decides what the fallback index 2 in `LoadSettings` selects.
    /// </summary>
    private readonly ComboBox _priority = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// Item index equals the logical CPU number, so checked indices can be saved directly as the
    /// affinity list.
    /// </summary>
    private readonly CheckedListBox _cpus = new CheckedListBox { Height = 150, Width = 420, MultiColumn = true, ColumnWidth = 80, CheckOnClick = true };
    private readonly CheckBox _autoRestart = new CheckBox { Text = "Auto-restart when load stays above thresholds", AutoSize = true };
    private readonly CheckBox _onCpu = new CheckBox { Text = "CPU % >=", AutoSize = true };
    /// <summary>
    /// These Minimum/Maximum bounds must match the `Math.Clamp` ranges in `LoadSettings`, because
    /// assigning a `Value` outside them throws `ArgumentOutOfRangeException`.
    /// </summary>
    private readonly NumericUpDown _cpuPercent = new NumericUpDown { Minimum = 10, Maximum = 100, Width = 80 };
    private readonly CheckBox _onRam = new CheckBox { Text = "RAM MB >=", AutoSize = true };
    private readonly NumericUpDown _ramMb = new NumericUpDown { Minimum = 256, Maximum = 1048576, Increment = 256, Width = 100 };
    private readonly NumericUpDown _sustained = new NumericUpDown { Minimum = 1, Maximum = 240, Width = 80 };
    private readonly NumericUpDown _cooldown = new NumericUpDown { Minimum = 5, Maximum = 1440, Width = 80 };
    /// <summary>
    /// 0 means no memory cap; `SaveSettings` raises any value from 1 to 127 up to 128.
    /// </summary>
    private readonly NumericUpDown _memoryLimitMb = new NumericUpDown { Minimum = 0, Maximum = 4194304, Increment = 512, Width = 110 };
    private readonly NumericUpDown _cpuLimitPercent = new NumericUpDown { Minimum = 0, Maximum = 100, Width = 80 };

    public ServerPerformanceForm(ServerInstance server)
    {
        _server = server;
        Text = "Performance - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(580, 720);
        // Setting `MinimumSize` equal to `Size` stops the user from shrinking the dialog below its
        // starting size.
        MinimumSize = Size;

        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = UiTheme.Background };

        root.Controls.Add(Header("CPU priority"));
        // Items must exist before `LoadSettings` sets `SelectedIndex`, which it calls at the end
        // of the constructor.
        _priority.Items.AddRange(ServerPerformanceService.AllowedPriorities);
        UiTheme.StyleComboBox(_priority);
        root.Controls.Add(_priority);

        root.Controls.Add(Header("CPU affinity (none checked = all CPUs)"));
        // The list holds at most 64 entries; on a 96-CPU machine only CPU 0 to CPU 63 appear, and
        // stored indices of 64 or more are skipped on load.
        for (var i = 0; i < Math.Min(Environment.ProcessorCount, 64); i++)
        {
            _cpus.Items.Add($"CPU {i}");
        }

        root.Controls.Add(_cpus);

        root.Controls.Add(Header("Sustained-load auto-restart"));
        root.Controls.Add(_autoRestart);
        root.Controls.Add(Row(_onCpu, _cpuPercent));
        root.Controls.Add(Row(_onRam, _ramMb));
        root.Controls.Add(Row(Muted("Sustained for (minutes)"), _sustained));
        root.Controls.Add(Row(Muted("Cooldown between restarts (minutes)"), _cooldown));
        root.Controls.Add(Muted("Priority/affinity apply on next start. Auto-restart is evaluated on the resource monitor interval."));

        root.Controls.Add(Header("Hard limits (Windows Job Object)"));
        root.Controls.Add(Row(Muted("Memory cap MB (0 = off)"), _memoryLimitMb));
        root.Controls.Add(Row(Muted("CPU cap % of whole machine (0 = off)"), _cpuLimitPercent));
        // `Math.Max(1, ...)` keeps the per-core figure from dividing by zero; with 8 logical CPUs
        // the text reads 100/8 = 12.5%.
        root.Controls.Add(Muted(
            "Applied when the server starts (restart a running server to apply). The cap covers the server and any child processes. " +
            "Memory: allocations above the cap fail, so the server will usually crash or log out-of-memory; a warning event is logged and the crash watchdog handles restarts. " +
            "CPU: the server is throttled to the cap (never killed). The CPU % is of all logical CPUs, independent of affinity. " +
            $"This machine has {Environment.ProcessorCount} logical CPUs, so 100/{Environment.ProcessorCount} = {100.0 / Math.Max(1, Environment.ProcessorCount):0.#}% is about one core."));

        var save = new Button { Text = "Save", Width = 110, Height = 32 };
        var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(cancel);
        save.Click += (_, _) =>
        {
            SaveSettings();
            DialogResult = DialogResult.OK;
            Close();
        };
        root.Controls.Add(Row(save, cancel));
        Controls.Add(root);
        CancelButton = cancel;

        // Runs last because it indexes the already-filled priority and CPU items.
        LoadSettings();
    }

    private void LoadSettings()
    {
        // `??=` attaches a fresh default settings object to the server when none exists, even if
        // the dialog is later cancelled.
        var settings = _server.Performance ??= new ServerPerformanceSettings();
        var priorityIndex = Array.FindIndex(ServerPerformanceService.AllowedPriorities, p => p.Equals(settings.PriorityClass, StringComparison.OrdinalIgnoreCase));
        // A null or unrecognised stored priority matches nothing (index -1), so the third allowed
        // priority is selected instead.
        _priority.SelectedIndex = priorityIndex < 0 ? 2 : priorityIndex;

        // Indices outside the listed CPUs are ignored here, and since only checked items are
        // saved, they are dropped on the next save.
        foreach (var cpu in settings.AffinityCpus.Where(c => c >= 0 && c < _cpus.Items.Count))
        {
            _cpus.SetItemChecked(cpu, true);
        }

        _autoRestart.Checked = settings.AutoRestartEnabled;
        _onCpu.Checked = settings.AutoRestartOnCpu;
        // Clamping keeps out-of-range stored values from throwing; for example, a stored CPU
        // threshold of 5 displays as 10 and is saved as 10 if the user clicks Save.
        _cpuPercent.Value = (decimal)Math.Clamp(settings.AutoRestartCpuPercent, 10, 100);
        _onRam.Checked = settings.AutoRestartOnRam;
        _ramMb.Value = (decimal)Math.Clamp(settings.AutoRestartRamMb, 256, 1048576);
        _sustained.Value = (decimal)Math.Clamp(settings.SustainedMinutes, 1, 240);
        _cooldown.Value = (decimal)Math.Clamp(settings.CooldownMinutes, 5, 1440);
        _memoryLimitMb.Value = (decimal)Math.Clamp(settings.MemoryLimitMb, 0, 4194304);
        _cpuLimitPercent.Value = (decimal)Math.Clamp(settings.CpuRateLimitPercent, 0, 100);
    }

    private void SaveSettings()
    {
        var settings = _server.Performance ??= new ServerPerformanceSettings();
        // `SelectedIndex` is always set by `LoadSettings`, so the "Normal" fallback applies only
        // if no item is selected.
        settings.PriorityClass = _priority.SelectedItem as string ?? "Normal";
        // An empty list means no CPU was checked, which the header describes as using all CPUs.
        settings.AffinityCpus = _cpus.CheckedIndices.Cast<int>().ToList();
        settings.AutoRestartEnabled = _autoRestart.Checked;
        settings.AutoRestartOnCpu = _onCpu.Checked;
        settings.AutoRestartCpuPercent = (double)_cpuPercent.Value;
        settings.AutoRestartOnRam = _onRam.Checked;
        settings.AutoRestartRamMb = (long)_ramMb.Value;
        settings.SustainedMinutes = (int)_sustained.Value;
        settings.CooldownMinutes = (int)_cooldown.Value;
        var memoryLimit = (long)_memoryLimitMb.Value;
        // Keeps 0 as off but raises tiny caps to 128 MB; a typed value of 100 is saved as 128,
        // while 512 is kept unchanged.
        settings.MemoryLimitMb = memoryLimit > 0 && memoryLimit < 128 ? 128 : memoryLimit;
        settings.CpuRateLimitPercent = (int)_cpuLimitPercent.Value;
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 10, 0, 4)
    };

    /// <summary>
    /// A zero maximum height with a 480-pixel maximum width lets long AutoSize text wrap onto more
    /// lines instead of widening the panel.
    /// </summary>
    private static Label Muted(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(480, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 0)
    };

    /// <summary>
    /// Places the given controls side by side without wrapping, in argument order.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }
}
