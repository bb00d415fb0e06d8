/*
 * Runs a dialog that registers or activates a license in one of two ways: send a one-time code to
 * an email address and verify it, or enter an activation code directly. Each button handler checks
 * its input locally and disables its button while awaiting Core.License.Current. It then
 * re-enables the button and passes the result to Done, which either shows the mapped error or
 * switches to the completion panel. ShowDone sets Succeeded, fills in the licensed subjects, the
 * email and bonus material links, and moves focus to the finish button. All messages share one
 * text block, whose brush marks success or error.
 */
using System.Windows;

namespace NorraLio
{
    /// <summary>ユーザー登録とアクティベートを行う画面。
    /// メールアドレスに届いた確認コード、またはアクティベート用コードでアクティベートする。</summary>
    public partial class ActivateWindow : Window
    {
        /// <summary>アクティベートを終えた（やめたり、途中で閉じたりしていない）か。</summary>
        public bool Succeeded { get; private set; }

        const string ContactForm = "https://forms.example/contact?topic=activation-code";

        /// <summary>
        /// Null when the parameterless constructor is used; ShowDone then falls back to the
        /// subjects the license reports.
        /// </summary>
        readonly IReadOnlyList<string>? _subjects;

        /// <param name="subjects">特典付き教材を出す講座（省くとアクティベートした講座）。</param>
        public ActivateWindow(IReadOnlyList<string> subjects) : this() => _subjects = subjects;

        /// <summary>
        /// The subjects constructor chains here through this(), so InitializeComponent runs before
        /// _subjects is assigned.
        /// </summary>
        public ActivateWindow()
        {
            InitializeComponent();
            // はじめの一手: メールアドレスの欄
            Loaded += (_, _) => EmailBox.Focus();
        }

        // 「メールアドレスで登録」と「コードでアクティベート」を切り替える。
        // 切り替えると、もう一方の欄に入れてあったものと案内は消す。
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // 読み込みの最初にも動くので、欄がまだ用意されていないときは何もしない
            if (EmailPanel is null) return;
            // IsChecked is a nullable bool, so a null state counts as the code mode, not the email
            // mode.
            bool byEmail = EmailTab.IsChecked == true;
            EmailPanel.Visibility = byEmail ? Visibility.Visible : Visibility.Collapsed;
            CodePanel.Visibility = byEmail ? Visibility.Collapsed : Visibility.Visible;
            MessageText.Text = "";
            (byEmail ? EmailBox : CodeBox).Focus();
        }

        private static readonly System.Windows.Media.Brush Ok =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
        private static readonly System.Windows.Media.Brush Ng =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));

        /// <summary>
        /// Error coloring is the default, so callers pass ok: true only for progress and success
        /// text.
        /// </summary>
        private void Show(string text, bool ok = false)
        {
            MessageText.Text = text;
            MessageText.Foreground = ok ? Ok : Ng;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text.Trim();
            if (email.Length == 0) { Show("メールアドレスを入力してください。"); return; }
            SendButton.IsEnabled = false; Show("送っています…", ok: true);
            var r = await Core.License.Current.SendOtpAsync(email);
            // The button comes back after both success and failure, so the user can retry or send
            // again.
            SendButton.IsEnabled = true;
            if (!r.Ok) { Show(Core.License.Message(r.Error)); return; }
            // The code panel appears only after the first successful send; later sends just keep
            // it visible under the relabelled button.
            OtpPanel.Visibility = Visibility.Visible;
            SendButton.Content = "もう一度送る";
            Show($"{email} に確認コードを送りました。届かないときは迷惑メールフォルダも見てください。", ok: true);
            OtpBox.Focus();
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            // 貼り付けた文字に混じった空白や改行は捨てて、数字 6 桁にする
            string code = new string(OtpBox.Text.Where(char.IsDigit).ToArray());
            // Only digits are kept, so " 123 456\n" becomes "123456" and passes, while "12345"
            // fails; char.IsDigit also accepts other Unicode decimal digits such as full-width
            // ones, which are kept unchanged.
            if (code.Length != 6) { Show("確認コード（6 桁）を入力してください。"); return; }
            VerifyButton.IsEnabled = false;
            // The address is read again from EmailBox at this point, trimmed the same way as in
            // Send_Click.
            var r = await Core.License.Current.VerifyOtpAsync(EmailBox.Text.Trim(), code);
            VerifyButton.IsEnabled = true;
            Done(r);
        }

        private async void Code_Click(object sender, RoutedEventArgs e)
        {
            string code = CodeBox.Text.Trim();
            if (code.Length == 0) { Show("アクティベート用コードを入力してください。"); return; }
            CodeButton.IsEnabled = false;
            var r = await Core.License.Current.ActivateCodeAsync(code);
            CodeButton.IsEnabled = true;
            Done(r);
        }

        /// <summary>
        /// Shared by the email-code and activation-code paths, so both report errors and success
        /// the same way.
        /// </summary>
        private void Done(Core.License.Result r)
        {
            if (!r.Ok) { Show(Core.License.Message(r.Error)); return; }
            ShowDone();
        }

        /// <summary>アクティベートできた状態で完了画面を出す。</summary>
        private void ShowDone()
        {
            // Set before the panels change, so once activation passes, a caller reading Succeeded
            // after any way of closing sees true.
            Succeeded = true;
            var license = Core.License.Current;
            // Subject ids are mapped to display names and joined, e.g. ["excel", "word"] gives
            // "Excel・Word".
            DoneSubjectsText.Text = string.Join("・", license.Subjects.Select(App.SubjectName));
            string email = license.Email ?? "";
            DoneEmailText.Text = email;
            // The label and the address are shown or hidden together; a null email becomes empty
            // and hides both.
            DoneEmailLabel.Visibility = DoneEmailText.Visibility = email.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // 特典付き教材
            string? root = Core.ProjectCatalog.FindContentRoot(AppContext.BaseDirectory);
            // Each subject, from the constructor list or else from the license, is passed with the
            // content root (possibly null) and its ownership to MaterialLink.For; subjects that
            // get a null url are dropped, and the rest become rows with display names.
            var bonuses = (_subjects ?? license.Subjects).Select(s => (s, url: Core.MaterialLink.For(root, s, license.Owns(s), Core.MaterialLink.FromActivation)))
                .Where(x => x.url is not null)
                .Select(x => new BonusRow(App.SubjectName(x.s), x.url!)).ToList();
            BonusList.ItemsSource = bonuses;
            // With no bonus rows, the whole bonus area is hidden.
            BonusBox.Visibility = bonuses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FormPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
            DoneButton.IsDefault = true;     // はじめるボタンが既定
            DoneButton.IsCancel = true;      // Esc でも終える
            DoneButton.Focus();              // Enter だけで進む
        }

        /// <summary>
        /// Row bound to BonusList; Bonus_Click expects the clicked element's Tag to hold the url.
        /// </summary>
        public sealed record BonusRow(string Name, string Url);

        private void Bonus_Click(object sender, RoutedEventArgs e)
        {
            // Only content elements such as a Hyperlink with a string Tag open a link; any other
            // sender is ignored.
            if (sender is System.Windows.FrameworkContentElement { Tag: string url })
                PanelWindow.OpenUrl(url);
        }

        private void Done_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Contact_Click(object sender, RoutedEventArgs e) => PanelWindow.OpenUrl(ContactForm);

        /// <summary>
        /// Closing here leaves Succeeded as it is.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
