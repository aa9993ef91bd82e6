using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.App.Windows;

/// <summary>Sign-in: e-mail and password, then a verification code when the server asks for one.</summary>
public partial class SignInWindow : Window
{
    private readonly TaskCompletionSource<bool> _tcs = new();
    /// <summary>The server's ticket for the code step; null while on the password step.</summary>
    private string? _ticket;
    private bool _done, _busy;

    public SignInWindow()
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        Title = L.T("app");
        Heading.Text = L.T("signin.title");
        Sub.Text = L.T("signin.sub");
        LblEmail.Text = L.T("signin.email");
        LblPassword.Text = L.T("signin.password");
        BtnSignIn.Content = L.T("signin.btn");
        ForgotText.Text = L.T("signin.forgot");
        CreateText.Text = L.T("signin.create");
        OtpHeading.Text = L.T("otp.title");
        LblCode.Text = L.T("otp.code");
        BtnVerify.Content = L.T("otp.btn");
        BtnResend.Content = L.T("otp.resend");
        BtnBack.Content = L.T("otp.back");
        // RunAsync's task completes on close, with true only once the token was stored.
        Closed += (_, _) => _tcs.TrySetResult(_done);
        Loaded += (_, _) => Email.Focus();
    }

    public static Task<bool> RunAsync()
    {
        var w = new SignInWindow();
        w.Show();
        return w._tcs.Task;
    }

    private async void SignIn_Click(object s, RoutedEventArgs e) =>
        await CallAsync(BtnSignIn, async () => Finish(await App.S.Api.LoginAsync(Email.Text.Trim(), Password.Password)));

    private async void Verify_Click(object s, RoutedEventArgs e) =>
        await CallAsync(BtnVerify, async () => Finish(await App.S.Api.VerifyCodeAsync(_ticket!, Code.Text.Trim())));

    private async void Resend_Click(object s, RoutedEventArgs e) =>
        await CallAsync(BtnResend, async () => { await App.S.Api.ResendCodeAsync(_ticket!); ShowLine(Info, L.T("otp.sent")); });

    /// <summary>Back to e-mail and password; the ticket is dropped, so a new sign-in asks again.</summary>
    private void Back_Click(object s, RoutedEventArgs e)
    {
        _ticket = null;
        Code.Text = "";
        ShowStep(otp: false);
    }

    private void Forgot_Click(object s, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.Site.TrimEnd('/') + "/forgot-password");
    private void Create_Click(object s, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.Site.TrimEnd('/') + "/register");

    /// <summary>A code is asked for, or the answer carries the device token and sign-in is done.</summary>
    private void Finish(LoginResult r)
    {
        if (r.OtpRequired && r.OtpTicket is { } ticket)
        {
            _ticket = ticket;
            OtpSub.Text = L.F("otp.sub", Email.Text.Trim());
            ShowStep(otp: true);
            return;
        }
        App.S.StoreToken(r.Token!, r);
        _done = true;
        Close();
    }

    private void ShowStep(bool otp)
    {
        PSignIn.Visibility = otp ? Visibility.Collapsed : Visibility.Visible;
        POtp.Visibility = otp ? Visibility.Visible : Visibility.Collapsed;
        // Enter presses the button of the step on screen.
        BtnSignIn.IsDefault = !otp;
        BtnVerify.IsDefault = otp;
        Err.Visibility = Info.Visibility = Visibility.Collapsed;
        (otp ? Code : Email).Focus();
    }

    /// <summary>
    /// One server call at a time, its button off meanwhile. A refusal shows the server's message
    /// and marks the boxes it names; no answer at all (no connection, or the client's timeout)
    /// shows the offline line.
    /// </summary>
    private async Task CallAsync(Button button, Func<Task> call)
    {
        if (_busy) return;
        _busy = true;
        button.IsEnabled = false;
        var label = button.Content;
        if (button == BtnSignIn) button.Content = L.T("signin.working");
        Err.Visibility = Info.Visibility = Visibility.Collapsed;
        foreach (var box in new Control[] { Email, Password, Code }) { box.ClearValue(BorderBrushProperty); box.ToolTip = null; }
        try { await call(); }
        catch (ApiException ex)
        {
            ShowLine(Err, ex.Message);
            Mark(Email, ex.Field("email"));
            Mark(Password, ex.Field("password"));
            Mark(Code, ex.Field("code"));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { ShowLine(Err, L.T("err.offline")); }
        catch (Exception ex) { ShowLine(Err, L.F("err.generic", ex.Message)); }
        finally
        {
            _busy = false;
            button.IsEnabled = true;
            button.Content = label;
        }
    }

    private static void ShowLine(TextBlock line, string text)
    {
        line.Text = text;
        line.Visibility = Visibility.Visible;
    }

    /// <summary>A box the server found fault with gets the danger border and the reason as its tooltip.</summary>
    private static void Mark(Control box, string? why)
    {
        if (why is null) return;
        box.BorderBrush = Ui.Brush("Danger");
        box.ToolTip = why;
    }
}
