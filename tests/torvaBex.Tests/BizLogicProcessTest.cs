/*
 * Runs BizLogicProcess end to end against a TestSite: each test lays out served files and a local
 * exe folder, queues the answers a user would give to the forms that appear, calls RunProcess on
 * the test thread, then checks which forms were shown, what was requested and which local files
 * changed. Parallel runs are turned off because the answering timer looks at every open form of
 * the process, so concurrent tests would answer each other's windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using static torvaBex.Tests.TestSite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torvaBex.Tests
{
    public class BizLogicProcessTest
    {
        [Fact]
        public void NoExecNoticeEndsAfterTheNoticeBeforeAnyDownload()
        {
            using (TestSite site = new TestSite())
            {
                // The notice has whitespace before the noExec marker; the test expects the run to
                // end right after the notice, with no request for the file list and nothing
                // downloaded.
                site.Put("scm2/notice.html", "  <!-- noExec -->\n<p>점검 중</p>");
                site.Deploy("Newtonsoft.Json.dll", "json", new DateTime(2026, 12, 1, 10, 0, 0));
                List<string> answered = site.Answer(("WebNotice", f => f.Close()));

                new BizLogicProcess(site.ExeFileName, site.RootUrl).RunProcess(null, new List<string>());

                Assert.Equal(new[] { "WebNotice" }, answered);
                Assert.DoesNotContain("/updateFiles/deploy/RecentFileList.xml", site.Requests);
                Assert.False(File.Exists(Path.Combine(site.ExeDir, "Newtonsoft.Json.dll")));
            }
        }

        [Fact]
        public void RequiredFilesAreUpdatedThenMissingLoginDllEndsTheStart()
        {
            using (TestSite site = new TestSite())
            {
                // kept is written both into the list row and onto the local message dll, so the
                // two compare equal and the local content must survive; all times here have whole
                // seconds because the list stores them only to the second.
                DateTime kept = new DateTime(2026, 11, 2, 9, 30, 0);
                DateTime old = new DateTime(2026, 1, 1);
                site.Deploy("Newtonsoft.Json.dll", "new json", new DateTime(2026, 12, 1, 10, 0, 0));
                site.Deploy("GF.SCM.WebService.Message.dll", "served message", kept);
                site.Deploy("GF.SCM.Updater.dll", "served updater", new DateTime(2026, 12, 3));
                string json = Path.Combine(site.ExeDir, "Newtonsoft.Json.dll");
                File.WriteAllText(json, "old json");
                File.SetLastWriteTime(json, old);
                string message = Path.Combine(site.ExeDir, "GF.SCM.WebService.Message.dll");
                string updater = Path.Combine(site.ExeDir, "GF.SCM.Updater.dll");
                File.WriteAllText(message, "local message");
                File.SetLastWriteTime(message, kept);
                File.WriteAllText(updater, "local updater");
                // The updater dll is older than its row but is passed as a file not to update, so
                // it must keep its content and time, while the older json is replaced by the
                // served text and takes the row's time.
                File.SetLastWriteTime(updater, old);
                BizLogicProcess blp = new BizLogicProcess(site.ExeFileName, site.RootUrl);
                // Written only after the constructor, since File.WriteAllText needs the UpdateTemp
                // folder to exist; the run is then expected to clear such leftovers and any
                // .updateDelete file in the exe folder.
                string leftover = Path.Combine(site.ExeDir, "UpdateTemp", "x.fordelete");
                File.WriteAllText(leftover, "");
                File.WriteAllText(Path.Combine(site.ExeDir, "old.updateDelete"), "");
                List<string> shownForms = site.Answer();

                // With no login dll present, the test expects a FileNotFoundException naming its
                // full path, after the updates and before any form appears.
                FileNotFoundException ex = Assert.Throws<FileNotFoundException>(() => blp.RunProcess(null, new List<string> { updater }));

                Assert.Contains(Path.Combine(site.ExeDir, "GF.SCM.Login.dll"), ex.Message);
                Assert.Empty(shownForms);
                Assert.Equal("new json", File.ReadAllText(json));
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), File.GetLastWriteTime(json));
                Assert.Equal("local message", File.ReadAllText(message));
                Assert.Equal("local updater", File.ReadAllText(updater));
                Assert.Equal(old, File.GetLastWriteTime(updater));
                Assert.False(File.Exists(leftover));
                Assert.False(File.Exists(Path.Combine(site.ExeDir, "old.updateDelete")));
            }
        }

        [Fact]
        public void ChildCallStoresReplacesAndRaisesChildCalled()
        {
            // Nothing serves port 1 here; construction and the child-data methods need no server.
            BizLogicProcess blp = new BizLogicProcess(Path.Combine(Path.GetTempPath(), "torvaBex.Tests", "torvaBex.exe"), "http://127.0.0.1:1");
            int raised = 0;
            blp.ChildCalled += (s, e) => raised++;
            Assert.Null(blp.GetChildData("RunCount"));

            blp.ChildCall("RunCount", 1);
            // The keys differ only in case, yet the second call replaces the first value: the
            // event fires once per call and any casing reads the last value.
            blp.ChildCall("runcount", 2);

            Assert.Equal(2, raised);
            Assert.Equal(2, blp.GetChildData("RUNCOUNT"));
            Assert.Null(blp.GetChildData("unknown"));
        }

        [Fact]
        public void CancelOnLoginEndsWithNoUpdater()
        {
            using (TestSite site = new TestSite())
            {
                site.InstallForms();
                List<string> answered = site.Answer(("LoginForm", f => Click(f, "btnCancel")));

                new BizLogicProcess(site.ExeFileName, site.RootUrl).RunProcess(null, new List<string>());

                Assert.Equal(new[] { "LoginForm" }, answered);
            }
        }

        [Fact]
        public void LoginDllWithoutLoginFormEndsTheStart()
        {
            using (TestSite site = new TestSite())
            {
                site.InstallForms();
                // The copied assembly has no LoginForm type; the file is also named among the
                // files not to update, and the exact message thrown for it is checked.
                File.Copy(Path.Combine(site.ExeDir, "GF.SCM.Updater.dll"), Path.Combine(site.ExeDir, "GF.SCM.Login.dll"), true);

                Exception ex = Assert.Throws<Exception>(() => new BizLogicProcess(site.ExeFileName, site.RootUrl).RunProcess(null, new List<string> { "GF.SCM.Login.dll" }));

                Assert.Equal("LoginForm : Form 만 로드 가능", ex.Message);
            }
        }

        /// <summary>
        /// Only the first auth key makes the updater see a developer_user equal to the typed user
        /// id.
        /// </summary>
        [Theory]
        [InlineData("DEVELOPER_AUTH_KEY", "user_id: alice\r\ndeveloper_user: alice")]
        [InlineData("other key", "user_id: alice")]
        public void DeveloperAuthKeyMakesTheUserDeveloperUser(string authKey, string expected)
        {
            using (TestSite site = new TestSite())
            {
                site.InstallForms();
                string updater = null;
                site.Answer(("LoginForm", f => { Type(f, "txtUserId", "alice"); Type(f, "txtAuthKey", authKey); Click(f, "btnOK"); }),
                    ("UpdateClient", f => { updater = Text(f, "lblInfo"); Click(f, "btnOK"); }),
                    ("GFMain", f => Click(f, "btnClose")));

                new BizLogicProcess(site.ExeFileName, site.RootUrl).RunProcess(null, new List<string>());

                Assert.Equal(expected, updater);
            }
        }

        [Fact]
        public void MainGetsTheLoginWsUrlAndShowsAgainOnReload()
        {
            using (TestSite site = new TestSite())
            {
                site.InstallForms();
                List<string> mains = new List<string>();
                // Answers are used strictly in order, one per shown form: the typed ws url loses
                // its trailing slashes, and Reload opens the main form again with its run count,
                // kept in the launcher's child data, raised to 2.
                List<string> answered = site.Answer(("LoginForm", f => { Type(f, "txtUserId", "alice"); Type(f, "txtWsUrl", "http://x/ws//"); Click(f, "btnOK"); }),
                    ("UpdateClient", f => Click(f, "btnOK")),
                    ("GFMain", f => { mains.Add(Text(f, "lblInfo")); Click(f, "btnReload"); }),
                    ("GFMain", f => { mains.Add(Text(f, "lblInfo")); Click(f, "btnClose"); }));

                new BizLogicProcess(site.ExeFileName, site.RootUrl).RunProcess("dev1", new List<string>());

                Assert.Equal(new[] { "LoginForm", "UpdateClient", "GFMain", "GFMain" }, answered);
                Assert.Equal("WebServiceUrl: http://x/ws\r\nuser_id: alice\r\nDeveloperName: dev1\r\nrun 1", mains[0]);
                Assert.EndsWith("run 2", mains[1]);
            }
        }
    }
}
