/*
 * Displays the end of today's application log in a read-only view, with buttons to reload it, open
 * the log folder in the system shell, or close the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using FastEdiMistral.Services;

namespace FastEdiMistral;

public partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();
        Title = "Лог — Fast-EDI-Mistral";
        TxtLogPath.Text = AppLog.TodayLogPath;
        Reload();
    }

    private void Reload()
    {
        TxtLog.Text = AppLog.ReadTail(80000);
        // Scrolling to the end keeps the newest entries visible after each reload.
        TxtLog.ScrollToEnd();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets it open even before any log exists.
            Directory.CreateDirectory(AppLog.LogDirectory);
            // Shell execution is needed to open a folder, since a directory cannot be run as a
            // program.
            Process.Start(new ProcessStartInfo { FileName = AppLog.LogDirectory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are shown to the user instead of ending the app.
            MessageBox.Show(this, ex.Message, "Лог");
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
