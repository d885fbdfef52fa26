// Stand-in for the main form, loaded by torvaBex from GF.SCM.Main.dll: it shows what the launcher handed on,
// counts its runs through the launcher's child data, and closes with Reload or Close.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using torvaBex;

namespace GF.SCM.Main
{
    public class GFMain : Form
    {
        public GFMain(Icon icon, Dictionary<string, object> passData)
        {
            this.Icon = icon;
            this.Text = "Main";
            BizLogicProcess blp = (BizLogicProcess)passData["BizLogicProcess"];
            int run = (blp.GetChildData("GFMain.RunCount") as int? ?? 0) + 1;
            blp.ChildCall("GFMain.RunCount", run);
            object developerName;
            passData.TryGetValue("DeveloperName", out developerName);
            string info = string.Format("WebServiceUrl: {0}\r\nuser_id: {1}\r\nDeveloperName: {2}\r\nrun {3}", passData["WebServiceUrl"], passData["user_id"], developerName, run);
            Button btnReload = new Button { Name = "btnReload", Text = "Reload", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Button btnClose = new Button { Name = "btnClose", Text = "Close", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            btnReload.Click += (s, e) => passData["ReloadMain"] = true;
            this.Controls.Add(new Label { Name = "lblInfo", Text = info, Dock = DockStyle.Fill });
            this.Controls.Add(btnReload);
            this.Controls.Add(btnClose);
        }
    }
}
