/*
 * Builds an 800 by 600 window, centred on screen and filled by a WebBrowser that starts loading
 * the given url while the form is still being built, before it is shown.
 */
using System.Windows.Forms;

namespace torvaBex
{
    /// <summary>
    /// 로그인 전 Notice 페이지를 보여주는 화면
    /// </summary>
    public class WebNotice : Form
    {
        #region . 생성자 .
        public WebNotice(string url)
        {
            this.Text = "Notice";
            this.Width = 800;
            this.Height = 600;
            this.StartPosition = FormStartPosition.CenterScreen;
            WebBrowser wb = new WebBrowser();
            wb.Dock = DockStyle.Fill;
            this.Controls.Add(wb);
            wb.Navigate(url);
        }
        #endregion
    }
}
