// Stand-in for the maker's framework (Quantum.FrameWorkCore.Common.Constants), which can't be had: resource keys. There are no resource
// texts in this build, so each key's value is its own name (pass it to C.R to show it).
namespace Quantum.FrameWorkCore.Common.Constants
{
    public static class MessageResource
    {
        public const string Msg0000090 = nameof(Msg0000090);
        public const string Msg0000031 = nameof(Msg0000031);
        public const string Msg0000059 = nameof(Msg0000059);
        public const string Msg0000013 = nameof(Msg0000013);
        public const string Msg0000161 = nameof(Msg0000161);
        public const string Msg0000110 = nameof(Msg0000110);
        public const string Msg0000087 = nameof(Msg0000087);
    }
}
