using System.Windows;

namespace NorraLio;

/// <summary>科目の選択。準備中の科目は並べるだけで選べない。</summary>
public partial class SubjectPickWindow : Window
{
    private sealed record Item(string Subject, string Label, bool CanChoose);

    /// <summary>選んだ科目。選ばずに閉じたときは null。</summary>
    public string? Selected { get; private set; }

    public SubjectPickWindow(IReadOnlyList<string> subjects, string? recorded, IReadOnlyList<string> preparing)
    {
        InitializeComponent();
        var items = subjects.Select(s => new Item(s, App.SubjectName(s), true))
            .Concat(preparing.Select(s => new Item(s, App.SubjectName(s) + "（準備中）", false))).ToList();
        SubjectList.ItemsSource = items;
        // 記録してある科目を選んだ状態で開く（無ければ何も選ばない）
        SubjectList.SelectedItem = items.FirstOrDefault(i => i.CanChoose && i.Subject == recorded);
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        if (SubjectList.SelectedItem is not Item { CanChoose: true } item) return;
        Selected = item.Subject;
        DialogResult = true;
    }

    private void SubjectList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 行の上でダブルクリックしたときだけ選ぶ
        if (e.OriginalSource is FrameworkElement { DataContext: Item }) Choose_Click(sender, e);
    }
}
