using Quantum.Framework;
using SCM.Contract.WMS7.IService.Copy;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Copy.ExtendConversionField
{
    /// <summary>
    /// Gives the processor of a module: the class "{module}ExtendConversionFieldProcessor" of this
    /// namespace (EquipmentManagement gives EquipmentManagementExtendConversionFieldProcessor), or
    /// null when the module has none.
    /// </summary>
    public class ExtendConversionFieldFactory: IExtendConversionFieldFactory
    {
        IWmsWorkContext wmsWorkContext;

        public ExtendConversionFieldFactory(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }

        public IExtendConversionFieldProcessor GetInstance(string module)
        {
            var type = typeof(IExtendConversionFieldProcessor).Assembly.GetType($"{typeof(IExtendConversionFieldProcessor).Namespace}.{module}ExtendConversionFieldProcessor");
            if (type == null || !typeof(IExtendConversionFieldProcessor).IsAssignableFrom(type))
            {
                return null;
            }
            return (IExtendConversionFieldProcessor)wmsWorkContext.ServiceProvider.GetService(type);
        }
    }
}
