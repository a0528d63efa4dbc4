// Stand-in for ACBrLib's e-mail sending (the SMTP server is a real host: the message is sent for real with
// System.Net.Mail); written for this project from its callers only. Shared by ACBrNFe.EnviarEmail and ACBrMail.Send.
// Reads the configuration's Email session: Servidor, Porta, Usuario, Senha, SSL / TLS ("1" → EnableSsl), Conta, Nome.
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using ACBrLib.Core;

namespace ACBrLib.Mail
{
    internal static class Smtp
    {
        // Sends the message; throws when the server refuses it or cannot be reached.
        internal static void Enviar(ACBrLibBase lib, MailMessage mensagem)
        {
            var servidor = lib.Config(ACBrSessao.Email, "Servidor", "").Trim();
            if (servidor == "") throw new InvalidOperationException("Servidor SMTP não configurado (Email.Servidor).");
            if (!int.TryParse(lib.Config(ACBrSessao.Email, "Porta", "25"), out var porta) || porta <= 0) porta = 25;
            var usuario = lib.Config(ACBrSessao.Email, "Usuario", "").Trim();
            var conta = lib.Config(ACBrSessao.Email, "Conta", usuario).Trim();
            if (conta == "") throw new InvalidOperationException("Conta de e-mail do remetente não configurada (Email.Conta).");
            if (mensagem.To.Count == 0) throw new InvalidOperationException("Nenhum destinatário informado.");

            var utf8 = new UTF8Encoding(false);
            mensagem.From = new MailAddress(conta, lib.Config(ACBrSessao.Email, "Nome", ""), utf8);
            mensagem.SubjectEncoding = mensagem.BodyEncoding = utf8;
            using (var smtp = new SmtpClient(servidor, porta))
            {
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.EnableSsl = lib.ConfigBool(ACBrSessao.Email, "SSL", false) || lib.ConfigBool(ACBrSessao.Email, "TLS", false);
                smtp.Timeout = 30000;
                smtp.UseDefaultCredentials = false;
                if (usuario != "") smtp.Credentials = new NetworkCredential(usuario, lib.Config(ACBrSessao.Email, "Senha", ""));
                // Mono's SmtpClient ignores Timeout when the server stays silent: the wait is bounded here.
                try
                {
                    if (!Task.Run(() => smtp.Send(mensagem)).Wait(smtp.Timeout))
                        throw new SmtpException($"Falha ao enviar o e-mail por {servidor}:{porta}: o servidor não respondeu em {smtp.Timeout / 1000} s");
                }
                catch (AggregateException ex)
                {
                    var erro = ex.InnerException;
                    throw new SmtpException($"Falha ao enviar o e-mail por {servidor}:{porta}: {erro.Message} {erro.InnerException?.Message}".Trim(), erro);
                }
            }
        }
    }
}
