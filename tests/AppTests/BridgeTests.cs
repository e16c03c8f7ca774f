/*
 * Drive a live engine through the Bridge: each test starts one, sends named requests with
 * anonymous-object payloads through Ask and reads replies through Yes, Rows, N and S. Refused
 * requests surface as InvalidOperationException, after which the bridge still answers. Disposing
 * the bridge ends the engine process, and Start throws InvalidDataException when the engine file
 * has been changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Ixterel.App
{
    public class BridgeTests
    {
        [Fact]
        public void StartedEngineAnswersEachRequestWithOneReply()
        {
            using (var bridge = new Bridge())
            {
                bridge.Start();
                // Before the license is accepted, init reports accepted as false; the next two
                // requests change that, so their order matters.
                Assert.False(bridge.Ask("init", null).Yes("accepted"));
                // What Welcome sends when the terms are accepted.
                bridge.Ask("settings.SaveLanguage", new { language = "RU" });
                bridge.Ask("settings.AcceptLicense", null);
                Assert.True(bridge.Ask("init", null).Yes("accepted"));
                // Adding against revision "0" succeeds on the fresh book; the reply holds the new
                // entry in row 0 and the revision raised from 0 to 1.
                var book = bridge.Ask("address-book", new { action = "add", revision = "0", index = -1, entry = new { email = "a@example.org" } });
                Assert.Equal("a@example.org", book.Rows("rows")[0].S("email"));
                Assert.Equal(1, book.N("revision"));
            }
        }

        [Fact]
        public void ErrorReplyBecomesInvalidOperationWithItsText()
        {
            using (var bridge = new Bridge())
            {
                bridge.Start();
                // An empty files list is refused, and the exception text is expected to contain
                // the request name.
                var error = Assert.Throws<InvalidOperationException>(() => bridge.Ask("analyze", new { files = new string[0] }));
                Assert.Contains("analyze", error.Message);
                // A change against a stale revision is refused, and the bridge stays usable.
                Assert.Throws<InvalidOperationException>(() => bridge.Ask("address-book", new { action = "delete", revision = "7", index = 0 }));
                Assert.Empty(bridge.Ask("address-book", new { action = "list" }).Rows("rows"));
            }
        }

        [Fact]
        public void AddressBookEditIsWrittenThroughTheWindowsEngine()
        {
            using (var bridge = new Bridge())
            {
                bridge.Start();
                var book = bridge.Ask("address-book", new { action = "list" });
                // The rows are replaced in the reply dictionary itself, so the write carries the
                // revision that the list returned.
                book["rows"] = new[] { new Dictionary<string, object> { { "firstName", "Anna" }, { "email", "anna@example.de" } } };
                Entries.Write(null, book);
                Assert.Equal("anna@example.de", bridge.Ask("address-book", new { action = "list" }).Rows("rows")[0].S("email"));
                // The book as the window read it before that write is stale now.
                Assert.Throws<InvalidOperationException>(() => Entries.Write(null, book));
            }
        }

        [Fact]
        public void DisposeEndsTheEngine()
        {
            Process engine;
            using (var bridge = new Bridge())
            {
                bridge.Start();
                bridge.Ask("init", null);
                // The engine process sits in a private field read by reflection; a second handle
                // from its id can still be waited on after the bridge disposes its own.
                var running = (Process)typeof(Bridge).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
                engine = Process.GetProcessById(running.Id);
            }
            Assert.True(engine.WaitForExit(5000));
        }

        [Fact]
        public void ChangedEngineFileMakesStartRefuse()
        {
            // The check runs once per process, so it runs here in a fresh domain whose Home holds a
            // changed copy of the engine.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            File.Copy(Path.Combine(Bridge.Home, "SELRIZO-Engine.exe"), Path.Combine(home, "SELRIZO-Engine.exe"));
            File.AppendAllText(Path.Combine(home, "SELRIZO-Engine.exe"), " ");
            // The new domain uses the test's own base directory, so it can load this assembly and
            // the Bridge type.
            var domain = AppDomain.CreateDomain("changed", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.SetData("home", home);
                // A static method crosses into the other domain without marshalling an instance,
                // and it reports back only through SetData.
                domain.DoCallBack(StartInChangedHome);
                // If Start does not throw, refusal is never set and GetData returns null, which
                // fails the comparison.
                Assert.Equal("Programmdateien wurden verändert. Bitte installieren Sie SELRIZO erneut.", domain.GetData("refusal"));
            }
            finally { AppDomain.Unload(domain); Directory.Delete(home, true); }
        }

        static void StartInChangedHome()
        {
            // Setting Home here changes only this domain's copy of the static, so other tests keep
            // the real engine folder.
            Bridge.Home = (string)AppDomain.CurrentDomain.GetData("home");
            try { new Bridge().Start(); }
            catch (InvalidDataException refusal) { AppDomain.CurrentDomain.SetData("refusal", refusal.Message); }
        }
    }
}
