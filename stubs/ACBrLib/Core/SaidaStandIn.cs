// Stand-in for the printers and the mail server behind the fiscal library.
// Printing appends what was printed to a log beside the executable; mail builds the real
// message with System.Net.Mail and drops it into a pickup folder beside the executable.
using System;
using System.IO;
using System.Net.Mail;

namespace ACBrLib.Core
{
    public static class SaidaStandIn
    {
        public static string ArquivoImpressao => Path.Combine(ACBrLibBase.PastaExecutavel, "impressao.log");
        public static string PastaEmail => Path.Combine(ACBrLibBase.PastaExecutavel, "email");

        /// <summary>Records one printed document (kind, key or file, printer).</summary>
        public static void Imprimir(string documento, string identificacao, string impressora = "")
        {
            File.AppendAllText(ArquivoImpressao, string.Format("{0:yyyy-MM-dd HH:mm:ss}|{1}|{2}|{3}{4}",
                DateTime.Now, documento, identificacao, impressora, Environment.NewLine));
        }

        /// <summary>Builds the message and delivers it to the pickup folder; throws when it can't be sent.</summary>
        public static void EnviarEmail(string de, string nomeDe, string[] para, string assunto, string corpo, string corpoAlternativo, string[] anexos)
        {
            if (para == null || para.Length == 0) throw new InvalidOperationException("Nenhum destinatário informado.");
            using (var msg = new MailMessage())
            {
                msg.From = new MailAddress(string.IsNullOrEmpty(de) ? "nao-responda@localhost" : de, nomeDe ?? "");
                foreach (var p in para) msg.To.Add(new MailAddress(p));
                msg.Subject = assunto ?? "";
                msg.Body = corpo ?? "";
                if (!string.IsNullOrEmpty(corpoAlternativo))
                    msg.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(corpoAlternativo, null, "text/plain"));
                foreach (var a in anexos ?? new string[0]) msg.Attachments.Add(new Attachment(a));
                Directory.CreateDirectory(PastaEmail);
                using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = PastaEmail })
                    smtp.Send(msg);
                // Under Mono, disposing the message leaves the attached files open.
                foreach (var a in msg.Attachments) a.Dispose();
            }
        }
    }
}
