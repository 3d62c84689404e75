using System.Windows.Forms;

namespace UTEIS
{
    /// <summary>Shows and closes the ERP's wait form.</summary>
    public static class SplashScreenManager
    {
        private static Form formulario;

        /// <summary>Shows a new T without blocking and keeps it until Close().</summary>
        public static void Show<T>() where T : Form, new()
        {
            Close();
            formulario = new T();
            formulario.Show();
            formulario.Refresh();
        }

        /// <summary>Closes the form that is open; does nothing when none is.</summary>
        public static void Close()
        {
            if (formulario == null)
                return;
            formulario.Close();
            formulario.Dispose();
            formulario = null;
        }
    }
}
