/*
 * Sends one HTML email over SMTP through MailKit and reports success as a bool instead of
 * throwing. The message is built first; a client then connects, authenticates when required, sends
 * and disconnects. Any failure along the way is logged and returned as false.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using DradaFen;

namespace Monitoring
{
    internal static class EmailSender
    {
        public static bool SendMail(MailSettings settings, List<string> recipients, string subject, string htmlBody)
        {
            try
            {
                MimeMessage message = new MimeMessage();
                message.From.Add(new MailboxAddress(Labels.e(), settings.GetFrom()));
                // MailboxAddress.Parse throws on a malformed recipient, which lands in the catch
                // below and fails the whole send.
                foreach (string recipient in recipients) message.To.Add(MailboxAddress.Parse(recipient));
                message.Subject = subject;
                BodyBuilder builder = new BodyBuilder { HtmlBody = htmlBody };
                message.Body = builder.ToMessageBody();

                using var client = new MailKit.Net.Smtp.SmtpClient();
                // Only the Labels.bs() mode encrypts and logs in: port 465 gets TLS from the first
                // byte, and any other port upgrades with STARTTLS. Any other mode connects
                // unencrypted with no login.
                if (settings.GetMode() == Labels.bs())
                {
                    if (settings.GetPort() == 465) client.Connect(settings.GetServer(), settings.GetPort(), SecureSocketOptions.SslOnConnect);
                    else client.Connect(settings.GetServer(), settings.GetPort(), SecureSocketOptions.StartTls);
                    client.Authenticate(settings.GetUser(), settings.GetPassword());
                }
                else client.Connect(settings.GetServer(), settings.GetPort(), SecureSocketOptions.None);

                client.Send(message);
                client.Disconnect(true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogSecondary(Labels.da() + ex.Message);
                return false;
            }
        }
    }
}
