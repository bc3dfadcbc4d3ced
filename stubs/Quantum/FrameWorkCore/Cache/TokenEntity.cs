// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: a token a service hands out.
namespace Quantum.FrameWorkCore.Cache
{
    public class TokenEntity
    {
        public string Token { get; set; }
    }
}
