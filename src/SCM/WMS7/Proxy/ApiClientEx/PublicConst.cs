/*
 * Holds the base URLs of several service APIs, each looked up by key in
 * StandardToolFactory.ToolInstanst. The lookups run once, when the static class is first used.
 * Only SCMOMSApiUrl has a fallback: if its lookup returns null it uses
 * QuantumFrameWorkCoreConfig.GetApiUrl("OMS"), while an empty string is not null and is kept as
 * is. The fields are public static and not readonly, so any code can reassign them at runtime.
 */
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    public static class PublicConst
    {
        /// <summary>
        /// Unlike most of the other entries, this one has no doc comment, but it is read from the
        /// same lookup in the same way.
        /// </summary>
        public static string WMSApiUrl = StandardToolFactory.ToolInstanst["WMSApiUrl"];

        /// <summary>
        /// API
        /// </summary>
        public static string ConfigrationApiUrl = StandardToolFactory.ToolInstanst["SCMConfigrationApiUrl"];

        /// <summary>
        /// API
        /// </summary>
        public static string CloudApiUrl = StandardToolFactory.ToolInstanst["SCMCloudApiUrl"];

        /// <summary>
        /// API
        /// </summary>
        public static string SCMMobileApiUrl = StandardToolFactory.ToolInstanst["SCMMobileApiUrl"];

        /// <summary>
        /// API
        /// </summary>
        public static string LogApiUrl = StandardToolFactory.ToolInstanst["SCMLogApiUrl"];

        /// <summary>
        /// API
        /// </summary>
        public static string MessageApiUrl = StandardToolFactory.ToolInstanst["SCMMessageApiUrl"];

        /// <summary>
        /// Values read here are fixed for the life of the process unless code assigns the field
        /// again, because the static initializer does not run twice.
        /// </summary>
        public static string SCMRoleManageApiUrl = StandardToolFactory.ToolInstanst["SCMRoleManageApiUrl"];




        /// <summary>
        /// AMS
        /// </summary>
        public static string SCMAMSApiUrl = StandardToolFactory.ToolInstanst["SCMAMSApiUrl"];

        /// <summary>
        /// OMS
        /// </summary>
        public static string SCMOMSApiUrl = StandardToolFactory.ToolInstanst["SCMOMSApiUrl"] ?? QuantumFrameWorkCoreConfig.GetApiUrl("OMS");


    }
}
