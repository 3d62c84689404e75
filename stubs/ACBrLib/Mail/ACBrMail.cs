// Stand-in for the fiscal library's mail class (ACBrLib.Mail). The message is built as the calls
// describe it and handed to SaidaStandIn.EnviarEmail, which drops it into the pickup folder in place
// of an SMTP server. The sender is the [Email] Conta/Nome that CarregaConfig saves through ACBrNFe.
using System.Collections.Generic;
using ACBrLib.Core;

namespace ACBrLib.Mail
{
    public class ACBrMail : ACBrLibBase
    {
        private readonly List<string> destinatarios = new List<string>();
        private string assunto = "";
        private string corpo = "";
        private string corpoAlternativo = "";
        private readonly List<string> anexos = new List<string>();

        public ACBrMail(string eArqConfig, string eChaveCrypt) : base(eArqConfig, eChaveCrypt) { }

        public void Clear()
        {
            destinatarios.Clear();
            anexos.Clear();
            assunto = corpo = corpoAlternativo = "";
        }

        public void AddAddress(string email, string nome = "")
        {
            // With a name the address is written as "Nome" <email>; a malformed address fails in Send.
            destinatarios.Add(string.IsNullOrEmpty(nome) || nome == email ? email : "\"" + nome + "\" <" + email + ">");
        }

        public void SetSubject(string texto) => assunto = texto;

        public void AddBody(string texto) => corpo = texto;

        public void AddAltBody(string texto) => corpoAlternativo = texto;

        /// <summary>The file goes with the message; a missing file fails in Send.</summary>
        public void AddAttachment(string arquivo) => anexos.Add(arquivo);

        /// <summary>Throws when the message can't be sent (no recipient, malformed address...).</summary>
        public void Send()
        {
            SaidaStandIn.EnviarEmail(Config(ACBrSessao.Email, "Conta"), Config(ACBrSessao.Email, "Nome"),
                destinatarios.ToArray(), assunto, corpo, corpoAlternativo, anexos.ToArray());
        }
    }
}
