// Stand-in for the updater form, loaded by torvaBex from GF.SCM.Updater.dll: it updates nothing,
// it shows who is signed in and closes with OK.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GF.SCM.Updater
{
    public class UpdateClient : Form
    {
        public UpdateClient(Icon icon, Dictionary<string, object> passData)
        {
            this.Icon = icon;
            this.Text = "Updater";
            string info = "user_id: " + passData["user_id"];
            if (passData.ContainsKey("developer_user"))
                info += "\r\ndeveloper_user: " + passData["developer_user"];
            Button btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            this.Controls.Add(new Label { Name = "lblInfo", Text = info, Dock = DockStyle.Fill });
            this.Controls.Add(btnOK);
            this.AcceptButton = btnOK;
        }
    }
}
