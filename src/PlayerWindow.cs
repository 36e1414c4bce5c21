/*
 * Hosts the app's web pages in a WebView2 control inside a form, with a status panel that covers
 * the browser while it loads or fails. Loading starts when the form is shown: a pending data move
 * is finished first, then the browser is created with the profile's data folder, its event
 * handlers and start-up scripts are attached, and the start page is opened. The account page can
 * ask for a small set of actions over the web message channel, and RunSettingsAction and
 * CheckPreviewUpdates run them on the UI thread. Closing and updating use IsGameRunning to decide
 * whether to warn or stop.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Every await here is followed by an IsDisposed check, because the user can close the form while a
/// browser call or dialog is still pending.
/// </summary>
internal sealed class PlayerWindow : Form
{
    private const string StartPage = "https://app.player-portal.example/app-client/";
    private const string OfficialSite = "https://player-portal.example/";
    private const string MembershipStore = "https://store.player-portal.example/item/00000000000000000000000000000000";
    private const string PreviewVersion = "0.1.2";

    private readonly PreviewProfile previewProfile;
    /// <summary>
    /// Set while a storage or update action is running, so a second request that arrives during the
    /// folder picker or the download is dropped.
    /// </summary>
    private bool changingSettings;
    /// <summary>
    /// Last storage message, kept in a field so the account page can ask for it again after it
    /// reloads.
    /// </summary>
    private string storageNotice;
    private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill };
    private readonly Label status = new Label { AutoSize = true };
    private readonly Button retry = new Button { Text = "重试", AutoSize = true, Visible = false };
    private readonly FlowLayoutPanel loading = new FlowLayoutPanel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(24),
        FlowDirection = FlowDirection.TopDown,
        BackColor = Color.FromArgb(246, 244, 233),
        ForeColor = Color.FromArgb(29, 55, 40)
    };
    /// <summary>
    /// Page the retry button reopens; it only ever holds addresses that passed IsSolnetiaPage.
    /// </summary>
    private string retryPage = StartPage;

    public PlayerWindow()
    {
        previewProfile = new PreviewProfile(Application.StartupPath);
        Text = "SOLNETIA Windows 轻量试玩";
        Size = new Size(1120, 760);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        loading.Controls.Add(status);
        loading.Controls.Add(retry);
        // Both controls fill the form, so which one is visible depends only on z-order; SetStatus
        // brings the panel to the front and a successful navigation brings the browser back.
        Controls.Add(browser);
        Controls.Add(loading);
        SetStatus("正在打开 SOLNETIA…", false);
        // The retry button is made visible only from handlers that are attached after CoreWebView2
        // exists, so CoreWebView2 is not null here.
        retry.Click += delegate { SetStatus("正在打开 SOLNETIA…", false); browser.CoreWebView2.Navigate(retryPage); };
        FormClosing += ConfirmClose;
        Shown += InitializeBrowser;
    }

    private async void InitializeBrowser(object sender, EventArgs e)
    {
        CoreWebView2 core = null;
        try
        {
            // The pending move runs before the environment is created, because it changes the
            // folder that CurrentPath returns. It runs on the thread pool so the form keeps
            // painting.
            if (previewProfile.HasPendingMove)
            {
                SetStatus("正在迁移试玩资料…", false);
                storageNotice = await Task.Run(delegate { return previewProfile.ApplyPending(); });
                if (IsDisposed) { return; }
            }
            string userDataPath = previewProfile.CurrentPath;
            // A null first argument uses the installed runtime; the user data folder comes from
            // the profile, so moved data is what gets loaded.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataPath, null);
            if (IsDisposed) { return; }
            await browser.EnsureCoreWebView2Async(environment);
            if (IsDisposed) { return; }
            core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            // Preview is a plain WebView2 host, not a COM-automation host page.
            core.Settings.AreHostObjectsAllowed = false;
            browser.KeyDown += delegate(object source, KeyEventArgs args)
            {
                // Only a bare F8 is handled. The page function is called with optional chaining,
                // so a page that does not define it does nothing.
                if (args.KeyCode != Keys.F8 || args.Modifiers != Keys.None) { return; }
                args.Handled = true;
                BeginInvoke(new Action(async delegate
                {
                    try
                    {
                        if (!IsDisposed && IsSolnetiaPage(core.Source))
                        {
                            await core.ExecuteScriptAsync("window.solnetiaPreviewRestoreTools?.()");
                        }
                    }
                    catch (InvalidOperationException) { }
                    catch (System.Runtime.InteropServices.COMException) { }
                }));
            };
            core.WebMessageReceived += delegate(object source, CoreWebView2WebMessageReceivedEventArgs args)
            {
                // This is the only web-to-host channel. Keep it limited to the
                // app-owned account controls; never forward arbitrary page input.
                Uri page;
                // Trailing slashes are trimmed, so "/account" and "/account/" pass, but
                // "/account/x" does not.
                if (!Uri.TryCreate(args.Source, UriKind.Absolute, out page) ||
                    !IsSolnetiaPage(args.Source) || page.AbsolutePath.TrimEnd('/') != "/account")
                {
                    return;
                }

                string action;
                // Non-string messages make this call throw, and they are ignored.
                try { action = args.TryGetWebMessageAsString(); }
                catch (ArgumentException) { return; }
                if (action != "solnetia-preview-storage" &&
                    action != "solnetia-preview-check-update" &&
                    action != "solnetia-preview-storage-status") { return; }

                // The handler queues the work instead of awaiting it, so the event returns at
                // once. RunSettingsAction checks the page again because it may have navigated away
                // by the time the work runs.
                BeginInvoke(new Action(async delegate { await RunSettingsAction(core, action); }));
            };
            // SourceChanged also fires on in-page address changes, which NavigationStarting does
            // not see, so retry reopens the latest page.
            core.SourceChanged += delegate { if (IsSolnetiaPage(core.Source)) { retryPage = core.Source; } };
            core.NewWindowRequested += delegate(object source, CoreWebView2NewWindowRequestedEventArgs args)
            {
                // Handled is always set, so no popup window is ever created. App links open in
                // this same view, and only the two exact address strings go to the system browser.
                args.Handled = true;
                var frame = args.OriginalSourceFrameInfo;
                if (!args.IsUserInitiated || frame == null || !IsSolnetiaPage(frame.Source)) { return; }
                if (IsSolnetiaPage(args.Uri)) { core.Navigate(args.Uri); return; }
                if (args.Uri == OfficialSite || args.Uri == MembershipStore) { OpenExternalLink(args.Uri); }
            };
            core.NavigationStarting += delegate(object source, CoreWebView2NavigationStartingEventArgs args)
            {
                // For example, plain http, another host or port 8443 is cancelled before any
                // request is sent.
                if (!IsSolnetiaPage(args.Uri)) { args.Cancel = true; return; }
                retryPage = args.Uri;
            };
            core.NavigationCompleted += delegate(object source, CoreWebView2NavigationCompletedEventArgs args)
            {
                // A page that loads with a status of 400 or more counts as a failure, even though
                // the navigation itself succeeded.
                if (args.IsSuccess && args.HttpStatusCode < 400)
                {
                    loading.Hide();
                    browser.BringToFront();
                    return;
                }
                // A replaced navigation is not a user-visible failure.
                if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    SetStatus("暂时无法打开 SOLNETIA，请检查网络后重试。", true);
                }
            };
            core.ProcessFailed += delegate(object source, CoreWebView2ProcessFailedEventArgs args)
            {
                // When the browser process is gone, this view cannot navigate again, so no retry
                // is offered. When only the renderer exits, retry can reload the page. Fullscreen
                // is turned off first in both cases so the status panel appears in a normal
                // window.
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    SetFullscreen(false);
                    SetStatus("SOLNETIA 的浏览器组件已退出，请关闭窗口后重新打开试玩版。", false);
                }
                else if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    SetFullscreen(false);
                    SetStatus("SOLNETIA 页面已中断，请重试。", true);
                }
            };
            core.ContainsFullScreenElementChanged += delegate { SetFullscreen(core.ContainsFullScreenElement); };

            // Both scripts are registered before the first navigation, in this order, so they run
            // on every document, including the start page. A missing resource gives a null stream,
            // which the last catch below reports.
            foreach (string resource in new[] { "preview-settings.js", "preview.js" })
            {
                using (StreamReader reader = new StreamReader(
                    typeof(PlayerWindow).Assembly.GetManifestResourceStream(resource)))
                {
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(await reader.ReadToEndAsync());
                }
            }
            if (!IsDisposed) { core.Navigate(StartPage); }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            SetStatus("这台电脑缺少 Microsoft Edge WebView2 运行时。安装后重新打开 SOLNETIA。", false);
        }
        catch (IOException ex)
        {
            SetStatus("无法打开试玩资料。" + ex.Message, false);
        }
        catch (Exception)
        {
            SetStatus("SOLNETIA 轻量试玩版暂时无法启动。请关闭窗口后重试。", false);
        }
    }

    private async Task RunSettingsAction(CoreWebView2 core, string action)
    {
        Uri page;
        if (IsDisposed || !Uri.TryCreate(core.Source, UriKind.Absolute, out page) ||
            !IsSolnetiaPage(core.Source) || page.AbsolutePath.TrimEnd('/') != "/account")
        {
            return;
        }

        // A status request is answered before the busy check, so it still works while another
        // action is running.
        if (action == "solnetia-preview-storage-status")
        {
            if (storageNotice != null) { core.PostWebMessageAsString("storage:" + storageNotice); }
            return;
        }

        if (changingSettings) { return; }
        changingSettings = true;
        try
        {
            // Storage and update actions are refused while a game appears to be running, and a
            // timed-out check counts as running.
            if (await IsGameRunning(core)) { return; }

            if (action == "solnetia-preview-storage")
            {
                string selected;
                using (var dialog = new FolderBrowserDialog())
                {
                    string current = previewProfile.CurrentPath;
                    dialog.Description = "请选择 C 盘或 D 盘上的文件夹。当前试玩资料：" + current;
                    dialog.SelectedPath = Path.GetDirectoryName(current);
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    selected = dialog.SelectedPath;
                }

                string notice = previewProfile.ScheduleMove(selected, core.BrowserProcessId);
                // A null result from ScheduleMove is reported as the chosen folder already being
                // in use.
                storageNotice = notice == null ?
                    "当前已经在使用此位置。" :
                    "安装位置已选好。退出并重新打开试玩版后，会复制已下载游戏和存档。";
                core.PostWebMessageAsString("storage:" + storageNotice);
            }
            else
            {
                await CheckPreviewUpdates(core);
            }
        }
        catch (IOException ex) { if (!IsDisposed) { core.PostWebMessageAsString("storage:" + ex.Message); } }
        catch (UnauthorizedAccessException) { if (!IsDisposed) { core.PostWebMessageAsString("storage:此目录不能写入，请另选一个目录。"); } }
        catch (InvalidOperationException) { }
        finally { changingSettings = false; }
    }

    private async Task CheckPreviewUpdates(CoreWebView2 core)
    {
        PreviewUpdates updates = new PreviewUpdates(PreviewVersion, Application.StartupPath);
        if (!updates.ChannelConfigured)
        {
            core.PostWebMessageAsString("update:轻量版更新渠道尚未启用。");
            return;
        }

        try
        {
            core.PostWebMessageAsString("update:正在检查轻量版更新…");
            PreviewUpdateOffer offer = await updates.CheckAsync();
            if (IsDisposed) { return; }
            if (offer == null)
            {
                core.PostWebMessageAsString("update:轻量版已经是最新版本。");
                return;
            }

            if (MessageBox.Show(this, "发现轻量版 " + offer.Version + "，是否下载并安装？试玩资料会保留。",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                core.PostWebMessageAsString("update:已取消安装轻量版更新。");
                return;
            }

            core.PostWebMessageAsString("update:正在下载并校验更新…");
            PreparedPreviewUpdate prepared = await updates.PrepareAsync(offer);
            // The game check runs again after the download, because a game may have started while
            // the user waited.
            if (IsDisposed || await IsGameRunning(core)) { return; }
            await prepared.LaunchAsync();
            // Setting closeApproved stops ConfirmClose from cancelling this close to ask a
            // question.
            closeApproved = true;
            Close();
        }
        catch (PreviewUpdateUnavailableException) { if (!IsDisposed) { core.PostWebMessageAsString("update:轻量版更新渠道尚未启用。"); } }
        catch (Exception) { if (!IsDisposed) { core.PostWebMessageAsString("update:轻量版暂时无法更新，请稍后重试。"); } }
    }

    private static async Task<bool> IsGameRunning(CoreWebView2 core)
    {
        try
        {
            // Do not let a stalled in-page save leave the native picker or
            // installer blocked before the app/page invariant can be checked.
            Task<string> script = core.ExecuteScriptAsync(
                "Boolean(document.querySelector('.remake-overlay:not([hidden])'))");
            // The page check has 1200 ms. If the script takes longer, for example 2 s, WhenAny
            // returns the delay and the game counts as running. ExecuteScriptAsync returns JSON,
            // so only the exact text "false" means no game.
            Task completed = await Task.WhenAny(script, Task.Delay(1200));
            return completed != script || await script != "false";
        }
        catch (InvalidOperationException) { return true; }
        catch (System.Runtime.InteropServices.COMException) { return true; }
    }

    private bool checkingClose;
    private bool closeApproved;
    private bool fullscreen;
    private FormWindowState previousWindowState;

    private void SetFullscreen(bool enabled)
    {
        // Repeated calls with the same value do nothing, so previousWindowState keeps the state
        // from before fullscreen.
        if (enabled == fullscreen) { return; }
        fullscreen = enabled;
        if (fullscreen)
        {
            previousWindowState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = previousWindowState;
        }
    }

    /// <summary>
    /// Cancel must be set before the first await, because the close event has already finished by
    /// the time the await resumes. Once the user approves, closeApproved is set and Close is queued
    /// again, so the second pass returns at the top. Closes that the user did not start, and closes
    /// before the browser exists, are never stopped.
    /// </summary>
    private async void ConfirmClose(object sender, FormClosingEventArgs args)
    {
        if (args.CloseReason != CloseReason.UserClosing || closeApproved) { return; }
        CoreWebView2 core = browser.CoreWebView2;
        if (core == null) { return; }
        args.Cancel = true;
        // Further close clicks during the check are cancelled without opening a second dialog.
        if (checkingClose) { return; }
        checkingClose = true;
        try
        {
            bool gameRunning = await IsGameRunning(core);
            if (IsDisposed) { return; }
            if (gameRunning && MessageBox.Show(this, "直接关闭可能丢失未保存的游戏进度。确定关闭吗？", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }

            closeApproved = true;
            BeginInvoke(new Action(Close));
        }
        finally { checkingClose = false; }
    }

    private void OpenExternalLink(string address)
    {
        try
        {
            // The returned process is disposed straight away; only the launch matters here.
            using (Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })) { }
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this, "无法打开浏览器。可以手动打开 " + address, Text, MessageBoxButtons.OK);
        }
    }

    private static bool IsSolnetiaPage(string address)
    {
        Uri uri;
        // The address is accepted only if it is absolute, uses https, has exactly this host
        // (compared by its IDN form, ignoring case), uses port 443 and has no user info.
        return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            uri.IdnHost.Equals("app.player-portal.example", StringComparison.OrdinalIgnoreCase) &&
            uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// With canRetry set to false, the retry button is hidden, so a message that needs a restart
    /// offers no retry.
    /// </summary>
    private void SetStatus(string message, bool canRetry)
    {
        status.Text = message;
        retry.Visible = canRetry;
        loading.Show();
        loading.BringToFront();
    }
}
