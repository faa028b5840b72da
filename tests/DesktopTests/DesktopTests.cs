/*
 * Checks two parts of the desktop app: its executable's self-test, which must exit with code 0
 * within 60 seconds, and DVRText's language selection, key lookup with fallback to the key itself,
 * and dashboard link building. The second test changes the thread's UI culture and DVRText's
 * chosen locale, and restores both in its finally block.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class DesktopTests {
    [Fact]
    public void SelfTestPasses() {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OdysseyHomeDVR.exe");
        var mono = Type.GetType("Mono.Runtime") != null;
        // Under Mono the executable path is quoted and passed as mono's first argument, so a path
        // with spaces stays one argument.
        using (var process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" --self-test" : "--self-test") { UseShellExecute = false })) {
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void LanguagesFromTheLocalizationFiles() {
        var culture = Thread.CurrentThread.CurrentUICulture;
        try {
            DVRText.Choose("de-DE");
            Assert.Equal("Übersicht", DVRText.Get("Dashboard"));
            Assert.Equal("Not a localized key", DVRText.Get("Not a localized key"));
            // The expected URL appends the language after the existing fragment rather than in the
            // query.
            Assert.Equal("https://dvr.example.test:8443/manage#recordings&language=de-DE", DVRText.DashboardURL(new Uri("https://dvr.example.test:8443/manage#recordings")));
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT");
            // With culture de-AT, Automatic is expected to choose the de-DE locale.
            DVRText.Choose("Automatic");
            Assert.Equal("de-DE", DVRText.Locale);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            DVRText.Choose("Automatic");
            Assert.Equal("Dashboard", DVRText.Get("Dashboard"));
        } finally { Thread.CurrentThread.CurrentUICulture = culture; DVRText.Choose("Automatic"); }
    }
}
