// Stand-in for the maker's framework (Quantum.Framework.Emails), which can't be had: IEmailSender over SMTP
// (System.Net.Mail). The server and the system's address come from the settings section "Email" (Host,
// Port, EnableSsl, UserName, Password, From), bound by the host.
namespace Quantum.Framework.Emails
{
    using global::System;
    using global::System.Linq;
    using global::System.Net;
    using global::System.Net.Mail;
    using global::System.Threading;
    using global::System.Threading.Tasks;

    public class SmtpEmailSender : IEmailSender
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string From { get; set; }

        public async Task SendSystemMailAsync(string title, string body, string to, string cc, string from, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(Host))
                throw new InvalidOperationException("No SMTP server is set (settings section Email:Host).");
            var sender = string.IsNullOrWhiteSpace(from) ? From : from;
            if (string.IsNullOrWhiteSpace(sender))
                throw new InvalidOperationException("No sender address is set (settings section Email:From).");
            using (var message = new MailMessage { From = new MailAddress(sender), Subject = title ?? string.Empty, Body = body ?? string.Empty, IsBodyHtml = true })
            using (var client = new SmtpClient(Host, Port) { EnableSsl = EnableSsl })
            using (var cancel = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : Timeout.Infinite))
            {
                foreach (var address in Split(to))
                    message.To.Add(address);
                foreach (var address in Split(cc))
                    message.CC.Add(address);
                if (message.To.Count == 0)
                    throw new ArgumentException("No recipient.", nameof(to));
                if (!string.IsNullOrEmpty(UserName))
                    client.Credentials = new NetworkCredential(UserName, Password);
                await client.SendMailAsync(message, cancel.Token).ConfigureAwait(false);
            }
        }

        private static string[] Split(string addresses)
        {
            return (addresses ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
        }
    }
}
