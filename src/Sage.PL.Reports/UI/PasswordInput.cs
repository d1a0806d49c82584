/*
 * Small input panel with a label naming the employee and a masked text box; GetPassword returns
 * whatever was typed, an empty string if nothing was.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Sage.PL.Reports.UI
{
    public class PasswordInput : UserControl
    {
        private TextBox password;

        public PasswordInput(string employeeName)
        {
            Size = new Size(320, 60);
            password = new TextBox() { UseSystemPasswordChar = true, Location = new Point(8, 30), Width = 300 };
            Controls.Add(new Label() { Text = "Hasło do pliku pdf pracownika " + employeeName + ":", Location = new Point(8, 8), AutoSize = true });
            Controls.Add(password);
        }

        public string GetPassword()
        {
            return password.Text;
        }
    }
}
