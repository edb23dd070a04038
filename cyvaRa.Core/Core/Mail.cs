/*
 * Sends one UTF-8 HTML message per call over SMTP, logging in with the constructor's account and
 * password and using that account as the sender.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace cyvaRa.Core
{
    /// <summary>
    /// 发送电子邮件 (SMTP), 发件人为登录帐号. 失败时抛出异常.
    /// </summary>
    public class Mail
    {
        private string _Host;
        private int _Port;
        private string _Account;
        private string _Password;

        public Mail(string host, int port, string account, string password)
        {
            _Host = host;
            _Port = port;
            _Account = account;
            _Password = password;
        }

        /// <summary>
        /// The to string is passed directly to MailMessage, which parses it as the recipient
        /// address list.
        /// </summary>
        public void SendMail(string subject, string htmlBody, string to)
        {
            using (MailMessage message = new MailMessage(_Account, to, subject, htmlBody))
            {
                message.IsBodyHtml = true;
                message.SubjectEncoding = Encoding.UTF8;
                message.BodyEncoding = Encoding.UTF8;
                using (SmtpClient client = new SmtpClient(_Host, _Port))
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(_Account, _Password);
                    // 587 端口一般要求 STARTTLS
                    client.EnableSsl = _Port == 587;
                    // Send blocks for up to 30 seconds. A timeout or SMTP error comes out as an
                    // exception from Send, and both the client and the message are disposed either
                    // way.
                    client.Timeout = 30 * 1000;
                    client.Send(message);
                }
            }
        }
    }
}
