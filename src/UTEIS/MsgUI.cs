/*
 * Thin wrappers that pass straight to MessageBox.Show and return the button the user pressed.
 */
using System.Windows.Forms;

namespace UTEIS
{
    /// <summary>Message boxes of the ERP.</summary>
    public static class MsgUI
    {
        public static DialogResult Show(string texto, string titulo, MessageBoxButtons botoes, MessageBoxIcon icone)
        {
            return MessageBox.Show(texto, titulo, botoes, icone);
        }

        /// <summary>
        /// Text only: no title, OK button.
        /// </summary>
        public static DialogResult Show(string texto)
        {
            return MessageBox.Show(texto);
        }
    }
}
