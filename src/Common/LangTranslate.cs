namespace SCM.WMS7.Service.Common
{
    public static class LangTranslate
    {
        /// <summary>The resource text of <paramref name="format"/> (C.R) filled with <paramref name="args"/>.</summary>
        public static string Translate(string format, params object[] args)
        {
            var text = Quantum.FrameWorkCore.WebUI.C.R(format);
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
