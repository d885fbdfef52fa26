// Stand-in for the sign-in service's login form, loaded by torvaBex from GF.SCM.Login.dll: it signs nobody in,
// it only hands what is typed to the launcher through passData.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GF.SCM.Login
{
    public class LoginForm : Form
    {
        private readonly FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };

        public LoginForm(Icon icon, Dictionary<string, object> passData)
        {
            this.Icon = icon;
            this.Text = "Login";
            TextBox txtUserId = this.AddBox("txtUserId", "user id");
            TextBox txtAuthKey = this.AddBox("txtAuthKey", "auth key");
            TextBox txtWsUrl = this.AddBox("txtWsUrl", "ws url");
            Button btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            btnOK.Click += (s, e) =>
            {
                passData["user_id"] = txtUserId.Text;
                if (txtAuthKey.Text.Length > 0)
                    passData["auth_key"] = txtAuthKey.Text;
                if (txtWsUrl.Text.Length > 0)
                    passData["ws_url"] = txtWsUrl.Text;
            };
            this.panel.Controls.Add(btnOK);
            this.panel.Controls.Add(btnCancel);
            this.Controls.Add(this.panel);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        private TextBox AddBox(string name, string label)
        {
            TextBox box = new TextBox { Name = name, Width = 250 };
            this.panel.Controls.Add(new Label { Text = label, AutoSize = true });
            this.panel.Controls.Add(box);
            return box;
        }
    }
}
