// Rétroportage pour net48 et le WinForms de Mono, qui n'ont ni TaskDialog ni HighDpiMode :
// seulement les membres dont l'application se sert. Le dialogue est une vraie fenêtre modale
// au-dessus de la fenêtre propriétaire : titre, intitulé, texte et un bouton par TaskDialogButton.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class HighDpi
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr valeur);

    /// <summary>
    /// A C# extension block: callers can write Application.SetHighDpiMode(mode) on net48 and Mono,
    /// whose Application class lacks that static method.
    /// </summary>
    extension(Application)
    {
        /// <summary>Sous Windows 10 et après, la conscience DPI du processus ; ailleurs, rien.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            // Only PerMonitorV2 reaches the native call, and every other mode returns false with
            // nothing changed. Where user32.dll or its SetProcessDpiAwarenessContext export is
            // missing, the exception is caught and the result is false.
            try { return mode == HighDpiMode.PerMonitorV2 && SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }
}

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public sealed class TaskDialogButton(string text)
{
    public string Text { get; } = text;
    /// <summary>
    /// Each read of OK or Cancel builds a new instance, and the class keeps reference equality. A
    /// button is therefore matched only by the very instance placed in Buttons, or by its Text.
    /// </summary>
    public static TaskDialogButton OK => new("OK");
    public static TaskDialogButton Cancel => new("Annuler");
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public bool AllowCancel { get; set; }
}

public static class TaskDialog
{
    /// <summary>Montre la page et rend le bouton appuyé (TaskDialogButton.Cancel : Échap ou fermeture).</summary>
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation)
    {
        // This stays null until a button is clicked; both the FormClosing handler and the return
        // value read it.
        TaskDialogButton? choisi = null;
        // CenterOwner becomes FormStartPosition.CenterParent, which centres the dialog on the
        // owner passed to ShowDialog. The title-bar close box exists only when the page allows
        // cancel.
        using var f = new Form
        {
            Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ControlBox = page.AllowCancel, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        var pile = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(14), Dock = DockStyle.Fill };
        // A MaximumSize of 520 by 0 wraps the text at 520 pixels and leaves the height free to
        // grow.
        pile.Controls.Add(new Label { Text = page.Heading ?? "", AutoSize = true, MaximumSize = new Size(520, 0), Font = new Font(f.Font.FontFamily, 11f, FontStyle.Bold) });
        pile.Controls.Add(new Label { Text = page.Text ?? "", AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 8, 0, 12) });
        // Right-to-left flow, fed the buttons in reverse, shows them right-aligned and in page
        // order. With Buttons [OK, Annuler], Annuler is added first and sits rightmost, then OK
        // lands to its left, so the row reads OK, Annuler.
        var boutons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        foreach (var b in Enumerable.Reverse(page.Buttons))
        {
            var bouton = new Button { Text = b.Text, AutoSize = true, MinimumSize = new Size(90, 28) };
            bouton.Click += (_, _) => { choisi = b; f.Close(); };
            boutons.Controls.Add(bouton);
            // The default is DefaultButton, else the first button; it becomes the Enter button and
            // takes focus once the form is shown. Buttons[0] is read only inside the loop, so an
            // empty list never reaches it.
            if (b == (page.DefaultButton ?? page.Buttons[0])) { f.AcceptButton = bouton; f.Shown += (_, _) => bouton.Focus(); }
        }
        pile.Controls.Add(boutons);
        f.Controls.Add(pile);
        // KeyPreview lets the form see Escape before the focused button does.
        f.KeyPreview = true;
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && page.AllowCancel) { f.Close(); } };
        // When cancel is not allowed, this refuses any close that does not come from a button,
        // such as the title bar or Alt+F4. A click sets choisi before calling Close, so that close
        // goes through.
        f.FormClosing += (_, e) => e.Cancel = choisi is null && !page.AllowCancel;
        f.ShowDialog(owner);
        // choisi is null only after Escape or a title-bar close, and both are possible only with
        // AllowCancel; that case returns a fresh Cancel button.
        return choisi ?? TaskDialogButton.Cancel;
    }
}
