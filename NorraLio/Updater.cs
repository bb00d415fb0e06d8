using NorraLio.Core;
using Velopack;

namespace NorraLio;

/// <summary>アプリの更新（Velopack）。起動時に確かめてダウンロードし、再起動で入れる。</summary>
public static class Updater
{
    /// <summary>更新の配布先。</summary>
    const string FeedUrl = "https://updates.example/norralio/";

    static UpdateManager? _manager;
    static UpdateManager Manager => _manager ??= new UpdateManager(FeedUrl);

    /// <summary>
    /// The installed version; a copy that is not installed (a build run from its folder) shows
    /// the assembly version instead.
    /// </summary>
    public static string Version => Manager.CurrentVersion?.ToString()
        ?? typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>インストールして使っているか。</summary>
    public static bool IsInstalled => Manager.IsInstalled;

    /// <summary>ダウンロード済みで、再起動すると入る更新。無ければ null。</summary>
    public static VelopackAsset? Ready { get; private set; }

    /// <summary>更新を確かめ、あればダウンロードする。失敗したときだけ案内の文を返す。</summary>
    public static async Task<string?> CheckAsync()
    {
        if (!IsInstalled) return null;
        try
        {
            var info = await Manager.CheckForUpdatesAsync();
            if (info == null) return null;   // 最新
            await Manager.DownloadUpdatesAsync(info);
            Ready = info.TargetFullRelease;
            return null;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Update: " + ex);
            return "更新を確認できませんでした。インターネットにつながっているか確認してください。";
        }
    }

    /// <summary>更新を入れて再起動する。入れられないときは false。</summary>
    public static bool RestartNow()
    {
        if (Ready == null) return false;
        try
        {
            Manager.ApplyUpdatesAndRestart(Ready);
            return true;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Update restart: " + ex);
            return false;
        }
    }
}
