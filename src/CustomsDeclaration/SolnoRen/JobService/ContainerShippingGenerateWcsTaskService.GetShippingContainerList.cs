using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public partial class ContainerShippingGenerateWcsTaskService
    {
        /// <summary>
        /// SO_UDF8 values whose pallets go straight to the dock: the job parameter UDF8, comma separated
        /// (as the other job services read their list parameters).
        /// </summary>
        private List<string> udf8Value => SplitStringToList(request.UDF8);

        /// <summary>
        /// 获取发货容器列表: shipping containers ready to ship (status Pick/Review/Load, the states
        /// ShippingContainerShipped accepts) that are not yet flagged Y in UDF20; their ids feed the detail query.
        /// </summary>
        private List<shipping_container> GetShippingContainerList()
        {
            var statusList = new List<int?> { ShippingContainerStatus.Pick, ShippingContainerStatus.Review, ShippingContainerStatus.Load };
            var shippingContainerList = repository.GetByQuery<shipping_container>(x => statusList.Contains(x.STATUS) && (x.SCONTAINER_UDF20 == null || x.SCONTAINER_UDF20 == "" || x.SCONTAINER_UDF20 == "T"), true, true);
            CheckShippingContainerIsEmpty(shippingContainerList);
            _shippingContaineIds = shippingContainerList.Select(x => x.SHIPPING_CONTAINER_ID).ToList();
            return shippingContainerList;
        }
    }
}
