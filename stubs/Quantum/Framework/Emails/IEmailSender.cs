// Stand-in for the maker's framework (Quantum.Framework.Emails), which can't be had: the system mail sender
// that the host registers in the root provider (SmtpEmailSender sends through an SMTP server).
namespace Quantum.Framework.Emails
{
    using global::System.Threading.Tasks;

    public interface IEmailSender
    {
        /// <summary>
        /// Sends a mail from the system's address (or <paramref name="from"/> when it is not empty) to the
        /// addresses in <paramref name="to"/> (and <paramref name="cc"/>), separated by ',' or ';'; fails when
        /// it is not sent within <paramref name="timeoutMs"/> milliseconds.
        /// </summary>
        Task SendSystemMailAsync(string title, string body, string to, string cc, string from, int timeoutMs);
    }
}
