/*
 * Builds a small borderless form, 240 by 70, whose only content is a bold "Aguarde..." label
 * filling it. The parameterless constructor sets everything, which lets
 * SplashScreenManager.Show<FrmWait> create it through new().
 */
using System.Drawing;
using System.Windows.Forms;

namespace UTEIS
{
    /// <summary>Small borderless "Aguarde..." form shown by SplashScreenManager.</summary>
    public class FrmWait : Form
    {
        public FrmWait()
        {
            Label lblAguarde = new Label();
            lblAguarde.Text = "Aguarde...";
            lblAguarde.Dock = DockStyle.Fill;
            lblAguarde.TextAlign = ContentAlignment.MiddleCenter;
            lblAguarde.Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold);

            Text = "Aguarde...";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(240, 70);
            ShowInTaskbar = false;
            // TopMost keeps the wait form above the ERP's other windows.
            TopMost = true;
            Controls.Add(lblAguarde);
        }
    }
}
