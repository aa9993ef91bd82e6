/*
 * A modal dialog that sets, changes or only checks the PIN held in App.S.Pin, in a mode chosen by
 * the constructor flag and the static entry point. SetNew hides the current-PIN field, Change
 * shows every field, and VerifyCurrent also hides the new and confirm fields. Ok_Click runs the
 * checks in order and shows each failure inline, leaving the dialog open. Success sets
 * DialogResult to true, which each entry point turns into its bool.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenroTix.Drive.Core.Security;

namespace RenroTix.Drive.App.Windows;

/// <summary>Set or change the protection PIN, PasswordBox so nothing is echoed.</summary>
public partial class PinDialog : Window
{
    private readonly bool _change;
    /// <summary>
    /// Only VerifyCurrent sets this, in the object initializer after the constructor has run; it
    /// makes Ok_Click stop once the current PIN checks out.
    /// </summary>
    private bool _verifyOnly;

    public PinDialog(bool change)
    {
        InitializeComponent();
        FlowDirection = L.Flow;

        _change      = change;
        Heading.Text = change ? L.T("sec.change") : L.T("sec.set");
        Sub.Text     = L.T("sec.sub");

        LblCurrent.Text = L.T("sec.current");
        LblNew.Text     = L.T("sec.new");
        LblConfirm.Text = L.T("sec.confirm");
        BtnOk.Content     = L.T("ok");
        BtnCancel.Content = L.T("cancel");
        LblCurrent.Visibility = Current.Visibility = change ? Visibility.Visible : Visibility.Collapsed;

        // Deferred to Loaded so focus lands once the window is shown: on the current-PIN field
        // when it is visible, otherwise on the new one.
        Loaded += (_, _) => (change ? Current : New).Focus();
    }

    public static bool SetNew(Window owner) =>
        new PinDialog(false) { Owner = owner }.ShowDialog() == true;

    public static bool Change(Window owner) =>
        new PinDialog(true) { Owner = owner }.ShowDialog() == true;

    /// <summary>Verifies the current PIN only — used before removing the app so nobody else can.</summary>
    public static bool VerifyCurrent(Window owner)
    {
        var dlg = new PinDialog(true) { Owner = owner, _verifyOnly = true };
        dlg.LblNew.Visibility = dlg.New.Visibility = dlg.LblConfirm.Visibility = dlg.Confirm.Visibility
            = Visibility.Collapsed;
        dlg.Heading.Text = L.T("sec.remove");
        return dlg.ShowDialog() == true;
    }

    private void Confirm_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled, so the default button does not run Ok_Click a second time for the same key.
        if (e.Key == Key.Enter) { e.Handled = true; Ok_Click(sender, e); }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Err.Visibility = Visibility.Collapsed;
        var pin = App.S.Pin;

        if (_change)
        {
            // The lockout is checked before Verify, so no PIN is tried while it lasts.
            if (pin.LockedFor > TimeSpan.Zero)
            {
                Fail(L.F("sec.locked", Fmt(pin.LockedFor)));
                return;
            }
            if (!pin.Verify(Current.Password))
            {
                Fail(L.T("sec.wrong"));
                return;
            }
            if (_verifyOnly)
            {
                Current.Password = "";
                DialogResult     = true;
                Close();
                return;
            }
        }

        // Reached directly in set mode, or in change mode only after the current PIN passed.
        if (!PinLock.IsValidPin(New.Password))
        {
            Fail(L.T("sec.invalid"));
            return;
        }
        if (New.Password != Confirm.Password)
        {
            Fail(L.T("sec.mismatch"));
            return;
        }

        pin.Set(New.Password);
        // The boxes are cleared after saving so the entered PINs don't stay in the controls.
        New.Password = Confirm.Password = Current.Password = "";
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Whole minutes round up and seconds truncate: 90 s gives 1.5 minutes, ceiling 2, "2 min";
    /// 45.7 s gives "45 s".
    /// </summary>
    public static string Fmt(TimeSpan t) =>
        t.TotalMinutes >= 1 ? $"{(int)Math.Ceiling(t.TotalMinutes)} min" : $"{(int)t.TotalSeconds} s";

    private void Fail(string m)
    {
        Err.Text = m;
        Err.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
