// Stand-in for ACBrLib's ACBrMail (ACBrLib.Mail.ACBrMail), written for this project from its callers only
// (UteisNFeAcbr.EnviarEmailACBrGeral): Clear, AddAddress, SetSubject, AddBody, AddAltBody, AddAttachment, Send, Dispose.
// Sent for real through the configuration's Email session (Mail/Smtp.cs).
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using ACBrLib.Core;

namespace ACBrLib.Mail
{
    public class ACBrMail : ACBrLibBase
    {
        private readonly List<MailAddress> para = new List<MailAddress>();
        private readonly List<KeyValuePair<string, string>> anexos = new List<KeyValuePair<string, string>>();
        private string assunto = "", corpo = "", corpoAlt = "";

        public ACBrMail(string eArqConfig = "", string eChaveCrypt = "") : base(eArqConfig, eChaveCrypt) { }

        public void Clear()
        {
            para.Clear();
            anexos.Clear();
            assunto = corpo = corpoAlt = "";
        }

        public void AddAddress(string eEmail, string eName = "") => para.Add(new MailAddress((eEmail ?? "").Trim(), eName ?? ""));

        public void SetSubject(string eSubject) => assunto = eSubject ?? "";

        public void AddBody(string eBody) => corpo += eBody ?? "";

        public void AddAltBody(string eAltBody) => corpoAlt += eAltBody ?? "";

        // O arquivo e o nome com que segue anexo.
        public void AddAttachment(string eFileName, string eDescription) => anexos.Add(new KeyValuePair<string, string>(eFileName, eDescription));

        public void Send()
        {
            using (var mensagem = new MailMessage { Subject = assunto, Body = corpo })
            {
                para.ForEach(mensagem.To.Add);
                foreach (var anexo in anexos)
                    mensagem.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(anexo.Key)), anexo.Value));
                mensagem.IsBodyHtml = Regex.IsMatch(corpo, "<[a-zA-Z/][^>]*>");
                if (corpoAlt != "" && corpoAlt != corpo)
                    mensagem.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(corpoAlt, Encoding.UTF8, "text/plain"));
                Smtp.Enviar(this, mensagem);
            }
        }
    }
}
