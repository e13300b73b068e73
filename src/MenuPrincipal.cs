/*
 * Asks for a password; CryptoClass.checkMDP turns the text and the first-use flag into a mode, and
 * this form gives way to the viewer in that mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LogReader.Util;
using Microsoft.Win32;

namespace LogReader
{
    /// <summary>
    /// Start of the program: the password decides, through CryptoClass.checkMDP, whether the viewer
    /// opens, and in technician mode or not.
    /// </summary>
    public class MenuPrincipal : Form
    {
        private Label label1;
        private TextBox tbMdp;
        private Button btnValider;

        public MenuPrincipal()
        {
            InitializeComponent();
        }

        private void btnValider_Click(object sender, EventArgs e)
        {
            // checkMDP reads the saved password MDP only when it is not the first use.
            bool isFirstUse = Registry.GetValue(@"HKEY_CURRENT_USER\Software\PRIVIVAN-MECA\Automobile\LogReader", "MDP", null) == null;
            // A result of 1 opens the technician view and 2 the normal view. Any other result,
            // such as 0, only shows the error and leaves the form open.
            switch (CryptoClass.checkMDP(tbMdp.Text, isFirstUse))
            {
                case 1:
                    OpenLogReader(true);
                    break;
                case 2:
                    OpenLogReader(false);
                    break;
                default:
                    MessageBox.Show("Mot de passe incorrect.", "Mot de passe", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
        }

        private void OpenLogReader(bool isTech)
        {
            LogReaderFrm logReaderFrm = new LogReaderFrm(isTech);
            logReaderFrm.Show();
            // The form is hidden rather than closed, so it stays alive while the viewer is shown.
            this.Hide();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.tbMdp = new TextBox();
            this.btnValider = new Button();
            this.SuspendLayout();

            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Mot de passe : ";

            this.tbMdp.Location = new Point(100, 12);
            this.tbMdp.Name = "tbMdp";
            this.tbMdp.PasswordChar = '*';
            this.tbMdp.Size = new Size(160, 20);
            this.tbMdp.TabIndex = 0;

            this.btnValider.Location = new Point(185, 42);
            this.btnValider.Name = "btnValider";
            this.btnValider.Size = new Size(75, 23);
            this.btnValider.TabIndex = 1;
            this.btnValider.Text = "Valider";
            this.btnValider.UseVisualStyleBackColor = true;
            this.btnValider.Click += new EventHandler(this.btnValider_Click);

            this.AcceptButton = this.btnValider;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(274, 77);
            this.Controls.Add(this.btnValider);
            this.Controls.Add(this.tbMdp);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MenuPrincipal";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Lecture du Log";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
