using System.Threading.Tasks;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query.MIVETRO;

namespace SCM.WMS7.Service.OutBoundCore
{
    /// <summary>The outbound core ("闭环重构") a customer service wraps: built around the calling service.</summary>
    public class OutBoundCore
    {
        private readonly BaseService service;

        public OutBoundCore(BaseService service)
        {
            this.service = service;
        }

        /// <summary>Compares a shipping order with its SKUs' allocations ("出库单比对"); the tree shows neither what is
        /// compared nor what the returned order carries, so it is refused here.</summary>
        public Task<ShippingOrderEditDTO> GetCheckShippingSkuAllocs(ShippingOrderEditDTO order, DBSqlConnectionFactoryEx.SelectModes mode = DBSqlConnectionFactoryEx.SelectModes.SlaveOne)
        {
            throw new NotSupportedException("OutBoundCore.GetCheckShippingSkuAllocs is not in this tree.");
        }
    }
}
