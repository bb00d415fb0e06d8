/*
 * Starts the application: it installs a handler for unhandled UI-thread exceptions and gives every
 * window the app icon on load. It then restores leftovers from the Excel and Word hosts and shows
 * StartWindow. Static helpers choose an Office host for a project's app name and map subject and
 * app ids to display names.
 */
using System.Windows;
using NorraLio.Core;
using NorraLio.Office.Documents;
using NorraLio.Office.Excel;

namespace NorraLio
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnUnhandled;
            // すべてのウィンドウにアプリのアイコンを付ける
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                {
                    // The class handler fires on every Window's Loaded, but only windows without
                    // an icon get one; if loading the icon fails, the window keeps none and
                    // startup goes on.
                    if (s is Window w && w.Icon is null)
                        try
                        {
                            w.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                                new Uri("pack://application:,,,/app.ico"));
                        }
                        catch { }
                }));
            // Only an OfficeStartException from the Excel restore is caught and shown as a
            // warning, after which startup continues; the Word restore below has no such guard.
            try
            {
                // 前回の残りがあれば元に戻す
                ExcelHost.RestoreLeftovers();
            }
            catch (OfficeStartException ex)
            {
                MessageBox.Show(ex.Message, "MOS 演習", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            WordHost.RestoreLeftovers();
            new StartWindow().Show();
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppPaths.Log("Unhandled: " + e.Exception);
            MessageBox.Show("エラーが発生しました。\n\n" + e.Exception.Message, "MOS 演習",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message and
            // the log entry.
            e.Handled = true;
        }

        /// <summary>
        /// The app name is compared case-insensitively, so "Excel" gives an ExcelHost;
        /// registrySession is used only for Excel, and an unknown name throws
        /// NotSupportedException.
        /// </summary>
        public static IOfficeHost CreateHost(ProjectDef p, ExcelRegistrySession? registrySession = null) =>
            (p.App.ToLowerInvariant()) switch
            {
                "excel"      => new ExcelHost(registrySession),
                "word"       => new WordHost(true),
                "powerpoint" => new PowerPointHost(true),
                _ => throw new NotSupportedException("未対応のアプリ: " + p.App),
            };

        /// <summary>講座の表示名。</summary>
        public static string SubjectName(string subject) => subject switch
        {
            "excel" => "Excel", "excel-expert" => "Excel エキスパート",
            "word"  => "Word",  "word-expert"  => "Word エキスパート",
            "ppt"   => "PowerPoint",
            _ => subject,
        };

        /// <summary>アプリ名から Office の表示名。</summary>
        public static string OfficeName(string app) => app.ToLowerInvariant() switch
        {
            "excel" => "Excel", "word" => "Word", "powerpoint" => "PowerPoint", _ => "Office",
        };
    }
}
