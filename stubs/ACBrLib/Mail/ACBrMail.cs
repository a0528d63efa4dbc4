// Stand-in for ACBrLib's ACBrMail (ACBrLib.Mail.ACBrMail), written for this project from its callers only
// (UteisNFeAcbr.EnviarEmailACBrGeral): Clear, AddAddress, SetSubject, AddBody, AddAltBody, Send, Dispose.
// Sent for real through the configuration's Email session (Mail/Smtp.cs).
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using ACBrLib.Core;

namespace ACBrLib.Mail
{
    public class ACBrMail : ACBrLibBase
    {
        private readonly List<MailAddress> para = new List<MailAddress>();
        private string assunto = "", corpo = "", corpoAlt = "";

        public ACBrMail(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        public void Clear()
        {
            para.Clear();
            assunto = corpo = corpoAlt = "";
        }

        public void AddAddress(string eEmail, string eName = "") => para.Add(new MailAddress((eEmail ?? "").Trim(), eName ?? ""));

        public void SetSubject(string eSubject) => assunto = eSubject ?? "";

        public void AddBody(string eBody) => corpo += eBody ?? "";

        public void AddAltBody(string eAltBody) => corpoAlt += eAltBody ?? "";

        public void Send()
        {
            using (var mensagem = new MailMessage { Subject = assunto, Body = corpo })
            {
                para.ForEach(mensagem.To.Add);
                mensagem.IsBodyHtml = Regex.IsMatch(corpo, "<[a-zA-Z/][^>]*>");
                if (corpoAlt != "" && corpoAlt != corpo)
                    mensagem.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(corpoAlt, Encoding.UTF8, "text/plain"));
                Smtp.Enviar(this, mensagem);
            }
        }
    }
}
