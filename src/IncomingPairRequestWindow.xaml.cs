using System.Windows;

namespace megasync.Client;

public partial class IncomingPairRequestWindow : Window
{
    public IncomingPairRequestWindow(string fromId, string fromName)
    {
        InitializeComponent();
        NameText.Text = fromName;
        IdText.Text = MainWindow.FormatId(fromId);
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
