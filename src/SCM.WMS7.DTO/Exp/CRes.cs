using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.DTO.Exp
{
    /// <summary>
    /// Resource texts by key; the same lookup as C.R (a key without text comes back as the key).
    /// </summary>
    public static class CRes
    {
        public static string R(string key) => C.R(key);

        public static string R(string key, params object[] args) => C.R(key, args);
    }
}
