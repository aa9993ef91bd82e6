/*
 * Gates the app behind a PIN prompt: Enter or the unlock button checks the entered PIN against the
 * shared PIN lock, showing a lockout time or a wrong-PIN message on failure. On success it raises
 * Unlocked and then closes; Quit ends the app instead.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RenroTix.Drive.Core.Security;

namespace RenroTix.Drive.App.Windows;

public partial class LockWindow : Window
{
    private bool _unlocked;
    public event Action? Unlocked;

    public LockWindow()
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        Heading.Text = L.T("lock.title");
        Sub.Text = L.T("lock.sub");
        BtnUnlock.Content = L.T("lock.unlock");
        Forgot.Text = L.T("lock.forgot");
        BtnQuit.Content = L.T("lock.quit");
        Loaded += (_, _) => Pin.Focus();
    }

    private void Pin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Unlock_Click(sender, e);
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var pinLock = App.S.Pin;
        // This runs before Verify, so no attempt is made while a lockout is still running.
        if (pinLock.LockedFor > TimeSpan.Zero) { Fail(L.F("sec.locked", PinDialog.Fmt(pinLock.LockedFor))); return; }
        if (!pinLock.Verify(Pin.Password))
        {
            Pin.Password = "";
            // LockedFor is read again because a failed attempt can itself start a lockout;
            // otherwise the plain wrong-PIN text is shown.
            Fail(pinLock.LockedFor > TimeSpan.Zero ? L.F("sec.locked", PinDialog.Fmt(pinLock.LockedFor)) : L.T("sec.wrong"));
            return;
        }
        Pin.Password = "";
        _unlocked = true;
        // Handlers run before Close is called.
        Unlocked?.Invoke();
        Close();
    }

    private void Fail(string m)
    {
        Err.Text = m;
        Err.Visibility = Visibility.Visible;
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => App.Instance.QuitNow();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        _ = _unlocked;
    }
}
