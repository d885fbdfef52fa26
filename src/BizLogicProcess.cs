/*
 * Starts the client from its install folder: it checks an online notice, refreshes a fixed set of
 * core files against the server's file list, and then opens the login, updater and main forms in
 * that order. One dictionary, passData, is created in RunProcess and handed by ref to every form,
 * so values a form sets (server URLs, ws_url, ReloadMain) steer the later steps. A local file that
 * is running or locked is renamed into the hidden UpdateTemp folder instead of deleted, which
 * raises IsRestartRequiered and makes RunProcess stop before login. Leftovers in UpdateTemp are
 * removed at the start of the next run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Data;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Management;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;

namespace torvaBex
{
    using torvaBex.Properties;

    public class BizLogicProcess
    {
        #region . 프로퍼티 .
        private Dictionary<string, object> passData = null;
        private string exeFileName = null;
        private string exeFilePath = null;
        private string exeFilePathTemp = null;
        private string updateServerUrl = null;
        private string webServiceUrl = null;
        private string noticeUrl = null;
        private readonly string XML_NAME = "RecentFileList.xml";
        private Dictionary<string, object> childData = null;
        /// <summary>
        /// Set from the /SkipUpdateRequired command-line switch; when true, FileDownload keeps any
        /// core file that already exists locally and only fetches missing ones.
        /// </summary>
        private bool _skipupdatereuired = false;
        #endregion

        #region . 생성자 .
        public BizLogicProcess(string exeFileName, string rootUrl)
        {
            this.exeFileName = exeFileName;
            this.exeFilePath = Path.GetDirectoryName(this.exeFileName);
            // Staging and graveyard folder: downloaded files pass through it, and replaced files
            // that could not be deleted are parked here until DeletFiles clears it on a later
            // start.
            this.exeFilePathTemp = Path.Combine(exeFilePath, "UpdateTemp");
            if (!Directory.Exists(this.exeFilePathTemp))
            {
                DirectoryInfo di = Directory.CreateDirectory(this.exeFilePathTemp);
                di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            //5.7 웹서비스 및 Update 주소 설정 파일 변경
            this.webServiceUrl = rootUrl + "/ws/scm2/";
            // The trailing slash matters: new Uri(base, "x") then resolves inside deploy/ instead
            // of replacing the last path segment.
            this.updateServerUrl = rootUrl + "/updateFiles/deploy/";
            this.noticeUrl = rootUrl + "/scm2/notice.html";

            string[] args = Environment.GetCommandLineArgs();
            // Matching is case-insensitive over all arguments, including the program path in the
            // first slot.
            if (args != null && args.Length > 0 && args.Contains("/SkipUpdateRequired", StringComparer.CurrentCultureIgnoreCase))
            {
                this._skipupdatereuired = true;
            }
        }
        #endregion

        #region . Dt Updates .

        private DataTable _dtUpdates = null;
        public DataTable DtUpdates
        {
            get
            {
                // Fetched lazily and cached; any download or parse failure leaves it null, so the
                // next access tries again and FileDownload's per-file handler reports the
                // resulting error.
                if (_dtUpdates == null)
                {
                    using (WebClient downloadWc = new WebClient())
                    {
                        using (DataSet ds = new DataSet())
                        {
                            try
                            {
                                downloadWc.Encoding = Encoding.UTF8;
                                // The yyyyMMddHHmmss query string makes each request's URL differ,
                                // so a cache does not return an old file list.
                                using (MemoryStream ms = new MemoryStream(downloadWc.DownloadData(new Uri(new Uri(this.updateServerUrl), this.XML_NAME + string.Format("?{0:yyyyMMddHHmmss}", DateTime.Now)))))
                                {
                                    ds.ReadXml(ms);
                                    // Copied so the table stays usable after the using block
                                    // disposes the DataSet.
                                    _dtUpdates = ds.Tables[0].Copy();
                                }
                            }
                            catch (WebException)
                            {
                            }
                            catch (Exception) { }
                        }
                    }
                }
                return _dtUpdates;
            }
        }
        #endregion

        #region . 외부 실행용 메서드 .

        /// <summary>
        /// 메인 프로세스 실행
        /// </summary>
        public void RunProcess(string developerName, List<string> noUpFileList)
        {
            #region try - catch

            try
            {
                GFExecLog.WriteLog("로그인 전 Notice 확인 시작");
                // A false result means the notice page asked that the program not start.
                if (!BeforeLoginNotice())
                {
                    GFExecLog.WriteLog("로그인 전 Notice 가 메인 구동하지 말래서 종료");
                    return;
                }
                GFExecLog.WriteLog("로그인 전 Notice 확인 완료");

                /* --------------------------
				 * 전달인자 설정 START
				 * --------------------------*/
                this.passData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                // The instance itself is stored too, so loaded forms can reach ChildCall and
                // GetChildData through passData.
                Util.SetDic(this.passData, PassKey.RootPath, this.exeFilePath);
                Util.SetDic(this.passData, PassKey.UpdateServerUrl, this.updateServerUrl);
                Util.SetDic(this.passData, PassKey.BizLogicProcess, this);

                // webservice_url 값 뒤에 '/' 가 붙어있다면 잘라주기
                while (this.webServiceUrl.EndsWith("/"))
                {
                    this.webServiceUrl = this.webServiceUrl.Substring(0, this.webServiceUrl.Length - 1);
                }
                Util.SetDic(this.passData, PassKey.WebServiceUrl, this.webServiceUrl);

                if (developerName != null && developerName.Length > 0)
                    Util.SetDic(this.passData, PassKey.DeveloperName, developerName);

                /* --------------------------
				 * 파일 체크 및 다운로드 START
				 * -------------------------- */

                List<string> nFileList = new List<string>();

                // Reduces paths to bare file names without duplicates (case-insensitive), e.g.
                // "C:\a\GF.SCM.Login.dll" and "gf.scm.login.dll" leave one entry; these names are
                // never refreshed.
                foreach (string fileFullPath in noUpFileList)
                {
                    string fileName = Path.GetFileName(fileFullPath);
                    if (!nFileList.Contains(fileName, StringComparer.InvariantCultureIgnoreCase))
                        nFileList.Add(fileName);
                }

                GFExecLog.WriteLog("기본 WS URL : {0}, 필수 파일 다운로드 시작", webServiceUrl);

                // Reset first, because only SetFileMoveAndHide sets it during the download below.
                this.IsRestartRequiered = false;
                BeforeDownloadPilsu(nFileList);
                if (this.IsRestartRequiered)
                {
                    return;
                }

                /* --------------------------
				 * 업데이트 체크 및 다운로드 END
				 * -------------------------- */

                /* --------------------------
				 * 로그인 창 띄우기 START
				 * -------------------------- */
                GFExecLog.WriteLog("로그인 창 띄움");
                // True means the updater runs after a successful login.
                RunLogin(true);
            }
            #endregion

            #region catch

            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }
        #endregion

        #region . 멤버 프로퍼티 .
        /// <summary>
        /// 재시작 요청 되었는지 여부
        /// </summary>
        public bool IsRestartRequiered { get; set; }
        #endregion

        #region . ChildCall .
        public event EventHandler ChildCalled;

        public event EventHandler RestartRequiered;

        /// <summary>
        /// Stores the value case-insensitively, overwriting an existing key, then raises
        /// ChildCalled with no payload; handlers fetch the data through GetChildData, and any
        /// exception, including one from a handler, is ignored.
        /// </summary>
        public void ChildCall(string key, object value)
        {
            try
            {
                if (this.childData == null)
                    this.childData = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
                if (this.childData.ContainsKey(key))
                    this.childData[key] = value;
                else
                    this.childData.Add(key, value);

                if (this.ChildCalled != null)
                    this.ChildCalled(this, EventArgs.Empty);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns null both for an unknown key and when ChildCall has never been used.
        /// </summary>
        public object GetChildData(string key)
        {
            try
            {
                if (this.childData == null)
                    return null;
                if (this.childData.ContainsKey(key))
                    return this.childData[key];
            }
            catch (Exception)
            {

            }
            return null;
        }
        #endregion

        #region . 내부 프로퍼티 및 속성 .

        private bool BeforeLoginNotice()
        {
            bool canStart = true;
            string tempNoticeFilePath = Path.Combine(Path.GetTempPath(), "notice.html");
            GFExecLog.WriteLog("Notice URL 체크 시작 : {0}", this.noticeUrl);
            // A missing or unreachable notice page does not block the start.
            if (!this.ExistsWebUrl(this.noticeUrl))
            {
                GFExecLog.WriteLog("Notice URL 존재 안 함");
                return true;
            }

            using (WebClient wcFile = new WebClient())
            {
                try
                {
                    wcFile.DownloadFile(new Uri(this.noticeUrl), tempNoticeFilePath);
                    string noticeHtml = File.ReadAllText(tempNoticeFilePath).Trim();
                    GFExecLog.WriteLog("BeforeLoginNotice ReadComplete : {0}", noticeHtml.Substring(0, Math.Min(100, noticeHtml.Length)).Replace(Environment.NewLine, " "));
                    // Upper-casing and removing spaces lets "<!-- noexec -->" count as
                    // "<!--NOEXEC-->"; the page is shown in either case.
                    canStart = !noticeHtml.ToUpper().Replace(" ", string.Empty).StartsWith("<!--NOEXEC-->");
                    WebNotice wn = new WebNotice(this.noticeUrl);
                    wn.ShowDialog();
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so the result is whatever canStart held, which is
                    // true if the failure came before the check.
                    GFExecLog.WriteLog("BeforeLoginNotice Error : {0}", ex);
                }
            }
            return canStart;
        }

        private bool ExistsWebUrl(string url)
        {
            HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(url);
            // HEAD asks only for headers; any WebException, including a 404 response, counts as
            // not existing.
            hwr.Method = "HEAD";
            try
            {
                using (hwr.GetResponse()) { }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private bool BeforeDownloadPilsu(List<string> noUpFileList)
        {
            try
            {
                // Clears files parked by an earlier run first; the process that held them has
                // exited, so they can now be deleted.
                DeletFiles();
                List<string> fileListString = new List<string>();
                fileListString.Add("Newtonsoft.Json.dll");
                fileListString.Add("GF.SCM.WebService.Message.dll");
                fileListString.Add("GF.SCM.Login.dll");
                fileListString.Add("GF.SCM.Updater.dll");
                fileListString.Add("torvaBex.exe");

                // Names the caller asked not to update are dropped from the fixed list of five.
                foreach (string nfile in noUpFileList)
                {
                    if (fileListString.Contains(nfile, StringComparer.InvariantCultureIgnoreCase))
                        fileListString.RemoveAll(f => string.Equals(f, nfile, StringComparison.InvariantCultureIgnoreCase));
                }

                this.FileDownload(fileListString);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 파일 다운로드
        /// </summary>
        private void FileDownload(string fileName)
        {
            FileDownload(new List<string>(new string[] { fileName }));
        }

        /// <summary>
        /// For each name the server list must have a root-level row (empty FilePath); names without
        /// one are skipped silently.
        /// </summary>
        private void FileDownload(List<string> fileListString)
        {
            using (WebClient wcFile = new WebClient())
            {
                Uri urlFiles = new Uri(this.updateServerUrl);
                foreach (string fileName in fileListString)
                {
                    try
                    {
                        string locaFile = Path.Combine(exeFilePath, fileName);
                        DataRow[] rowFiles = DtUpdates.Select(string.Format("FileName='{0}' AND FilePath=''", fileName));
                        if (rowFiles == null || rowFiles.Length < 1)
                            continue;

                        DataRow rowFile = rowFiles[0];

                        FileInfo fi = null;
                        // 파일 있는지 체크
                        if (File.Exists(locaFile))
                        {
                            // The skip switch only affects files present locally; missing files
                            // are still downloaded.
                            if (this._skipupdatereuired)
                                continue;
                            fi = new FileInfo(locaFile);
                            // 이미 최신 파일이 있으면 다운로드 하지 않도록 수정
                            if (fi.IsFileSame(rowFile))
                                continue;
                        }

                        // 다운로드 파일이 기존 파일이랑 다른 경우에만 다운로드
                        Uri fileUrl = new Uri(urlFiles, fileName + ".gz");
                        // GetTempFileName creates an empty file, which is deleted next because
                        // only the ".gz" variant of that name is used.
                        string tempFilePath = Path.GetTempFileName() + ".gz";
                        File.Delete(Path.ChangeExtension(tempFilePath, null));
                        GFExecLog.WriteLog("필수 파일 다운로드 : {0}", Path.GetFileName(tempFilePath));
                        wcFile.DownloadFile(fileUrl, tempFilePath);
                        // Decompress writes into the install folder and returns the extracted
                        // path, which is then renamed to a ".fordelete" staging name so the real
                        // name stays untouched until the old file is out of the way.
                        string gunzipFile = ZipUtil.Decompress(tempFilePath, this.exeFilePath);
                        File.Delete(tempFilePath);
                        string dstFilePathForDelete = Path.Combine(this.exeFilePathTemp, gunzipFile + ".fordelete");
                        File.Move(gunzipFile, dstFilePathForDelete);
                        GFExecLog.WriteLog("필수 파일 압축 해제 완료 : {0}", dstFilePathForDelete);
                        if (dstFilePathForDelete != null)
                        {
                            try
                            {
                                if (fi != null)
                                {
                                    // The running executable cannot be deleted, so it is renamed
                                    // away instead, which also requests a restart.
                                    if (Assembly.GetEntryAssembly().Location.ToLower() == locaFile.ToLower())
                                    {
                                        // /2014-03-19-1505 업데이트를 해야 하는데, 지금 실행되고 있는 Exe 파일을 지울 수 없으니 이름 변경으로 대체.
                                        this.SetFileMoveAndHide(locaFile);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            fi.Delete();
                                        }
                                        catch (Exception)
                                        {
                                            // /2014-07-08-0957 파일이 사용되고 있을때 지우려하면 Exception 발생하므로 이름 바꾼후 대체.
                                            this.SetFileMoveAndHide(locaFile);
                                        }
                                    }
                                }
                                // The server's DateTimeLastModified is stamped on the new file so
                                // its time matches the list row.
                                File.Move(dstFilePathForDelete, locaFile);
                                File.SetLastWriteTime(locaFile, DateTime.Parse(rowFile["DateTimeLastModified"].ToString()));
                            }
                            catch (Exception)
                            {
                                // A failed replacement is tolerated as long as some file still
                                // sits at the target name; only a now-missing file rethrows.
                                if (!File.Exists(locaFile))
                                    throw;
                            }
                            finally
                            {
                                // Removes the staged copy when the final move did not happen.
                                if (File.Exists(dstFilePathForDelete))
                                    File.Delete(dstFilePathForDelete);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure shows one message per file, and the loop goes on with the next
                        // file.
                        MessageBox.Show(string.Format("file.Key : {0}\r\nException : {1}", fileName, ex), "FileDownload", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
            // Raised once after all files, not per renamed file.
            if (this.IsRestartRequiered && this.RestartRequiered != null)
                this.RestartRequiered(this, EventArgs.Empty);
        }

        private void SetFileMoveAndHide(string filePath)
        {
            try
            {
                // A GUID name avoids clashes when several files, or the same file in successive
                // runs, are parked together.
                string hidFilePath = Path.Combine(this.exeFilePathTemp, Guid.NewGuid().ToString() + ".fordelete");
                File.Move(filePath, hidFilePath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Set in finally, so a restart is requested even when the move throws.
                this.IsRestartRequiered = true;
            }
        }

        private void DeletFiles()
        {
            // Two passes: "*.updateDelete" files in the install folder, then everything in
            // UpdateTemp; a file that cannot be deleted stays for the next start.
            DeletFiles(this.exeFilePath, "*.updateDelete");
            DeletFiles(this.exeFilePathTemp, "*.*");
        }

        private void DeletFiles(string path, string wildcard)
        {
            try
            {
                if (path == null || !Directory.Exists(path))
                    return;

                // 임시 파일로 다운로드 받은 파일들 삭제
                string[] nFiles = Directory.GetFiles(path, wildcard);
                if (nFiles != null && nFiles.Length > 0)
                {
                    foreach (string nFile in nFiles)
                    {
                        try
                        {
                            File.Delete(nFile);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region ..

        void del_CreateXmlConfig()
        {
            try
            {
                string psnameForm = "BasicHttpBinding_IService_{0}";
                string pinterfaceForm = "GFWebSvc{0}.IService";
                string baseUrlForm = "http://scm.vendor.example/ws/SCM2/{0}.svc";
                List<string> nameList = new List<string>();
                nameList.Add("System");
                nameList.Add("Code");
                nameList.Add("Member");

                using (StringWriterWithEncoding sw = new StringWriterWithEncoding(Encoding.UTF8))
                {
                    XmlWriterSettings xws = new XmlWriterSettings();
                    xws.Indent = true;
                    xws.IndentChars = "\t";
                    xws.NewLineOnAttributes = true;
                    xws.Encoding = Encoding.UTF8;
                    using (XmlWriter xw = XmlWriter.Create(sw, xws))
                    {
                        xw.WriteStartElement("configuration");

                        xw.WriteStartElement("system.serviceModel");

                        xw.WriteStartElement("bindings");

                        xw.WriteStartElement("basicHttpBinding");
                        foreach (string s in nameList)
                        {
                            xw.WriteStartElement("binding");
                            xw.WriteAttributeString("name", string.Format(psnameForm, s));
                            xw.WriteEndElement();
                        }
                        xw.WriteEndElement();

                        xw.WriteEndElement();

                        xw.WriteStartElement("client");
                        foreach (string s in nameList)
                        {
                            xw.WriteStartElement("endpoint");
                            xw.WriteAttributeString("address", string.Format(baseUrlForm, s));
                            xw.WriteAttributeString("binding", "basicHttpBinding");
                            xw.WriteAttributeString("bindingConfiguration", string.Format(psnameForm, s));
                            xw.WriteAttributeString("contract", string.Format(pinterfaceForm, s));
                            xw.WriteAttributeString("name", string.Format(psnameForm, s));
                            xw.WriteEndElement();
                        }
                        xw.WriteEndElement();

                        xw.WriteEndElement();
                        xw.WriteEndElement();
                    }

                    File.WriteAllText(this.exeFileName + ".config", sw.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #endregion

        #region . 프로세스 실행 부분 .
        /// <summary>
        /// 로그인 화면
        /// </summary>
        private void RunLogin(bool canUpdate)
        {
            try
            {
                // passData is passed by ref so changes made by the login form come back here.
                DialogResult dr = ExecHelperByBinary.ShowDialog("GF.SCM.Login", "LoginForm", ref this.passData);

                if (dr != DialogResult.OK)
                {
                    GFExecLog.WriteLog("사용자에 의해 로그인 취소");
                    return;
                }

                // The login form may replace the update server; a missing key throws here and is
                // rethrown to RunProcess.
                this.updateServerUrl = passData[PassKey.UpdateServerUrl].ToString();
                if (canUpdate)
                {
                    GFExecLog.WriteLog("업데이터 실행");
                    RunUpdater();
                }
                else
                {
                    GFExecLog.WriteLog("업데이터 실행하지 않고 메인 실행");
                    RunMain();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 업데이터 화면 실행
        /// </summary>
        private void RunUpdater()
        {
            try
            {
                // When the auth key equals DEVELOPER_AUTH_KEY (case-insensitive, trimmed), the
                // user id is copied to developer_user for the updater.
                if (passData.ContainsKey("auth_key") && passData["auth_key"].ToString().Trim().Equals("DEVELOPER_AUTH_KEY", StringComparison.InvariantCultureIgnoreCase) && passData.ContainsKey("user_id"))
                {
                    Util.SetDic(passData, "developer_user", passData["user_id"]);
                }

                // Only OK is logged; any other result still falls through to the main form.
                switch (ExecHelperByBinary.ShowDialog("GF.SCM.Updater", "UpdateClient", ref this.passData))
                {
                    case DialogResult.OK:
                        GFExecLog.WriteLog("업데이트 성공");
                        break;
                }

                GFExecLog.WriteLog("업데이트 후(성공 여부 관계 없이) 메인 실행");
                RunMain();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 메인 화면
        /// </summary>
        private void RunMain()
        {
            #region 메인 실행
            try
            {
                // A ws_url returned by login or updater overrides the web service URL, with
                // trailing slashes removed as in RunProcess.
                if (this.passData.ContainsKey("ws_url") && this.passData["ws_url"] != null)
                {
                    string wsUrl = this.passData["ws_url"].ToString().Trim();
                    while (wsUrl.EndsWith("/"))
                    {
                        wsUrl = wsUrl.Substring(0, wsUrl.Length - 1);
                    }
                    Util.SetDic(this.passData, PassKey.WebServiceUrl, wsUrl);
                }
                DialogResult dr = ExecHelperByBinary.ShowDialog("GF.SCM.Main", "GFMain", ref this.passData);

                if (dr == DialogResult.OK)
                {
                    // OK로 종료되었고 Main에서 Reload 호출되었다면 메인 재실행
                    if (this.passData.ContainsKey(PassKey.ReloadMain)
                        && this.passData[PassKey.ReloadMain] != null
                        && this.passData[PassKey.ReloadMain].ToString().ToLower() == bool.TrueString.ToLower())
                    {
                        GFExecLog.WriteLog("메인 Reload 가 호출 됨 - 메인 재 실행");

                        this.passData.Remove(PassKey.ReloadMain);
                        this.RunMain();
                    }
                    else
                    {
                        GFExecLog.WriteLog("메인 종료");
                        return;
                    }
                }
                else
                {
                    GFExecLog.WriteLog("메인 종료");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Errors from the main form are shown to the user and not rethrown.
                MessageBox.Show(string.Format("{0}", ex));
            }
            #endregion 메인 실행
        }

        #endregion

        /// <summary>
        /// StringWriter reports UTF-16 by default, and an XmlWriter writes that into its
        /// declaration; overriding Encoding makes the declaration name the chosen encoding.
        /// </summary>
        private class StringWriterWithEncoding : StringWriter
        {
            private readonly Encoding encoding;

            public StringWriterWithEncoding(Encoding newEncoding)
            {
                this.encoding = newEncoding;
            }

            public override Encoding Encoding
            {
                get
                {
                    // A null encoding falls back to StringWriter's default.
                    return this.encoding ?? base.Encoding;
                }
            }
        }
    }
}
