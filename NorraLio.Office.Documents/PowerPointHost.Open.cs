using System.Diagnostics;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed partial class PowerPointHost
{
    public void Open(ProjectDef project, HostSnapshot? resume = null)
    {
        if (_app is not null) throw new InvalidOperationException("先に現在の演習を終了してください。");
        // The PowerPoint process IDs present before launch tell a PowerPoint started here from one
        // the user already had open; only the former is quit and, if needed, ended by Close.
        var beforeIds = Process.GetProcessesByName("POWERPNT").Select(p => p.Id).ToHashSet();
        _project = project;
        try
        {
            MaterialsDirectory = PracticeMaterials.Prepare(project, resume is not null);
            var type = Type.GetTypeFromProgID("PowerPoint.Application") ?? throw new InvalidOperationException("Microsoft PowerPoint が見つかりません。");
            _app = Activator.CreateInstance(type)!;
            dynamic app = _app!;
            _pid = OfficeWindows.ProcessId((int)app.HWND);
            _ownsApplication = !beforeIds.Contains(_pid);
            if (_ownsApplication)
                using (var process = Process.GetProcessById(_pid)) _ownedProcess = (_pid, process.StartTime.ToUniversalTime().Ticks);
            // PowerPoint refuses Visible = 0, so a hidden session only opens the file without a
            // window.
            if (_visible) app.Visible = -1;

            string path = WordHost.CopyWorkingFile(project, resume);
            string fileName = path;
            byte[] stored = File.ReadAllBytes(path);
            if (EncryptedOfficeFile.IsEncrypted(stored))
            {
                // Presentations.Open has no password argument; the read password goes in the file
                // name as "path::password::". A copy saved after the learner set the ppt.password
                // value is tried with that password as well as the setup one.
                string password = project.Tasks.SelectMany(t => t.Checks).Where(c => c.Str("type") == "ppt.password").Select(c => c.Str("password"))
                    .Concat(project.Setup.Select(s => s.Str("openPassword"))).Where(v => v is not null).Distinct()
                    .FirstOrDefault(candidate => EncryptedOfficeFile.Decrypt(stored, candidate) is not null)
                    ?? throw new InvalidOperationException("資料の読み取りパスワードが問題の指定値と異なります。");
                fileName = path + "::" + password + "::";
            }
            // The read-only-recommended flag is removed from the working copy so the file opens
            // without the prompt; Suspend and grading put it back.
            else _readOnlyRecommended = PowerPointReadOnlyRecommended.Strip(path);
            _presentation = app.Presentations.Open(fileName, 0, 0, _visible ? -1 : 0);

            // On resume the stored start state is kept, so files saved during the session are not
            // taken for files that were already there.
            _initialFiles = resume?.ValidationState is { } state
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(state) ?? throw new InvalidDataException("開始時の保存先の状態を読み取れません。")
                : project.Tasks.SelectMany(t => t.Checks).Where(c => c.Str("type") == PowerPointSavedPdfCheck.Type)
                    .Select(c => c.Str("filename")!).Distinct()
                    .ToDictionary(name => name, name => WordSavedFileCheck.Fingerprint(WordSavedFileCheck.PathFor(name)));
            if (resume?.Settings is { } settings)
                (JsonSerializer.Deserialize<PowerPointSessionSettings>(settings) ?? throw new InvalidDataException("印刷設定の保存状態を読み取れません。")).Apply(_presentation!);
        }
        catch
        {
            Close();
            throw;
        }
    }
}
