using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ACBrConfig.Tests
{
    /// <summary>Answers the message boxes that a call opens, as a user would.</summary>
    public static class Dialogos
    {
        /// <summary>
        /// Runs acao on this thread while a WinForms timer closes each modal form that opens, in order,
        /// with the next of respostas (OK when they run out). Returns the message of each box.
        /// </summary>
        public static List<string> Responder(Action acao, params DialogResult[] respostas)
        {
            List<string> textos = new List<string>();
            HashSet<Form> respondidos = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!form.Modal || !form.Visible || respondidos.Contains(form))
                            continue;
                        respondidos.Add(form);
                        textos.Add(Texto(form));
                        form.DialogResult = textos.Count <= respostas.Length ? respostas[textos.Count - 1] : DialogResult.OK;
                    }
                };
                timer.Start();
                try
                {
                    acao();
                }
                finally
                {
                    timer.Stop();
                }
            }
            return textos;
        }

        private static string Texto(Form form)
        {
            string texto = string.Join(Environment.NewLine, form.Controls.OfType<Label>().Select(l => l.Text));
            if (texto != "")
                return texto;
            // Mono's MessageBox form draws its message itself: it has no label, only this field.
            FieldInfo campo = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return campo != null ? (string)campo.GetValue(form) : form.Text;
        }
    }
}
