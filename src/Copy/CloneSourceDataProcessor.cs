/*
 * Holds a factory that only keeps the work context it is given, and an equipment-management clone
 * service that passes its work context and unit of work to CloneSourceDataService and adds no
 * behaviour of its own.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Copy
{
    /// <summary>
    /// 克隆来源数据处理器工厂
    /// </summary>
    public class CloneSourceDataProcessorFactory
    {
        private IWmsWorkContext wmsWorkContext;

        public CloneSourceDataProcessorFactory(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }
    }
    /// <summary>
    /// 设备管理克隆数据
    /// </summary>
    public class EquipmentManagementCloneSourceDataService : CloneSourceDataService
    {
        public EquipmentManagementCloneSourceDataService(IWmsWorkContext unity,
            UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(unity, unitOfWork)
        {
        }
    }
}
