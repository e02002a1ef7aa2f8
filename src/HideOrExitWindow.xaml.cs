/*
 * Code-behind for a modal dialog that asks whether to hide or exit. Each button records a Choice
 * in ResultChoice, sets DialogResult and closes the window. Hide and Exit give DialogResult true;
 * Cancel, or closing the window any other way, leaves ResultChoice at Cancel.
 */
using System.Windows;

namespace FastEdiMistral;

public partial class HideOrExitWindow : Window
{
    public enum Choice { Cancel, Hide, Exit }

    public Choice ResultChoice { get; private set; } = Choice.Cancel;

    public HideOrExitWindow()
    {
        InitializeComponent();
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        ResultChoice = Choice.Hide;
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ResultChoice = Choice.Exit;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ResultChoice = Choice.Cancel;
        DialogResult = false;
        Close();
    }
}
