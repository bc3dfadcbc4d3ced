/*
 * Serves a customs-declaration warehouse screen. It reads grouped pick lines and picks allocated
 * stock into containers through a pick process built here, and it allocates one order line from a
 * chosen location and lot. It saves transfer shipping orders after checking stock and, for
 * "Return2" orders, amounts, then marks the linked receipt. It also lists the owners with the
 * login user's rights and summarises available stock per SKU with pack quantities. Pick and
 * allocation work is done by resolving an app service and a process from the container,
 * initialising the process, attaching it, then calling the service.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.Prilalix;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {

        /// <summary>
        /// 获取大批量拣货列表
        /// </summary>
        /// <returns></returns>
        public List<object> GetLargeBatchPickByQuery(List<string> shippingOrderIds)
        {
            // Rows with no positive allocation are dropped; SKU and location records are then
            // loaded once so each group below can read them in memory.
            List<v_shipping_pick_list> pickList = _repo.GetByQuery<v_shipping_pick_list>(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID) && d.ALLOCATED_QTY > 0).ToList();
            List<string> skuIdList = pickList.Select(d => d.SKU_ID).Distinct().ToList();
            List<string> locCodeList = pickList.Select(d => d.LOC).Distinct().ToList();
            var skuModelList = _repo.GetByQuery<sku>(s => skuIdList.Contains(s.SKU_ID)).ToList();
            var locModelList = _repo.GetByQuery<location>(s => locCodeList.Contains(s.LOC)).ToList();
            // No pick rows for the given orders gives an empty list rather than an error.
            if (pickList == null || !pickList.Any())
            {
                return new List<object>();
            }
            // Rows sharing SKU, vendor, lot, dates and location merge into one line. For example,
            // allocations of 4 and 6 give ORDER_QTY 10 and ORDER_WEIGHT 5.0. Logical locations are
            // joined with commas without repeats, and a SKU or location with no record yields
            // default description, weights or TZ_UDF1.
            return pickList.GroupBy(s => new { s.SKU_ID, s.VENDOR_NAME, s.LOT_ATTR01, s.PRODUCE_DATE, s.EXPIRE_DATE, s.LOC }).Select(p => new
            {
                PK_LOGICAL_LOC = String.Join(",", p.Select(s => s.PK_LOGICAL_LOC).Distinct()),
                SKU_ID = p.Key.SKU_ID,
                VENDOR_NAME = p.Key.VENDOR_NAME,
                LOT_ATTR01 = p.Key.LOT_ATTR01,
                PRODUCE_DATE = p.Key.PRODUCE_DATE,
                EXPIRE_DATE = p.Key.EXPIRE_DATE,
                SKU_DESCR_C = skuModelList.Where(sk => sk.SKU_ID == p.Key.SKU_ID).Select(sk => sk.SKU_DESCR_C).FirstOrDefault(),
                GROSS_WEIGHT = skuModelList.Where(sk => sk.SKU_ID == p.Key.SKU_ID).Select(sk => sk.GROSS_WEIGHT).FirstOrDefault(),
                TZ_UDF1 = locModelList.Where(s => s.LOC == p.Key.LOC).Select(s => s.TZ_UDF1).FirstOrDefault(),
                LOC = p.Key.LOC,
                ORDER_WEIGHT = ((decimal)p.Sum(sp => sp.ALLOCATED_QTY)) * 0.5M,
                BAX_WEIGHT = skuModelList.Where(sk => sk.SKU_ID == p.Key.SKU_ID).Select(sk => sk.NET_WEIGHT).FirstOrDefault(),
                ORDER_QTY = p.Sum(s => s.ALLOCATED_QTY),
            }).OrderBy(p => p.PK_LOGICAL_LOC).ThenBy(p => p.LOC).ToList<object>();
        }

        /// <summary>
        /// 拣货保存
        /// </summary>
        public void LargeBatchPick(List<string> orderIds, string skuId, List<string> pickIds, decimal pickQty)
        {
            // Only pick details with a positive allocated quantity count, so the sum below reads
            // ALLOCATED_QTY.Value only on rows where it has a value.
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0).ToList();
            ModelExtensions.CheckExists(pickDetailList, Tips.CANNOTBEEMPTY);
            // The requested quantity is checked against the total still allocated on the selected
            // pick details.
            CheckPickQty(pickQty, pickDetailList.Sum(p => p.ALLOCATED_QTY.Value));
            PickAppService pickAppService = _unity.Resolve<PickAppService>();
            var pickProcess = _unity.Resolve<LargeBatchPickToContainerProcess>();
            // The process is initialised with the pick ids and quantity before it is attached, so
            // ManualPick runs with these values.
            pickProcess.Init(pickIds, pickQty);
            pickAppService.SetGenerateProcess(pickProcess);
            ShippingOrderOptions options = new ShippingOrderOptions
            {
                IsNotReloadDetail = true,
                ProhibitUpdateOrder = true,
                IsExecuteDetailTimestamp = true,
                IsAutoCalcHasStockup = true,
                IsSplitPickDetail = false
            };
            // An empty inventory key is set as the target key for the pick.
            options.ToInvKey = new InvKeyDTO();
            pickAppService.SetIsUpdateWave(false);
            // A null order list becomes empty so ManualPick always receives a list.
            orderIds = orderIds == null ? new List<string>() : orderIds;
            pickAppService.ManualPick(orderIds, skuId, options);
        }

        /// <summary>
        /// 手工分配
        /// </summary>
        public void ManualAllocate(string orderId, decimal lineId, string skuId, string loc, decimal allocateQty, LotAttributeEditDTO lot)
        {
            var allocationAppService = _unity.Resolve<AllocationAppService>();
            var allocateProcess = _unity.Resolve<DefaultAllocateGenerateDataProcess>();
            // Restricts the allocation to the single order line whose LINE_ID equals lineId.
            QueryModel conditions = new QueryModel();
            conditions.Items.Add(new ConditionItem
            {
                Field = "LINE_ID",
                Value = lineId
            });
            // The process is set up with the order, SKU and quantity, then narrowed to the given
            // location and lot before ManualAllocate uses it.
            allocateProcess.Init(orderId, skuId, allocateQty, null, conditions);
            allocateProcess.InitFilterInv(loc, lot);
            allocationAppService.SetGenerateProcess(allocateProcess);
            allocationAppService.ManualAllocate(orderId, skuId);
        }

        /// <summary>
        /// 转移出库单保存
        /// </summary>
        public List<object> SaveTransfersOrder(ShippingOrderEditDTO shippingorderEditDTO, decimal totalAmount, string receiptID, WHConfigQueryDTO wh)
        {
            // Details without a warehouse take the given one before the stock check and save.
            InitDetail(shippingorderEditDTO.ShippingOrderDetailList, wh.WH_ID);
            CheckInv(shippingorderEditDTO.ShippingOrderDetailList);
            // Only "Return2" orders must have detail amounts matching the total.
            if (shippingorderEditDTO.ORDER_TYPE_SC == "Return2")
            {
                CheckAmount(shippingorderEditDTO, totalAmount);
            }
            // wh is passed by reference, so the container call may replace it before it reaches
            // the save.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var outboundInfoService = unity.Resolve<OutboundInfoService>();
            List<object> rel = new List<object>();
            // The save takes a list of orders, so the single DTO is wrapped.
            rel.Add(shippingorderEditDTO);
            var syncResult = new List<SyncResult>();
            List<object> saveResult = outboundInfoService.SaveShippingOrder("", rel, unity, wh, false, false, syncResult);
            // The first result entry is a list. A second element in it is treated as an error
            // message and thrown, so the receipt below is only updated when no such message comes
            // back.
            if (saveResult != null && saveResult.Count > 0)
            {
                List<object> resultList = saveResult[0] as List<object>;
                if (resultList.Count > 1)
                {
                    throw new Exception(resultList[1].ToString());
                }
            }
            if (shippingorderEditDTO.ORDER_TYPE_SC == "Return2")
            {
                // Marks the receipt passed in as returned once the return order is saved.
                UpdateReceiptUdfByID(receiptID);
            }
            return saveResult;
        }

        /// <summary>
        /// 初始化详细默认仓库属性
        /// </summary>
        public void InitDetail(List<ShippingOrderDetailEditDTO> ShippingOrderDetailList, string whID)
        {
            // Existing warehouse ids are kept; only null or empty ones are filled.
            ShippingOrderDetailList.ForEach(d => {
                if (string.IsNullOrEmpty(d.WH_ID))
                {
                    d.WH_ID = whID;
                }
            });
        }

        /// <summary>
        /// 检查单一库存
        /// </summary>
        public void CheckInv(List<ShippingOrderDetailEditDTO> ShippingOrderDetailList)
        {
            // A SKU appearing on several detail lines is checked once per line.
            List<string> skuIDs = ShippingOrderDetailList.Select(x => x.SKU_ID).ToList();
            var invList = _repo.GetQueryableByQuery<vinventory>(d => d.AVAILABLE_QTY > 0 && skuIDs.Contains(d.SKU_ID)).ToList();
            skuIDs.ForEach(d => {
                var invListBysku = invList.Where(p => p.SKU_ID == d).ToList();
                // A SKU passes only if all its available stock shares one warehouse, business
                // unit, owner and country. Stock in two warehouses gives 2 groups and fails, and a
                // SKU with no available stock gives 0 groups and fails too.
                var isExists = invListBysku.GroupBy(p => new
                {
                    WH_ID = p.WH_ID,
                    BIZ_UNIT_ID = p.BIZ_UNIT_ID,
                    OWNER_ID = p.OWNER_ID,
                    COUNTRY_ID = p.COUNTRY_ID
                }).Count() == 1;
                if (!isExists)
                {
                    throw new Exception("库存商品属性不统一，请检查！");
                }
            });
        }

        /// <summary>
        /// 检查金额
        /// </summary>
        public void CheckAmount(ShippingOrderEditDTO shippingorderEditDTO, decimal totalAmount)
        {
            // Blank SOD_UDF9 counts as 0, and text that is not a number makes decimal.Parse throw.
            // For example, "10.5", "" and "4.5" sum to 15, which must equal totalAmount exactly.
            if (shippingorderEditDTO.ShippingOrderDetailList.Sum(d => decimal.Parse(string.IsNullOrEmpty(d.SOD_UDF9) ? "0" : d.SOD_UDF9)) != totalAmount)
            {
                throw new Exception(C.R("归还金额与借入金额不一致"));
            }
        }

        /// <summary>
        /// 修改零件转移入库单
        /// </summary>
        public void UpdateReceiptUdfByID(string receiptID)
        {
            // The update goes through a unit of work and repository resolved here and is committed
            // at once, apart from the order save above.
            var unitofwork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = _unity.Resolve<CrudRepositoryBase>();
            var Model = repo.Get<receipt_udf>(d => d.RECEIPT_ID == receiptID);
            // Writes a fixed status text into R_UDF20 of the receipt's UDF record.
            Model.R_UDF20 = "已归还";
            repo.Update(Model);
            unitofwork.Commit();
        }

        /// <summary>
        /// 根据用户获取货主列表
        /// </summary>
        /// <returns></returns>
        public List<object> GetOwnerByUserID()
        {
            DTO_LOGIN_USER_INFO login = UserContext.GetLoginUser();
            List<OWNER_RIGHT> userOwnerList = login.GetListOwnerRight();
            SearchParameters search = new SearchParameters();
            // A page size of 10000 lets one request return up to that many owners.
            search.PageInfo = new PageInfo()
            {
                PageSize = 10000
            };
            var ownerList = SCMConfigrationClinet.GetInstance().GetQueryOwnerModeListNoCache(ref search);
            if (ownerList == null || ownerList.Count == 0)
            {
                // An empty owner list throws instead of returning an empty result.
                throw new Exception("没有符合条件的数据");
            }
            List<object> dataList = new List<object>();
            ownerList.ForEach(d =>
            {
                // Every owner is listed; owners with no right record for this user get "N" for
                // both flags.
                var ownerRight = userOwnerList.FirstOrDefault(ol => ol.OWNER_ID == d.OwnerID);
                var obj = new
                {
                    OwnerID = d.OwnerID,
                    OwnerName = d.OwnerName,
                    IS_DEFAULT = ownerRight == null ? "N" : ownerRight.IS_DEFAULT,
                    IS_AUTHORIZATION = ownerRight == null ? "N" : ownerRight.IS_AUTHORIZATION
                };
                dataList.Add(obj);
            });
            return dataList;
        }

        /// <summary>
        /// 根据条件获取库存
        /// </summary>
        public List<object> GetInventoryBySearch(SearchParameters Search)
        {
            var invList = _repo.GetQueryableByQuery<vinventory>(Search).ToList();
            // The empty check runs before filtering, so stock that exists but is all unavailable
            // returns an empty list instead of throwing.
            if (invList == null || !invList.Any())
            {
                throw new Exception("未找到符合条件的数据，请重试！");
            }
            invList = invList.FindAll(inv => inv.AVAILABLE_QTY.GetValueOrDefault() > 0);
            var skuIDs = invList.Select(d => d.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetByQuery<sku>(d => skuIDs.Contains(d.SKU_ID)).ToList();
            var packIDs = skuList.Select(d => d.PACK_ID).Distinct().ToList();
            // Only pack levels "1" and "3" are loaded; level "1" is read as the pallet quantity
            // and level "3" as the tray quantity below.
            var packDetailList = _repo.GetByQuery<pack_detail>(d => packIDs.Contains(d.PACK_ID) && (d.PACK_LEVEL == "1" || d.PACK_LEVEL == "3")).ToList();
            var uomID = packDetailList.Select(d => d.UOM_ID).Distinct().ToList();
            var uomList = _repo.GetByQuery<uom>(d => uomID.Contains(d.UOM_ID)).ToList();
            List<object> resultData = new List<object>();
            skuIDs.ForEach(skuID => {
                var curInvList = invList.Where(inv => inv.SKU_ID == skuID).ToList();
                // Every SKU must have a sku record and a level "1" pack detail with a matching
                // uom; First throws InvalidOperationException when any is missing.
                var skuModel = skuList.Where(d => d.SKU_ID == skuID).First();
                var packAniTray = packDetailList.Where(d => d.PACK_ID == skuModel.PACK_ID && d.PACK_LEVEL == "3").FirstOrDefault();
                var packPallet = packDetailList.Where(d => d.PACK_ID == skuModel.PACK_ID && d.PACK_LEVEL == "1").First();
                // Without a level "3" pack detail, the tray quantity is 0 and the name comes from
                // this blank uom.
                uom uomAniTray = new uom();
                if (packAniTray != null)
                {
                    uomAniTray = uomList.Where(u => u.UOM_ID == packAniTray.UOM_ID).First();
                }
                uom uomPallet = uomList.Where(u => u.UOM_ID == packPallet.UOM_ID).First();
                var obj = new
                {
                    SKU_ID = skuID,
                    BIZ_UNIT_ID= curInvList[0].BIZ_UNIT_ID,
                    OWNER_ID = curInvList[0].OWNER_ID,
                    COUNTRY_ID = curInvList[0].COUNTRY_ID,
                    SKU_DESCR_C = skuModel.SKU_DESCR_C,
                    MATERIAL_ID = skuModel.INVENTORY_INDIVIDUAL_NAME,
                    QTY = curInvList.Sum(d => d.AVAILABLE_QTY),
                    UOM_ANITRAY = packAniTray == null ? 0 : packAniTray.QTY,
                    UOM_ANITRAY_NAME = uomAniTray == null ? "" : uomAniTray.UOM_CHN,
                    UOM_PALLET = packPallet.QTY,
                    UOM_PALLET_NAME = uomPallet.UOM_CHN,
                    inv = curInvList
                };
                resultData.Add(obj);
            });
            return resultData;
        }

        /// <summary>
        /// Builds a filter matching shipping rows to a group key. In SO_UDF6 and SO_UDF7, text up
        /// to and including the first '-' is dropped before comparing: "A-123" becomes "123", a
        /// value with no dash stays whole because IndexOf gives -1, and blank values are compared
        /// as they are.
        /// </summary>
        private static Func<v_shipping_list, bool> FilterOrderByGroup(dynamic key)
        {
            return (v_shipping_list p) => p.SO_ID == key.SO_ID
                && p.ORDER_TYPE_SC == key.ORDER_TYPE_SC
                && p.ORDER_GROUP == key.ORDER_GROUP
                && (!string.IsNullOrWhiteSpace(p.SO_UDF6) ? p.SO_UDF6.Substring(p.SO_UDF6.IndexOf('-') + 1) : p.SO_UDF6) == key.SO_UDF6
                && (!string.IsNullOrWhiteSpace(p.SO_UDF7) ? p.SO_UDF7.Substring(p.SO_UDF7.IndexOf('-') + 1) : p.SO_UDF7) == key.SO_UDF7;
        }

        /// <summary>
        /// Keeps shipping rows whose status code is 15, 20 or 25.
        /// </summary>
        private static Func<v_shipping_list, bool> FilterOrderStatusSC()
        {
            return (v_shipping_list d) => (d.ORDER_STATUS_SC == 15 || d.ORDER_STATUS_SC == 20 || d.ORDER_STATUS_SC == 25);
        }

        /// <summary>
        /// Applies the same 15, 20 and 25 status codes to shipping detail rows.
        /// </summary>
        private static Func<v_shipping_detail_list, bool> FilterOrderDetailStatusSC()
        {
            return (v_shipping_detail_list d) => (d.ORDER_STATUS_SC == 15 || d.ORDER_STATUS_SC == 20 || d.ORDER_STATUS_SC == 25);
        }
    }
}
