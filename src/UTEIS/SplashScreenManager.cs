/*
 * Keeps at most one wait form open at a time, held in a static field. Show<T> replaces any open
 * form with a new T. FrmWait is a fixed-size centered message window without a close button, meant
 * for this use.
 */
using System.Windows.Forms;

namespace UTEIS
{
    // Mostra um formulario de espera enquanto um processo demorado roda; Close() nao faz nada quando nada esta aberto.
    public static class SplashScreenManager
    {
        private static Form aberto;

        public static void Show<T>() where T : Form, new()
        {
            // Closing first means a second Show does not leave the earlier form open.
            Close();
            aberto = new T();
            aberto.Show();
            // Lets the form paint before the caller's long work blocks the UI thread.
            Application.DoEvents();
        }

        public static void Close()
        {
            if (aberto == null)
                return;
            aberto.Close();
            aberto.Dispose();
            aberto = null;
        }
    }

    public class FrmWait : Form
    {
        public FrmWait()
        {
            Text = "Aguarde...";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            Width = 260;
            Height = 90;
            Controls.Add(new Label { Text = "Aguarde, processando...", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        }
    }
}
