using Quantum.Framework;
using SCM.Contract.WMS7.IService.Copy;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Copy.ExtendConversionField
{
    /// <summary>
    /// Holds the work context only; it declares no creation method.
    /// </summary>
    public class ExtendConversionFieldFactory: IExtendConversionFieldFactory
    {
        IWmsWorkContext wmsWorkContext;

        public ExtendConversionFieldFactory(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }
    }
}
