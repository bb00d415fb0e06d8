/*
 * Registers or changes the exam date for one subject with License.Current. The constructor chooses
 * its wording by whether a date is already registered and limits the picker to today through 400
 * days ahead. Register_Click checks the same range again, calls RegisterExamDateAsync and, on
 * success, closes with DialogResult true.
 */
using System.Windows;
using NorraLio.Core;

namespace NorraLio;

/// <summary>受験日の登録（または変更）。
/// 受験日が近づいたときの案内メールを目的とした登録であることは、画面の文言でも示す。</summary>
public partial class ExamDateWindow : Window
{
    private readonly string _subject;

    /// <param name="subject">受験する科目（Excel や Word）。</param>
    /// <param name="opensExam">続けて模擬試験を開くとき、ボタンの文言をそれに合わせる。</param>
    public ExamDateWindow(string subject, bool opensExam = false)
    {
        InitializeComponent();
        _subject = subject;
        string name = App.SubjectName(subject);
        // A non-null date puts the window into change mode.
        DateTime? current = License.Current.ExamDateFor(subject);
        if (current is not null)
        {    // 登録済みの受験日は、なおす画面として開く
            Title = HeadText.Text = "受験日の変更";
            LeadText.Text = $"{name} の受験日を変更します。";
            RegisterButton.Content = "変更する";
        }
        else
        {
            LeadText.Text = $"受験日を登録すると、{name} の模擬試験を受けられます。";
            // opensExam affects only the wording for a new registration.
            RegisterButton.Content = opensExam ? "登録して模擬試験を開く" : "登録する";
        }
        SubjectLabel.Text = $"{name} の受験日";
        DateBox.DisplayDateStart = DateTime.Today;
        DateBox.DisplayDateEnd = DateTime.Today.AddDays(400);
        // A registered date in the past is not preselected, so the user has to pick a new one.
        DateBox.SelectedDate = current is { } c && c >= DateTime.Today ? c : null;    // 登録済みならその日
        MailNote.Text = "登録すると、受験日が近づいたときの案内メールと、受験後の結果確認のメールを、購入時のメールアドレスにお送りします。配信はメール内のリンクからいつでも止められます。";
        Loaded += (_, _) => DateBox.Focus();   // ボタンへ移らず、日付を選ぶ
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (DateBox.SelectedDate is not { } picked) { MessageText.Text = "受験日を選んでください。"; return; }
        // Dropping the time part makes the range check work by day: today plus 400 days passes,
        // today plus 401 is rejected with the bad_date message.
        DateTime date = picked.Date;
        // 今日（今日を含む）から 400 日先まで
        if (date < DateTime.Today || date > DateTime.Today.AddDays(400))
        { MessageText.Text = License.Message("bad_date"); return; }
        RegisterButton.IsEnabled = false;
        MessageText.Text = "";
        License.Result r = await License.Current.RegisterExamDateAsync(_subject, date);
        RegisterButton.IsEnabled = true;
        // A network failure gets its own message here; every other error code goes through
        // License.Message.
        if (!r.Ok)
        { MessageText.Text = r.Error == "network" ? "サーバーにつながりませんでした。インターネットにつないでから、もう一度登録してください。" : License.Message(r.Error); return; }
        DialogResult = true;
    }
}
