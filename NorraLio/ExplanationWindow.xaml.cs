/*
 * Shows one task's explanation in a scrolling panel, built from the task's text and image blocks,
 * or else from its single explanation string, or else from a placeholder. Images are resolved
 * inside the project folder, loaded fully into memory and frozen. Any failure is logged and
 * replaced with a text notice. Esc or the close button closes the window.
 */
using System.Windows;
using NorraLio.Core;

namespace NorraLio;

public partial class ExplanationWindow : Window
{
    public ExplanationWindow()
    {
        InitializeComponent();
        // Esc で解説ウィンドウを閉じる
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
    }

    /// <param name="label">「問1」「模擬試験 問2」のような問題の呼び名。タイトル・見出しに使う。</param>
    public void ShowExplanation(ProjectDef project, TaskDef task, string label)
    {
        Title = "解説　" + label;
        QuestionLabel.Text = label;
        // Clearing first lets the same window show another task without adding to the previous
        // content.
        ExplanationContent.Children.Clear();

        // Blocks take precedence, and Explain is used only when the list is empty; a block with
        // both parts adds its text before its image, and blank parts are skipped.
        if (task.ExplainBlocks.Count > 0)
        {
            foreach (ExplanationBlock block in task.ExplainBlocks)
            {
                if (!string.IsNullOrWhiteSpace(block.Text)) AppendText(block.Text);
                if (!string.IsNullOrWhiteSpace(block.Image)) AddImage(project.Folder, block.Image);
            }
        }
        else AppendText(task.Explain ?? "この問題の解説はまだありません。");

        // Scrolls back to the top because the panel may still be scrolled from the previous task.
        ExplanationScroll.ScrollToTop();
    }

    private void AppendText(string text)
    {
        ExplanationContent.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 27,
            Margin = new Thickness(0, 0, 0, 14),
        });
    }

    private void AddImage(string folder, string relativePath)
    {
        try
        {
            // The trailing separator stops the prefix check from matching a sibling folder: for
            // folder C:\p\proj, "..\proj2\a.png" resolves to C:\p\proj2\a.png, which does not
            // start with "C:\p\proj\". A rooted relativePath replaces the folder in Path.Combine
            // and fails the same check.
            string folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string imagePath = Path.GetFullPath(Path.Combine(folderPath, relativePath));
            if (!imagePath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("解説画像のパスが不正です。");
            var source = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            source.BeginInit(); source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(imagePath); source.EndInit(); source.Freeze();
            // DownOnly together with MaxWidth set to the pixel width lets the image shrink to fit
            // a narrow window but never grow past its own size.
            ExplanationContent.Children.Add(new System.Windows.Controls.Image
            {
                Source = source, Stretch = System.Windows.Media.Stretch.Uniform,
                StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
                MaxWidth = source.PixelWidth, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 18),
            });
        }
        catch (Exception ex)
        {
            // A rejected path, a missing file or a decode error all end here; the notice takes the
            // image's place, so later blocks still appear.
            AppPaths.Log("Explanation image: " + ex.Message);
            AppendText("解説画像を読み込めませんでした。");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
