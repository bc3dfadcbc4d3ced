/*
 * Exposes resource texts as static properties. Each getter passes its own property name to C.R
 * through nameof, so renaming a property also changes the resource key it reads.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>The resource texts of the customer services (their keys go through C.R).</summary>
    public static class Resources
    {
        /// <summary>
        /// Each property is expression-bodied, so C.R runs on every read and nothing is cached.
        /// </summary>
        public static string TallyWorkErrorCaseTypeHasChange => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorCaseTypeHasChange));

        public static string TallyWorkErrorDetailNoHasExist => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorDetailNoHasExist));

        public static string TallyWorkErrorDonotGeneralCaseNo => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorDonotGeneralCaseNo));

        public static string TallyWorkErrorNoAny => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorNoAny));

        public static string TallyWorkErrorNoCanPackingQty => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorNoCanPackingQty));

        public static string TallyWorkErrorOrderNoHasDelete => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorOrderNoHasDelete));

        public static string TallyWorkErrorPlanNoHasExist => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorPlanNoHasExist));

        public static string TallyWorkErrorPlanNoSameBox => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorPlanNoSameBox));

        public static string TallyWorkErrorSkuIdAverage => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorSkuIdAverage));

        public static string TallyWorkErrorTallyWorkPackingPlanNoHasExist => Quantum.FrameWorkCore.WebUI.C.R(nameof(TallyWorkErrorTallyWorkPackingPlanNoHasExist));
    }
}
