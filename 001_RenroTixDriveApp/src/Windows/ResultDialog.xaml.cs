using System.Windows;
using System.Windows.Media;

namespace RenroTix.Drive.App.Windows;

/// <summary>
/// A modal summary window that reports what a pass did, with a reason for anything
/// it left behind.
/// </summary>
public partial class ResultDialog : Window
{
    public ResultDialog(string title, string body, IEnumerable<(string Name, string Reason)> items)
    {
        InitializeComponent();
        FlowDirection = L.Flow;

        Heading.Text = title;
        Body.Text    = body;
        Body.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // ToList reads the sequence once, so the emptiness check below sees the same items.
        Items.ItemsSource = items.Select(i => new Item(i.Name, i.Reason)).ToList();

        BtnOk.Content = L.T("ok");

        // An empty list swaps the icon to the success style.
        if (!Items.Items.Cast<object>().Any())
        {
            // A clean pass has nothing to list — don't show an empty card.
            ItemsCard.Visibility = Visibility.Collapsed;
            IconTile.Background  = (Brush)FindResource("SuccessSoft");
            IconMark.Kind        = "check";
            IconMark.Foreground  = (Brush)FindResource("Success");
        }
    }

    public static void Show(Window? owner, string title, string body,
                            IEnumerable<(string Name, string Reason)> items)
    {
        var win = new ResultDialog(title, body, items);
        // A hidden or null owner cannot parent a modal window, so the dialog is centred on screen
        // instead.
        if (owner is { IsVisible: true }) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    public sealed record Item(string Name, string Reason);
}
