// Stand-in for the maker's framework (Quantum.FrameworkCore.Infrastructure), which can't be had: an
// application error raised with a message.
namespace Quantum.FrameworkCore.Infrastructure
{
    public class GalaAppException : global::System.Exception
    {
        public GalaAppException(string message)
            : base(message)
        {
        }
    }
}
