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

        /// <summary>
        /// The converter of the module by the name the converters beside it follow (module + "DataConvert", e.g. ShippingPacking gives
        /// ShippingPackingDataConvert, as TableDataFactory finds module + "TableData"), built with the repository; null when the module has none.
        /// </summary>
        public IAttachmentModuleDataConvert Create(string module)
        {
            var type = global::System.Type.GetType(typeof(IAttachmentModuleDataConvert).Namespace + "." + module + "DataConvert", false, true);
            if (type == null)
            {
                return null;
            }
            return global::System.Activator.CreateInstance(type, unity.Resolve<global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()) as IAttachmentModuleDataConvert;
        }
    }
}
