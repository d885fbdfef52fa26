/*
 * Starts the launcher: reads the command-line switches, builds a BizLogicProcess for the running
 * exe and the RootUrl app setting, restarts the application whenever that object raises
 * RestartRequiered, and runs it with the developer name and the files to leave alone; any
 * exception that escapes ends up in a message box.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;

namespace torvaBex
{
    static class Program
    {
        #region . Main .
        /// <summary>
        /// 런처 시작점
        /// <para>/ExecLog : 실행 로그, /DeveloperName:NAME : 개발 담당자 이름, '/' 로 시작하지 않는 인자 : 업데이트 하지 않을 파일</para>
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            string developerName = null;
            List<string> noUpFileList = new List<string>();
            foreach (string arg in args)
            {
                // Switch names match ignoring case, but the value after /DeveloperName: keeps its
                // own case, so /developername:dev1 gives dev1; any other argument that starts with
                // / is silently ignored.
                if (arg.Equals("/ExecLog", StringComparison.CurrentCultureIgnoreCase))
                    GFExecLog.Enabled = true;
                else if (arg.StartsWith("/DeveloperName:", StringComparison.CurrentCultureIgnoreCase))
                    developerName = arg.Substring("/DeveloperName:".Length);
                else if (!arg.StartsWith("/"))
                    noUpFileList.Add(arg);
            }

            try
            {
                BizLogicProcess blp = new BizLogicProcess(Application.ExecutablePath, ConfigurationManager.AppSettings["RootUrl"]);
                blp.RestartRequiered += (sender, e) => Application.Restart();
                blp.RunProcess(developerName, noUpFileList);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}", ex));
            }
        }
        #endregion
    }
}
