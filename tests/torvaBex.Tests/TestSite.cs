/*
 * Serves a temporary site folder over HTTP on a free loopback port from a background thread,
 * recording each requested path, beside a separate temporary exe folder for the launcher. Deploy
 * and InstallForms build updateFiles/deploy/RecentFileList.xml one row at a time, Deploy also
 * uploading a gzip copy of the file. Answer drives the launcher's modal forms from a WinForms
 * timer, and Dispose stops both and deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace torvaBex.Tests
{
    /// <summary>
    /// 테스트용 사이트(임시 폴더를 127.0.0.1 에서 서비스)와 런처 exe 임시 폴더
    /// </summary>
    sealed class TestSite : IDisposable
    {
        public readonly string SiteDir;
        public readonly string ExeDir;
        public readonly string RootUrl;
        /// <summary>
        /// Filled by the serving thread under a lock on the list itself.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly StringBuilder fileList = new StringBuilder();
        /// <summary>
        /// A WinForms timer ticks on the thread that pumps its messages, so answers run while the
        /// launcher shows a modal form on the test thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };

        public TestSite()
        {
            string root = Path.Combine(Path.GetTempPath(), "torvaBex.Tests." + Guid.NewGuid().ToString("N"));
            this.SiteDir = Directory.CreateDirectory(Path.Combine(root, "site")).FullName;
            this.ExeDir = Directory.CreateDirectory(Path.Combine(root, "exe")).FullName;
            // Port 0 lets the system pick a free port; it is released again so HttpListener can
            // take it for RootUrl.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            this.RootUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            this.listener.Prefixes.Add(this.RootUrl + "/");
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public string ExeFileName { get { return Path.Combine(this.ExeDir, "torvaBex.exe"); } }

        public void Put(string relPath, string text)
        {
            string path = Path.Combine(this.SiteDir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// updateFiles/deploy 에 FILE.gz 를 올리고 RecentFileList.xml 에 행 추가
        /// </summary>
        public void Deploy(string fileName, string text, DateTime lastModified)
        {
            // ZipUtil.Decompress drops the .gz again, so the file comes out under fileName;
            // closing the GZipStream before AddRow completes the archive.
            using (FileStream fs = File.Create(Path.Combine(this.DeployDir, fileName + ".gz")))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                gz.Write(data, 0, data.Length);
            }
            this.AddRow(fileName, lastModified);
        }

        /// <summary>
        /// 빌드된 대역 폼(GF.SCM.*.dll)을 exe 폴더에 두고, 최신 파일로 RecentFileList.xml 에 행 추가
        /// </summary>
        public void InstallForms()
        {
            DateTime installed = new DateTime(2026, 12, 1);
            foreach (string fileName in new[] { "GF.SCM.Login.dll", "GF.SCM.Updater.dll", "GF.SCM.Main.dll" })
            {
                string path = Path.Combine(this.ExeDir, fileName);
                // The assemblies come from the test's own output folder; giving each its row's
                // time makes FileInfoExtension.IsFileSame true, and no .gz is deployed for them.
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(TestSite).Assembly.Location), fileName), path);
                File.SetLastWriteTime(path, installed);
                this.AddRow(fileName, installed);
            }
        }

        private string DeployDir { get { return Directory.CreateDirectory(Path.Combine(this.SiteDir, "updateFiles", "deploy")).FullName; } }

        private void AddRow(string fileName, DateTime lastModified)
        {
            // The s format writes yyyy-MM-ddTHH:mm:ss, which DateTime.Parse in IsFileSame reads
            // back, so 10:00:00 round-trips but fractions of a second are lost; the whole list is
            // rewritten on every row.
            this.fileList.AppendFormat("<File><FileName>{0}</FileName><FilePath></FilePath><DateTimeLastModified>{1:s}</DateTimeLastModified></File>", fileName, lastModified);
            File.WriteAllText(Path.Combine(this.DeployDir, "RecentFileList.xml"), "<RecentFileList>" + this.fileList + "</RecentFileList>");
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { ctx = this.listener.GetContext(); }
                catch (Exception) { return; }
                lock (this.Requests) this.Requests.Add(ctx.Request.Url.AbsolutePath);
                string path = Path.Combine(this.SiteDir, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    ctx.Response.ContentLength64 = data.Length;
                    // A HEAD request gets only the length; a path with no file gets 404.
                    if (ctx.Request.HttpMethod != "HEAD")
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// 사용자처럼 창에 응답: 이름이 form 인 창이 뜨면 answer 실행(순서대로 하나씩), 그 밖의 창은 닫음. 뜬 창 이름 목록 반환
        /// </summary>
        public List<string> Answer(params (string form, Action<Form> answer)[] steps)
        {
            List<string> shownForms = new List<string>();
            Queue<(string form, Action<Form> answer)> queue = new Queue<(string form, Action<Form> answer)>(steps);
            this.timer.Tick += (s, e) =>
            {
                // Only a visible form whose type name equals the next queued name is taken; while
                // answers remain, other forms stay open and wait, and once the queue is empty
                // every visible form is closed. Each Answer call adds another handler to the same
                // timer.
                Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && (queue.Count == 0 || f.GetType().Name == queue.Peek().form));
                if (shown == null) return;
                shownForms.Add(shown.GetType().Name);
                if (queue.Count == 0)
                    shown.Close();
                else
                    queue.Dequeue().answer(shown);
            };
            this.timer.Start();
            return shownForms;
        }

        /// <summary>
        /// Find searches nested controls, as the login boxes sit in a panel; a missing name throws
        /// on the [0] index.
        /// </summary>
        public static string Text(Form form, string name) { return form.Controls.Find(name, true)[0].Text; }

        public static void Type(Form form, string name, string text) { form.Controls.Find(name, true)[0].Text = text; }

        public static void Click(Form form, string name) { ((Button)form.Controls.Find(name, true)[0]).PerformClick(); }

        public void Dispose()
        {
            this.timer.Dispose();
            this.listener.Close();
            // The parent of SiteDir holds both folders; errors are ignored, so files still in use
            // leave it behind.
            try { Directory.Delete(Path.GetDirectoryName(this.SiteDir), true); }
            catch (Exception) { }
        }
    }
}
