/*
 * The player window as Program creates it, driven through the WebView2 stand-in's page actions,
 * the calls that its input line makes. Each test shows the window on a UI thread of its own, under
 * Xvfb where there is no display.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test shows the player window through WithWindow and waits for the start page. It then acts
/// as the page's input line would by calling Perform, and reads the results from the loading panel,
/// the current Source and the log of what the window sent to the page.
/// </summary>
public class PlayerWindowTests
{
    private const string StartPage = "https://app.player-portal.example/app-client/";

    private static void WithWindow(Action<CoreWebView2, FlowLayoutPanel, ListBox> check)
    {
        Exception failure = null;
        var thread = new Thread(delegate()
        {
            try
            {
                // A fresh STA thread with a Windows Forms synchronization context lets work that
                // the window awaits resume on this thread when Pump calls DoEvents.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                using (var window = new PlayerWindow())
                {
                    window.Show();
                    WebView2 browser = window.Controls.OfType<WebView2>().Single();
                    FlowLayoutPanel loading = window.Controls.OfType<FlowLayoutPanel>().Single();
                    // If the panel never hides, Pump gives up after two seconds and the Source
                    // assertion below reports the failure.
                    Pump(() => !loading.Visible);
                    Assert.Equal(StartPage, browser.CoreWebView2.Source);
                    check(browser.CoreWebView2, loading, browser.Controls.OfType<ListBox>().Single());
                }
            }
            catch (Exception exception) { failure = exception; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // The failure is rethrown on the test thread with its original stack trace; left unhandled
        // on the worker thread, it would end the test process instead.
        if (failure != null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
    }

    /// <summary>
    /// Runs the window's queued work until the condition holds, or for two seconds when it never
    /// does; the condition's last value is returned.
    /// </summary>
    private static bool Pump(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(2);
        while (!condition() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(10); }
        return condition();
    }

    [Fact]
    public void StartPageOpensAndALoadFailureOffersARetryThatOpensThePageAgain()
    {
        WithWindow((core, loading, log) =>
        {
            // Toggling offline makes the next navigation complete as Disconnected, which must
            // bring up the retry button.
            core.Perform("offline");
            core.Perform("https://app.player-portal.example/news/");
            Button retry = loading.Controls.OfType<Button>().Single();
            Assert.True(loading.Visible && retry.Visible);
            Assert.Equal("暂时无法打开 SOLNETIA，请检查网络后重试。", loading.Controls.OfType<Label>().Single().Text);

            core.Perform("offline");
            // No Pump follows, so the click must reload the page and hide the panel at once.
            retry.PerformClick();
            Assert.False(loading.Visible);
            Assert.Equal("https://app.player-portal.example/news/", core.Source);
        });
    }

    [Fact]
    public void AddressesOutsideTheAppAreRefusedAndThePageStays()
    {
        WithWindow((core, loading, log) =>
        {
            // Each address differs from the start page only in scheme, host or port; a refused
            // navigation completes as cancelled and must not show the panel.
            foreach (string outside in new[] { "http://app.player-portal.example/app-client/", "https://other.example/", "https://app.player-portal.example:8443/" })
            {
                core.Perform(outside);
                Assert.Equal(StartPage, core.Source);
                Assert.False(loading.Visible);
            }
        });
    }

    [Fact]
    public void OnlyTheAccountPageIsAnsweredOnTheUpdateChannel()
    {
        WithWindow((core, loading, log) =>
        {
            const string Answer = "message: update:轻量版更新渠道尚未启用。";
            core.Perform("https://app.player-portal.example/account/");
            core.Perform("solnetia-preview-check-update");
            Assert.True(Pump(() => log.Items.Contains(Answer)));

            core.Perform("https://app.player-portal.example/account/x");
            core.Perform("solnetia-preview-check-update");
            // The first answer stays in the log, so a second copy would mean the longer path was
            // also answered; Pump waits out the full two seconds before this holds.
            Assert.False(Pump(() => log.Items.Cast<string>().Count(line => line == Answer) > 1));
        });
    }
}
