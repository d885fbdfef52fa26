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
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly StringBuilder fileList = new StringBuilder();

        public TestSite()
        {
            string root = Path.Combine(Path.GetTempPath(), "torvaBex.Tests." + Guid.NewGuid().ToString("N"));
            this.SiteDir = Directory.CreateDirectory(Path.Combine(root, "site")).FullName;
            this.ExeDir = Directory.CreateDirectory(Path.Combine(root, "exe")).FullName;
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
            string dir = Directory.CreateDirectory(Path.Combine(this.SiteDir, "updateFiles", "deploy")).FullName;
            using (FileStream fs = File.Create(Path.Combine(dir, fileName + ".gz")))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                gz.Write(data, 0, data.Length);
            }
            this.fileList.AppendFormat("<File><FileName>{0}</FileName><FilePath></FilePath><DateTimeLastModified>{1:s}</DateTimeLastModified></File>", fileName, lastModified);
            File.WriteAllText(Path.Combine(dir, "RecentFileList.xml"), "<RecentFileList>" + this.fileList + "</RecentFileList>");
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = this.listener.GetContext(); }
                catch (Exception) { return; }
                lock (this.Requests) this.Requests.Add(ctx.Request.Url.AbsolutePath);
                string path = Path.Combine(this.SiteDir, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    ctx.Response.ContentLength64 = data.Length;
                    if (ctx.Request.HttpMethod != "HEAD")
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// 사용자처럼 창에 응답: 열린 창 중 formType 인 창이 뜨면 answer 실행(순서대로 하나씩)
        /// </summary>
        public static List<string> Answer(params Tuple<string, Action<Form>>[] steps)
        {
            List<string> answered = new List<string>();
            Queue<Tuple<string, Action<Form>>> queue = new Queue<Tuple<string, Action<Form>>>(steps);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                if (queue.Count == 0) { timer.Stop(); return; }
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == queue.Peek().Item1);
                if (form == null) return;
                answered.Add(form.GetType().Name);
                queue.Dequeue().Item2(form);
            };
            timer.Start();
            return answered;
        }

        public void Dispose()
        {
            this.listener.Close();
            try { Directory.Delete(Path.GetDirectoryName(this.SiteDir), true); }
            catch (Exception) { }
        }
    }
}
