/*
 * Updates and reads warehouse documents: it sets EDI sync flags on receipts and shipping orders,
 * reads lot attributes, vendors, shipping orders and shipping-detail history, and rewrites the
 * route on transport records. Most methods pass the warehouse config to UnityTool to get a
 * container, resolve repositories from it and copy entities into DTOs with WmsAutoMapper. The
 * sync-flag updates change a loaded entity and then commit through a unit of work resolved from
 * that same container. The route helper calls Update on each record and does not commit itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Client.Context;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Resource.Interface;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 单据相关

        /// <summary>
        /// 更新配送路线
        /// </summary>
        private static void updateShippTrasnspRoute(string route, List<shipping_order> shippingOrders, CrudRepository<shipping_transport> _shippingTransportCrud)
        {
           // When either the route or the order list is empty, the helper returns without touching
           // the repository.
           if (!route.IsEmpty() && !shippingOrders.IsEmpty())
            {
                // Duplicate order ids are collapsed so the Contains filter below gets each id
                // once.
                var shipporderIds = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // Every transport row linked to any of the orders is loaded, so orders 1, 1 and 2
                // give ids {1, 2} and all transport rows for both ids get the new route.
                var shipporder = _shippingTransportCrud.GetByQuery(q => shipporderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                if (!shipporder.IsEmpty())
                {
                    foreach (var item in shipporder)
                    {
                        item.ROUTE = route;
                        _shippingTransportCrud.Update(item);
                    }
                }
            }
        }

        public bool UpdateReceiptSyncState(VReceiptListQueryDTO model, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so this call can reassign the caller's config reference.
            var um = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<receipt> receiptRepository = um.Resolve<CrudRepository<receipt>>();
            UnitOfWork<scmwmsContext> unitOfWork = um.Resolve<UnitOfWork<scmwmsContext>>();
            // A missing receipt is not an error: the flag is skipped, but the commit still runs
            // and true is returned.
            var receipt = receiptRepository.GetByID(model.RECEIPT_ID);
            if (receipt != null)
            {
                receipt.IS_EDI_SYNC_FLG = model.IS_EDI_SYNC_FLG;               
            }
            unitOfWork.Commit();
            return true;
        }

        public List<LotAttributeQueryDTO> GetLotAttributeQueryDTO(LotAttributeQueryDTO model, WHConfigQueryDTO wh)
        {
            var um = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<lot_attribute> lotAttributeRepository = um.Resolve<CrudRepository<lot_attribute>>();
            // A row is returned only if receipt, owner and SKU all match; with no match the result
            // is an empty list.
            var data = lotAttributeRepository.GetByQuery(c => c.RECEIPT_ID == model.RECEIPT_ID && c.OWNER_ID == model.OWNER_ID && c.SKU_ID == model.SKU_ID).ToList();
            List<LotAttributeQueryDTO> res = new List<LotAttributeQueryDTO>();
            WmsAutoMapper.Mapper.Map(data, res);
            return res;

        }

        public VendorEditDTO GetVendorEditDTObyID(string vendorid)
        {
            // Unlike the other methods, this resolves the container without a warehouse config.
            CrudRepository<vendor> vendorCrud = UnityTool.GetUnityContainer().Resolve<CrudRepository<vendor>>();
            vendor att = vendorCrud.GetByID(vendorid);
            VendorEditDTO result = new VendorEditDTO();
            WmsAutoMapper.Mapper.Map(att, result);
            return result;
        }        
        public bool UpdateShippingOrderSyncState(ShippingOrderQueryDTO model, WHConfigQueryDTO wh)
        {
            var um = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<shipping_order> shippingOrderRepository = um.Resolve<CrudRepository<shipping_order>>();
            UnitOfWork<scmwmsContext> unitOfWork = um.Resolve<UnitOfWork<scmwmsContext>>();
            // As with receipts, a missing order leaves nothing changed, and the method still
            // commits and returns true.
            var ship_order = shippingOrderRepository.GetByID(model.SHIPPING_ORDER_ID);
            if (ship_order != null)
            {
                ship_order.IS_EDI_SYNC_T = model.IS_EDI_SYNC_T;                
            }           
            unitOfWork.Commit();
            return true;
        }
        #endregion

        #region 单据历史表相关
        public List<ShippingDetailHistoryQueryDTO> GetSDHistoryQueryDTO(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<ShippingDetailHistoryQueryDTO> res = new List<ShippingDetailHistoryQueryDTO>();
            var um = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<shipping_detail_history> shippingDetailHistoryRepository = um.Resolve<CrudRepository<shipping_detail_history>>();
            // The page of rows is materialized with ToList before mapping, so only what GetByPage
            // returns for these parameters reaches the DTO list.
            List<shipping_detail_history> data =
                shippingDetailHistoryRepository.GetByPage(queryparameters).ToList();
            WmsAutoMapper.Mapper.Map(data, res);
            return res;
        }

        public List<ShippingOrderQueryDTO> GetShippingOrderQueryDTO(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {            
            List<ShippingOrderQueryDTO> res = new List<ShippingOrderQueryDTO>();
            var um = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<shipping_order> shippingOrderRepository = um.Resolve<CrudRepository<shipping_order>>();
            List<shipping_order> data = shippingOrderRepository.GetByPage(queryparameters).ToList();
            WmsAutoMapper.Mapper.Map(data, res);
            return res;
        }
        #endregion
    }
}
