/*
 * Reports the shipped quantities of one shipping order to TMS and marks the reported history rows.
 * Init clears the state left by an earlier run and stores the order id. Execute then checks that
 * the order exists and builds one item per SKU from history rows with a positive SHIPPED_QTY. Next
 * it posts those items, and only if TMS returns a true flag does it set SDH_UDF2 to "Y" on those
 * rows and commit. The steps pass their results through the fields toTmsData,
 * shippingHistoryDetails and isUpdate, so Init must come first and the steps must run in this
 * order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.WebUI;
namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 发货箱数据、订单、出库单详情Ps02发送TMS 公用
    /// </summary>
    public class ShippingDataToTmsProcess
    {
        /// <summary>
        /// 工作池
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// repo
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// baseService
        /// </summary>
        private BaseService baseService;
        /// <summary>
        /// unitofWork
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them), and the order data it registers the order in.</summary>
        public ShippingDataToTmsProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<Model.Models.scmwmsContext> unitofWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
            // The same instance is registered by both CheckOrder and GenerateToTmsData.
            this.shippingOrderRelatedData = unity.Resolve<global::SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// 订单相关数据提供类
        /// </summary>
        protected ShippingOrderRelatedData shippingOrderRelatedData;

        //入参
        private string orderId;//订单ID
        //全局变量
        private bool isUpdate;//更新状态

        private ShipDataToTms toTmsData;

        private List<shipping_detail_history> shippingHistoryDetails;

        public void Init(string orderId)
        {
            // Clears first so that items, rows and the success flag from an earlier run are not
            // reused.
            ClearData();
            this.orderId = orderId;
        }

        public void Execute()
        {
            // CheckOrder throws for an unknown order before anything is built or sent.
            CheckOrder();
            GenerateToTmsData();
            ShippingDataToTms();
            UpdateShippingHistoryDetails();
        }

        private void ClearData()
        {
            this.orderId = "";
            this.toTmsData = new ShipDataToTms();
            this.isUpdate = false;
            this.shippingHistoryDetails = new List<shipping_detail_history>();
        }

        /// <summary>
        /// 发货数据到TMS
        /// </summary>
        private void ShippingDataToTms()
        {
            // Reset so a skipped or failed send can never mark rows from an earlier success.
            isUpdate = false;
            TMSWebApiServiceClient client = new TMSWebApiServiceClient();
            // Logged before the empty check, so an empty payload is logged too.
            LogEx.LogInfo("Data:" + JsonConvert.JsonSerializer(toTmsData));

            // With nothing shipped, nothing is sent, isUpdate stays false and no rows are marked.
            if (toTmsData.ITEMS == null || !toTmsData.ITEMS.Any())
            {
                return;
            }

            ApiResult apiResult = client.ShippingDataToTms(toTmsData.EXTERNAL_ORDER_ID, toTmsData.ITEMS);
            // A null result or a false flag leaves isUpdate false; no error is raised.
            if (apiResult != null && apiResult.flag)
            {
                isUpdate = true;
            }
        }

        /// <summary>
        /// 更新发出数量
        /// </summary>
        private void UpdateShippingHistoryDetails()
        {
            if (!isUpdate)
            {
                return;
            }

            foreach (var shippingHistoryDetail in shippingHistoryDetails)
            {
                // All marked rows are saved by the single Commit after the loop.
                shippingHistoryDetail.SDH_UDF2 = "Y";
                repo.Update(shippingHistoryDetail);
            }

            unitofWork.Commit();
        }

        /// <summary>
        /// 生成发货明细
        /// 同将发出箱子整箱换算为件数提供发货订单
        /// </summary>
        private void GenerateToTmsData()
        {
            this.shippingOrderRelatedData.Register(orderId);
            //获取发出的数据
            this.shippingHistoryDetails = shippingOrderRelatedData.GetShippingHistoryDetails().Where(a => a.SHIPPED_QTY > 0).ToList();
            if (this.shippingHistoryDetails == null || !shippingHistoryDetails.Any())
            {
                return;
            }
            var skuIds = this.shippingHistoryDetails.Select(a => a.SKU_ID).Distinct().ToList();
            var packdetailsDic = GetSkuPackDetails(skuIds);
            var formatSHDs = this.shippingHistoryDetails.GroupBy(a => a.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            var shipItems = new List<ShipItem>();
            foreach (var item in formatSHDs)
            {
                // PACK_QTY of the SKU's level "3" pack detail divides the shipped quantity below.
                var qty = packdetailsDic.Where(d => d.ContainsKey(item.Key)).Select(d => d[item.Key]).FirstOrDefault()?.PACK_QTY;
                // Example: rows of 30 and 20 for a SKU with PACK_QTY 12 give 50 / 12 ≈ 4.1667, so
                // NUM becomes 4.17 and SKU_QTY becomes 50.
                var sKUQty = (item.Value.Sum(a => a.SHIPPED_QTY) / qty).Value;//计算数量转换
                var formatSKUQty = Math.Round(sKUQty, 2);
                var shipItem = new ShipItem() { SKU_ID = item.Key, NUM = formatSKUQty, SKU_QTY = item.Value.Sum(a => a.SHIPPED_QTY).Value };
                shipItems.Add(shipItem);
            }

            // Null when the registered order is not found.
            toTmsData.EXTERNAL_ORDER_ID = shippingOrderRelatedData.GetOrder()?.EXTERNAL_ORDER_ID;
            toTmsData.ITEMS = shipItems;
        }

        /// <summary>
        /// 获取sku对应的箱规列表
        /// </summary>
        /// <param name="skuids"></param>
        /// <returns></returns>
        private List<Dictionary<string, pack_detail>> GetSkuPackDetails(List<string> skuids)
        {
            // Each SKU found gets its own single-entry dictionary, keyed by SKU_ID.
            var result = new List<Dictionary<string, pack_detail>>();
            // SKU ids that have no sku row produce no entry.
            var sku = repo.GetByQuery<Model.Models.sku>(a => skuids.Contains(a.SKU_ID));
            var packIds = sku.Select(a => a.PACK_ID).Distinct().ToList();

            var packDetails = repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID) && a.PACK_LEVEL == "3");
            foreach (var item in sku)
            {
                var dic = new Dictionary<string, pack_detail>();
                // First throws if the SKU's pack has no level "3" detail; if there are several,
                // the first one returned is used.
                dic[item.SKU_ID] = packDetails.First(a => a.PACK_ID == item.PACK_ID);
                result.Add(dic);
            }
            return result;
        }

        private void CheckOrder()
        {
            //检查订单是否完成
            this.shippingOrderRelatedData.Register(orderId);
            // An unknown order ends Execute with a BusinessException whose message goes through
            // C.R.
            if (this.shippingOrderRelatedData.GetOrder() == null)
            {
                throw new BusinessException(C.R($"订单{orderId}不存在"));
            }
        }
    }
}
