using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Attachment.Convert
{
    /// <summary>
    /// Picks the per-module converter; FillDefaultValue accepts a null result and then skips
    /// conversion.
    /// </summary>
    public class AttachmentModuleDataConvertFactory
    {
        private readonly IWmsWorkContext unity;

        public AttachmentModuleDataConvertFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
