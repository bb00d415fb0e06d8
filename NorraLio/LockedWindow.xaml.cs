/*
 * Tells the user that a paid task needs the product version, shown modally over an owner window.
 * The private constructor makes the static Show the only entry point. The product button hands the
 * stored subject and origin to the product-page opener, then closes.
 */
using System.Windows;

namespace NorraLio;

/// <summary>有料問題を開いたときのお知らせ（製品ページへの案内）。</summary>
public partial class LockedWindow : Window
{
    private readonly string _subject, _from;

    private LockedWindow(string title, string subject, string from)
    {
        InitializeComponent();
        TitleText.Text = "「" + title + "」は製品版で解けます";
        _subject = subject; _from = from;
    }

    public static void Show(Window owner, string title, string subject, string from)
    {
        var w = new LockedWindow(title, subject, from) { Owner = owner };
        w.ShowDialog();
    }

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        StartWindow.OpenProductPage(_subject, _from);
        Close();
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
