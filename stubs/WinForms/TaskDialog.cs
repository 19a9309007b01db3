// Stand-in for the WinForms task dialog (TaskDialog, TaskDialogPage, TaskDialogButton, ...), which
// .NET Framework 4.8 and Mono lack: a plain modal Form with the heading, the text and one button
// per page button; ShowDialog returns the button clicked. With SOLVIDOR_DIALOG_AUTOCLOSE set (tests),
// nothing is shown and ShowDialog returns the page's default button (else its first) at once.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum TaskDialogStartupLocation { CenterScreen = 0, CenterOwner = 1 }

public sealed class TaskDialogIcon
{
    private TaskDialogIcon() { }
    /// <summary>
    /// Only None exists in this stub; WinForms also offers Information, Warning, Error, Shield and
    /// other icons.
    /// </summary>
    public static TaskDialogIcon None { get; } = new();
}

public class TaskDialogButton
{
    private readonly DialogResult _standard;   // None for a button of the caller's own
    internal Action<TaskDialogButton>? Clicked; // set while the button's dialog is shown

    public TaskDialogButton() { }

    public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text; Enabled = enabled; AllowCloseDialog = allowCloseDialog;
    }

    private TaskDialogButton(string text, DialogResult standard) : this(text) { _standard = standard; }

    public string? Text { get; set; }
    public bool Enabled { get; set; } = true;
    public bool AllowCloseDialog { get; set; } = true;

    public static TaskDialogButton OK => new("OK", DialogResult.OK);
    public static TaskDialogButton Cancel => new("Cancel", DialogResult.Cancel);

    /// <summary>Clicks the button in its shown dialog (from any thread); does nothing while it is not shown.</summary>
    public void PerformClick() => Clicked?.Invoke(this);

    // Standard buttons are new objects on each use and equal by kind, as in WinForms.
    public override bool Equals(object? obj) =>
        _standard != DialogResult.None ? obj is TaskDialogButton b && b._standard == _standard : ReferenceEquals(this, obj);

    public static bool operator ==(TaskDialogButton? a, TaskDialogButton? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(TaskDialogButton? a, TaskDialogButton? b) => !(a == b);

    public override int GetHashCode() => _standard != DialogResult.None ? (int)_standard : base.GetHashCode();

    public override string ToString() => Text ?? "";

    internal bool IsCancel => _standard == DialogResult.Cancel;
}

public sealed class TaskDialogCommandLinkButton : TaskDialogButton
{
    public TaskDialogCommandLinkButton() { }

    public TaskDialogCommandLinkButton(string? text, string? descriptionText = null, bool enabled = true, bool allowCloseDialog = true)
        : base(text, enabled, allowCloseDialog) { DescriptionText = descriptionText; }

    public string? DescriptionText { get; set; }
}

public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton>;

/// <summary>
/// This stub's page has only these members; the WinForms page also has a footnote, an expander, a
/// verification check box, radio buttons and a progress bar.
/// </summary>
public class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// The stub keeps the icon but never draws it, whereas WinForms shows the page's icon.
    /// </summary>
    public TaskDialogIcon? Icon { get; set; }
    public bool AllowCancel { get; set; }
    public TaskDialogButtonCollection Buttons { get; set; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
    public event EventHandler? Created;
    public event EventHandler? Destroyed;
    internal void OnCreated() => Created?.Invoke(this, EventArgs.Empty);
    internal void OnDestroyed() => Destroyed?.Invoke(this, EventArgs.Empty);
}

public class TaskDialog
{
    private TaskDialog() { }

    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(null, page, startupLocation);

    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(owner, page, startupLocation);

    public static TaskDialogButton ShowDialog(IntPtr hwndOwner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(Control.FromHandle(hwndOwner), page, startupLocation);

    private static TaskDialogButton Show(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation location)
    {
        if (page is null) throw new ArgumentNullException(nameof(page));
        var buttons = page.Buttons.Count > 0 ? page.Buttons.ToList() : [TaskDialogButton.OK];
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SOLVIDOR_DIALOG_AUTOCLOSE")))
            return page.DefaultButton ?? buttons[0];

        TaskDialogButton? result = null;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ControlBox = page.AllowCancel, KeyPreview = true,
            ShowInTaskbar = owner is null,
            StartPosition = owner is not null && location == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12),
        };
        form.Controls.Add(column);
        if (!string.IsNullOrEmpty(page.Heading))
            column.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(460, 0), Font = new Font(form.Font.FontFamily, 11f, FontStyle.Bold) });
        if (!string.IsNullOrEmpty(page.Text))
            column.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 8, 3, 8) });
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Right };

        void Choose(TaskDialogButton b)
        {
            if (!b.AllowCloseDialog || result is not null) return;
            result = b;
            form.Close();
        }
        foreach (var b in buttons)
        {
            var link = b as TaskDialogCommandLinkButton;
            // Command links become ordinary left-aligned buttons stacked in the column, with the
            // description as a second line of their text, where WinForms draws native command
            // links.
            var control = new Button
            {
                Text = link is { DescriptionText.Length: > 0 } ? link.Text + "\n" + link.DescriptionText : b.Text,
                Enabled = b.Enabled, AutoSize = true, MinimumSize = link is null ? new Size(88, 0) : new Size(440, 0),
                TextAlign = link is null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
            };
            control.Click += (_, _) => Choose(b);
            b.Clicked = x => { if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(new Action(() => Choose(x))); };
            (link is null ? row : column).Controls.Add(control);
            if (Equals(b, page.DefaultButton)) form.AcceptButton = control;
        }
        if (row.Controls.Count > 0) column.Controls.Add(row);
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && page.AllowCancel) form.Close(); };
        // Closing without a button is the cancel answer, allowed only when the page allows it.
        form.FormClosing += (_, e) =>
        {
            if (result is not null) return;
            if (!page.AllowCancel && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            result = buttons.FirstOrDefault(b => b.IsCancel) ?? TaskDialogButton.Cancel;
        };
        form.Shown += (_, _) => page.OnCreated();
        form.FormClosed += (_, _) => page.OnDestroyed();
        try { form.ShowDialog(owner); }
        finally { foreach (var b in buttons) b.Clicked = null; }
        return result ?? TaskDialogButton.Cancel;
    }
}
