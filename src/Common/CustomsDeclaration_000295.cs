namespace SCM.WMS7.Service.Common
{
    /// <summary>The message of resource key CustomsDeclaration_000295.</summary>
    public static class CustomsDeclaration_000295
    {
        public static string C()
        {
            return Quantum.FrameWorkCore.WebUI.C.R(nameof(CustomsDeclaration_000295));
        }
    }
}
