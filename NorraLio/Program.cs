/*
 * Application entry point: runs Velopack startup hooks, allows only one running instance per logon
 * session through a named mutex, then starts the WPF App.
 */
using System.Windows;
using Velopack;

namespace NorraLio;

public static class Program
{
    // 多重起動を防ぐ（Mutex は終了まで保持する）
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack のフック。初回起動（インストール直後）をマークする
        VelopackApp.Build().OnFirstRun(_ => Core.FirstOpen.MarkPending()).Run();
        // The Local\ prefix scopes the mutex name to the current logon session.
        using var mutex = new Mutex(true, @"Local\NorraLio.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("MOSじゃぱ はすでに起動しています。", "MOSじゃぱ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
