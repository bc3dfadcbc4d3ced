/*
 * Looks up shipping and master-data records for a partial service class.
 * GetShippingOrderByContainerId builds a context from the warehouse query and then makes two
 * queries: it finds pick details by container, then loads the matching shipping orders and copies
 * three fields from each. The other three methods each run one raw SQL query through the class's
 * `unity` member. Each takes a list of external codes and returns rows that pair each code with
 * its internal ids.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.SimpleLogger;
using Quantum.FrameWorkCore.SimpleLogger.Provider;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Extensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.RequestVO;
using SCMIoC;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Contract.EFEx;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.BaseClass.Configuration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.SystemLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Edit;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum.Opration;
using System.Collections.Concurrent;
using Quantum.Applications;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息相关
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 通过容器号获取出库单信息
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<ShippingOrderPickSimpleDTO> GetShippingOrderByContainerId(string ContainerId, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so GetUnityContainer may replace the caller's query object, and
            // both repositories below come from the context it returns.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<v_shipping_list> rshipping = unity.Resolve<CrudRepository<v_shipping_list>>();
            CrudRepository<shipping_pick_detail> rpick = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            List<ShippingOrderPickSimpleDTO> DtoList = new List<ShippingOrderPickSimpleDTO>();
            // The container id is matched against CARTON_BOX, and only orders whose status is
            // still below Reviewed are kept.
            List<shipping_pick_detail> SPD = rpick.GetByQuery(q => q.ORDER_STATUS_SC < OrderStatus.Reviewed && q.CARTON_BOX == ContainerId);
            // If there are no matching picks, an empty list is returned, never null.
            if (SPD != null && SPD.Count > 0)
            {
                // Several pick lines of one order repeat its id here, but that does not duplicate
                // output, because each shipping row is tested once with Contains.
                List<string> shippingOrderId = SPD.Select(q => q.SHIPPING_ORDER_ID).ToList();
                // The status filter is applied again to the shipping rows themselves, so an order
                // that has moved past Reviewed is dropped even if its pick lines still qualify.
                rshipping.GetByQuery(q => shippingOrderId.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC < OrderStatus.Reviewed)
                    .ForEach(q =>
                    {
                        ShippingOrderPickSimpleDTO DTO = new ShippingOrderPickSimpleDTO
                        {
                            SHIPPING_ORDER_ID = q.SHIPPING_ORDER_ID,
                            EXTERNAL_ORDER_ID = q.EXTERNAL_ORDER_ID,
                            LOC_CONVERGE = q.LOC_CONVERGE
                        };
                        DtoList.Add(DTO);
                    });
            }
            return DtoList;
        }

        /// <summary>
        /// 根据OWNER_UDF1查询OWNER_ID/OWNER_UDF1的对照信息
        /// </summary>
        /// <param name="ownerudf1"></param>
        /// <returns></returns>
        public List<OwnerEditDTO> GetOwnerRelation(List<string> ownerudf1)
        {
            string sql = @"  SELECT OWNER_ID,OWNER_UDF1 FROM OWNER
                                            WHERE OWNER_UDF1 IN @OwnerUdf1";
            // The whole list is bound to one named parameter used by the IN clause. No
            // WHConfigQueryDTO is involved, unlike the container lookup above.
            var res = unity.Resolve<CrudRepositoryBase>().SqlQuery<OwnerEditDTO>(sql, new { OwnerUdf1 = ownerudf1 });
            return res;
        }

        /// <summary>
        /// 根据CUSTOMER_ALIAS1查询SKU_ID/CUSTOMER_ALIAS1的对照信息
        /// </summary>
        /// <param name="customeralias1"></param>
        /// <returns></returns>
        public List<SkuEditDTO> GetSkuRelation(List<string> customeralias1)
        {
            // OWNER_ID is selected with each row, so one alias can return several rows, one per
            // owner and SKU pairing stored in SKU_ALIAS.
            string sql = @"  SELECT OWNER_ID, SKU_ID, CUSTOMER_ALIAS1 FROM SKU_ALIAS
                                            WHERE CUSTOMER_ALIAS1 IN @CustomerAlias1";
            var res = unity.Resolve<CrudRepositoryBase>().SqlQuery<SkuEditDTO>(sql, new { CustomerAlias1 = customeralias1 });
            return res;
        }

        /// <summary>
        /// 根据LAC_UDF1查询CODE_ID/LAC_UDF1的对照信息
        /// </summary>
        /// <param name="lacudf1"></param>
        /// <returns></returns>
        public List<LotAttributeCodeEditDTO> GetLotAttributeCodeRelation(List<string> lacudf1)
        {
            // Same pattern as the owner and SKU lookups, matching LAC_UDF1 values to CODE_ID.
            string sql = @"  SELECT CODE_ID, LAC_UDF1 FROM lot_attribute_code
                                            WHERE LAC_UDF1 IN @LacUdf1";
            var res = unity.Resolve<CrudRepositoryBase>().SqlQuery<LotAttributeCodeEditDTO>(sql, new { LacUdf1 = lacudf1 });
            return res;
        }
    }
}
