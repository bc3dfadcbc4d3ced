using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DTO.Query;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.UserSession;
using Microsoft.AspNetCore.Mvc;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CommonObject;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using Quantum.Framework.Repository;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IService.IYLYNService, IAppService
    {
        #region Implement Service

        /// <summary>
        /// 获取未交订单
        /// </summary>
        /// <returns></returns>
        public List<DirectShippingOrderDetail> GetDirectShippingOrderDetail(SearchParameters queryparameters)
        {
            var results = new List<DirectShippingOrderDetail>();
            //获取物流单下的所有发货单
            var shippingOrders = _repo.GetByPage<v_shipping_list>(queryparameters).ToList();
            var orderIds = shippingOrders.Select(a => a.SHIPPING_ORDER_ID).Distinct();
            var shippingOrdersDetails = _repo.GetByQuery<v_shipping_detail_list>(s => orderIds.Contains(s.SHIPPING_ORDER_ID),true);

            //同一个商品的合并
            foreach (var item in shippingOrdersDetails.GroupBy(a => new { a.SKU_ID }))
            {
                // Grouping is by SKU only, so the name and produce date come from the first detail
                // line of that SKU. Produce dates on other lines are dropped.
                var sod = shippingOrdersDetails.First(a => a.SKU_ID == item.Key.SKU_ID);
                var orderQty = shippingOrdersDetails.Where(a => a.SKU_ID == item.Key.SKU_ID).Sum(a => a.ORDER_QTY);
                // A line whose picked or allocated quantity is null adds nothing, because the
                // nullable sum skips it. Example: order lines of 10 and 5, with 3 picked and 2
                // allocated, give ORDER_QTY 15, PICKED_QTY 5 and WAIT_QTY 10.
                var pickAndAllocatedQty = shippingOrdersDetails.Where(a => a.SKU_ID == item.Key.SKU_ID).Sum(a => a.PICKED_QTY + a.ALLOCATED_QTY);
                results.Add(new DirectShippingOrderDetail
                {
                    SKU_ID = sod.SKU_ID,
                    SKU_NAME = sod.SKU_NAME,
                    PRODUCE_DATE = sod.PRODUCE_DATE,
                    ORDER_QTY = orderQty.Value,
                    PICKED_QTY = pickAndAllocatedQty.Value,
                    WAIT_QTY = (orderQty - pickAndAllocatedQty).Value
                });
            }

            //按照数量倒序
            return results.OrderByDescending(a => a.ORDER_QTY).ToList();
        }

        /// <summary>
        /// 更新平台客户(订单平台)
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <param name="monthPlatform"></param>
        public void UpdateMonthPlatform(string waybillNo, string customerId, string monthPlatform)
        {
            // Only orders with an empty SO_UDF15 are selected, so a platform already set is never
            // overwritten by a later call.
            var shippingOrders = _repo.GetByQuery<v_shipping_list>(s => s.CUSTOMER_ID == customerId && s.WAYBILL_NO == waybillNo && string.IsNullOrEmpty(s.SO_UDF15), true);
            if (!shippingOrders.Any())
            {
                return;
            }

            var shippingorderRelated = _unity.Resolve<ShippingOrderRelatedData>();

            // Commits are held back while looping, so every order's platform update goes into the
            // single commit after ResetCommit.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var shippingOrder in shippingOrders)
            {
                //根据发货单获取发货单锁
                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("UpdateMonthPlatform", shippingOrder.SHIPPING_ORDER_ID))
                {
                    //将发货单数据加入到ShippingOrderRelatedData中
                    shippingorderRelated.Register(shippingOrder.SHIPPING_ORDER_ID);
                    //设置属性
                    lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    //获取锁
                    lockManager.Lock();
                    var udf = shippingorderRelated.GetUdf();
                    udf.SO_UDF15 = monthPlatform;
                    this._repo.Update(udf);
                }
            }

            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        /// <summary>
        /// 统计信息
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public object GetPickQtyAndPlatform(string waybillNo, string customerId)
        {
            // When the waybill has no orders, a bare object is returned without the statistic
            // fields.
            object result = new object();
            var shippingOrders = GetShippingOrdersByWayNoAndCustomer(waybillNo, customerId);
           
            if (!shippingOrders.Any())
            {
                return result;
            }

            var orderIds = shippingOrders.Select(a => a.SHIPPING_ORDER_ID).ToList().Distinct().ToList();
            var details = GetPickDetails(orderIds);

            result = new
            {
                PICKED_QTY = details.Sum(a => a.PICKED_QTY + a.ALLOCATED_QTY),
                WAYBILL_NO = shippingOrders.First().WAYBILL_NO,
                PLAT_FROM=shippingOrders.First().SO_UDF15,
                TRAILER_NUMBER= shippingOrders.First().TRAILER_NUMBER,
                LPNS= details.Select(a=>a.LPN_ID).Distinct()
            };

            return result;
        }

#if CANNOT_COMPILE // never called and in no interface; it runs PickByLpnGenerateDataProcess.Process, left out
        /// <summary>
        /// PDA拣货
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <param name="lpnId"></param>
        public object PickByLpn(string waybillNo, string customerId, string lpnId)
        {
            var generateDataProcess = _unity.Resolve<DALBEDEX.PickByLpnGenerateDataProcess>();
            var orderIds = GetShippingOrdersByWayNoAndCustomer(waybillNo, customerId).Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();

            generateDataProcess.Init(orderIds, lpnId);
            // The pick is processed before inventory is read, so the returned quantities reflect
            // this pick.
            generateDataProcess.Process();

            var invs = GetInvByLpn(lpnId);
            // This needs the pallet to have at least one inventory row, or First throws. The
            // picked total counts only the pallet's first SKU across the waybill's orders.
            var details = GetPickDetails(orderIds).Where(a=>a.SKU_ID==invs.First().SKU_ID).ToList();
            return new
            {
                SKU_ID = invs.First().SKU_ID,
                SKU_NAME = invs.First().SKU_NAME,
                PICKED_QTY= details.Sum(a => a.PICKED_QTY + a.ALLOCATED_QTY),
                PRODUCE_DATE = invs.First().PRODUCE_DATE,
                AVAILABLE_QTY =invs.Sum(a => a.AVAILABLE_QTY),
                INV_QTY= invs.Sum(a=>a.INV_QTY),
                LOT_ATTR02 = invs.First().LOT_ATTR02,
                LOT_ATTR03 = invs.First().LOT_ATTR03
            };
        }
#endif

        /// <summary>
        /// 根据托盘获取库存
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<vinv_lot_loc_lpn_case> GetInvByLpn(string lpnId)
        {
            var invs = _repo.GetByQuery<vinv_lot_loc_lpn_case>(a => a.LPN_ID == lpnId, true);
            return invs;
        }

        /// <summary>
        /// 获取订单拣货的明细
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<SCM.WMS7.Model.Models.shipping_pick_detail> GetPickDetails(List<string> orderIds)
        {
            return _repo.GetByQuery<shipping_pick_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID),true);
        }

        /// <summary>
        /// 根据物流单号与客户id获取集合
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public List<v_shipping_list> GetShippingOrdersByWayNoAndCustomer(string waybillNo, string customerId)
        {
            return _repo.GetByQuery<v_shipping_list>(s => s.CUSTOMER_ID == customerId && s.WAYBILL_NO == waybillNo, true);
        }

        /// <summary>
        /// 质量auto hold 勿动
        /// </summary>
        public void QualityHold()
        {
            var service = _unity.Resolve<DALBEDEX.QualityHoldProcess>();
            service.Init();
            service.QualityHoldPossible();

        }

        public void AutoHoldByQuality()
        {
            var service = _unity.Resolve<DALBEDEX.QualityHoldProcess>();
            service.InitExt();
            service.QualityHoldPossibleExt();
        }

        public void GenFirstCountDetail2(string Type, InvCountEditDTO invCountEditDTO)
        {
            var service = _unity.Resolve<InvInfoService>();
            List<InventoryDTO> inventories = new List<InventoryDTO>();

            var invcounts=_repo.Get<inv_count>(d => d.INVCOUNT_ID == invCountEditDTO.INVCOUNT_ID);
            string skuType = string.Empty;
            // The service type may be stored as the code or as its label. The SQL fragment keeps
            // SKUs starting with '2' for type 10 and the others for type 20. Any other type leaves
            // skuType unset.
            if (invcounts.SERVICE_TYPE == "10"|| invcounts.SERVICE_TYPE=="产成品")
            {
                 skuType = " substr(INV_LOT_LOC_LPN_CASE.SKU_ID,0,1) ='2' ";
            }
            else if (invcounts.SERVICE_TYPE == "20"|| invcounts.SERVICE_TYPE=="广促品")
            {
                 skuType = " substr(INV_LOT_LOC_LPN_CASE.SKU_ID,0,1)!= '2' ";
            }
           inventories = service.GetInventoryByInvcount(invCountEditDTO.INVCOUNT_ID, invCountEditDTO.OWNER_ID, sqlWhere: skuType);
            switch (Type)
            {
                case "FST":
                    service.GenFirstCountDetail(invCountEditDTO.INVCOUNT_ID, invCountEditDTO.OWNER_ID, inventorylist: inventories);
                    invcounts.INV_COUNT_UDF1 = invCountEditDTO.INV_COUNT_UDF1;
                    invcounts.INV_COUNT_UDF2 = invCountEditDTO.INV_COUNT_UDF2;
                    invcounts.INV_COUNT_UDF3 = invCountEditDTO.INV_COUNT_UDF3;
                    invcounts.IS_SUCTION_TRAY = invCountEditDTO.INV_COUNT_UDF4;
                    invcounts.IS_BLIND_COUNT = invCountEditDTO.IS_BLIND_COUNT;
                    // Only the first-count path commits header changes here.
                    this._unitofWork.Commit();
                    break;
                case "REC":
                    service.GenSecondCountDetail(invCountEditDTO.INVCOUNT_ID, invCountEditDTO.OWNER_ID);
                    break;
                default:
                    throw new BusinessException("生成盘点明细类型不正确".R());
            }
        }

        /// <summary>
        /// 驳回盘点单
        /// </summary>
        /// <param name="InvCountId"></param>
        /// <param name="LineIDs"></param>
        /// <param name="Reson"></param>
        public void BackInvCountConfirm(string InvCountId, List<decimal> LineIDs, string Reson)
        {
            var serivce = _unity.Resolve<InvCountService>();
            var head = _repo.Get<inv_count>(d => d.INVCOUNT_ID == InvCountId);
            // A rejection is allowed only while the status is between 25 and 60 inclusive.
            if (head.INVCOUNT_STATUS_SC < 25)
            {
                throw new Exception("盘点单不是初盘或者提交状态不能驳回!");
            }
            if (head.INVCOUNT_STATUS_SC > InvCountStatus.Confirmed)
            {
                throw new Exception("盘点单已经关闭不能驳回!");
            }
            //更新状态
            if (head.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed || head.INVCOUNT_STATUS_SC == InvCountStatus.PartConfirmed)
            {
                if (head.IS_GEN_INBOUND == "Y")//需要移除自动入库单
                {
                    WHConfigQueryDTO WHConfig = _unity.Resolve<WHConfigQueryDTO>();
                    BaseInfoService BaseInfoService = _unity.Resolve<BaseInfoService>();

                    string IP_ID = "";
                    BaseInfoService.DeleteJson("RECEIPT", IP_ID, WHConfig, InvCountId);
                }
                if (head.IS_GEN_OUTBOUND == "Y")
                {
                    WHConfigQueryDTO WHConfig = _unity.Resolve<WHConfigQueryDTO>();
                    BaseInfoService BaseInfoService = _unity.Resolve<BaseInfoService>();

                    string SO_ID = "";
                    BaseInfoService.DeleteJson("SHIPPING_ORDER", SO_ID, WHConfig, InvCountId);
                }
                //删除调整单
                var adj = _repo.Get<inv_adj>(d => d.INV_COUNT_ID == InvCountId);
                if (adj != null)
                {
                    _invInfoService.DeleteInvAdj(new List<object[]> { new object[] { adj.ADJ_ID } });
                }
                head.INVCOUNT_STATUS_SC = head.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed ? InvCountStatus.Counted : InvCountStatus.InCounting;
                // This expects a Confirmed status row for the count; if there is none, indexing
                // [0] throws.
                var status = _repo.GetByQuery<inv_count_status>(q => q.ORDER_ID == InvCountId && q.STATUS == InvCountStatus.Confirmed).ToList()[0];
                status.EXECUTE_B_DATE = null;
                status.EXECUTE_E_DATE = null;
                AutoFillModelData(status);
            }
            //更新开始时间
            var headBases = _repo.GetByQuery<inv_count_detail>(q => q.INVCOUNT_ID == InvCountId);
            // A null or empty LineIDs touches every line of the count.
            if (LineIDs != null && LineIDs.Count > 0)
            {
                headBases = headBases.FindAll(d => LineIDs.Contains(d.LINE_ID));
            }
            // One timestamp is taken so that all touched lines carry the same value.
            var date = DateTime.Now;
            headBases.ForEach(d =>
            {
                d.IC_DUDF5 = UserContext.GetLoginUser()?.UserName;
                d.IC_DUDF6 = date.ToString("yyyy-MM-dd HH:mm:ss");
                // Lines beyond status 30 fall back to Counted. Lines at or below 30 keep their
                // status.
                if (d.INVCOUNT_STATUS_SC > InvCountStatus.Counted)
                {
                    d.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
                }
                d.IC_DUDF8 = ""; //清除拒绝原因 
            });
            head.INV_COUNT_REMARK = Reson;
            // Line status and remark changes are committed before the revoke runs, so an error
            // raised from the revoke result does not undo them.
            this._unitofWork.Commit();

            //驳回盘点单时回滚审核库存
            if (LineIDs == null)
            {
                LineIDs = new List<decimal>();
            }
            serivce.SetParam(InvCountId, LineIDs, "FST");
            // Only the first failed line's message is raised.
            var result = serivce.RevokerInvCountDetail().FirstOrDefault(d => d.IS_OK == "N");
            if (result != null)
            {
                throw new Exception(result.ERROR_MSG);
            }
        }


        /// <summary>
        /// 检查是否盘点单下的商品全部提交
        /// </summary>
        /// <returns></returns>
        public bool CheckInvCountIsAllSubmit(string id)
        {
            // Any line below status 30 counts as not submitted. A count with no lines returns
            // true.
            var list = this._repo.GetByQuery<inv_count_detail>(a => id == a.INVCOUNT_ID).FindAll(d => d.INVCOUNT_STATUS_SC < 30);
            if (list != null && list.Count > 0)
            {
                return false;
            }
            return true;
        }

        #endregion

        public List<v_receipt_detail_list> GetReceiptDetailList(string receiptID)
        {
            return this._repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_ID == receiptID);
        }

        public void SetUserInvCountDetail(string InvCountId, List<decimal> LineIDs)
        {
            var details = _repo.GetByQuery<inv_count_detail>(a => InvCountId == a.INVCOUNT_ID);
            // A null or empty LineIDs list stamps every line of the count.
            if (LineIDs != null && LineIDs.Count > 0)
            {
                details = details.FindAll(d => LineIDs.Contains(d.LINE_ID));
            }
            // One timestamp is shared by all lines stamped in this call.
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            details.ForEach(d =>
            {
                // User and time are appended comma-separated, so repeated stamping keeps earlier
                // entries and the two fields stay aligned entry by entry.
                d.IC_DUDF3 = d.IC_DUDF3 + ((!string.IsNullOrEmpty(d.IC_DUDF3)) ? "," : "") + LoginUser?.UserName;
                d.IC_DUDF4 = d.IC_DUDF4 + ((!string.IsNullOrEmpty(d.IC_DUDF4)) ? "," : "") + dateStr;
            });
            _unitofWork.Commit(true);
        }

        public List<receipt_detail_lpn> GetReceiptDetailLpnList(string receiptID)
        {
            return this._repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_ID == receiptID);
        }

        public List<lot_attribute_code> GetLotAttributeCodeList(string code)
        {
            return this._repo.GetByQuery<lot_attribute_code>(d => d.GROUP_ID == code);
        }

        /// <summary>
        /// Only lines in LineIDs that still have status 10 are picked, so lines already past that
        /// status are skipped. Nothing happens when none match.
        /// </summary>
        public void UpdateInvCountSubmitFlag(string id,bool IsComplate,List<decimal> LineIDs)
        {
            var _invInfoService = _unity.Resolve<InvInfoService>();

            var countDetails =
                _repo.GetByQuery<inv_count_detail>(a => id== a.INVCOUNT_ID &&LineIDs.Contains(a.LINE_ID)&& a.INVCOUNT_STATUS_SC == 10,
                    true);
            if(countDetails!=null && countDetails.Count>0){
                string strJson = string.Empty;

                countDetails.Select(d => d.LINE_ID);
                List<InvCountDetailEditDTO> dtos = new List<InvCountDetailEditDTO>();
                Mapper.Map(countDetails,dtos);
                // A blank count quantity becomes 0 in the copies saved as first counts (INV_QTY is
                // never blank). The tracked entities keep their own values.
                dtos.ForEach(d =>
                {
                    d.COUNT_QTY = d.COUNT_QTY ?? 0;
                });
                countDetails.ForEach(d =>
                {
                    d.IC_DUDF8 = "Y";
                });
                // This commit writes the "Y" flag before the first-count save runs, so the flag is
                // stored first.
                _unitofWork.Commit();
                _invInfoService.BatchSaveInvCountDetail2(dtos,"FST");
            }
        }

        /// <summary>
        /// 添加初盘单(盘点界面手动录入)
        /// </summary>
        /// <param name="INVCOUNT_ID"></param>
        /// <param name="detailDTOs"></param>
        public void AddInvCountDetailFST(string INVCOUNT_ID, List<SaveInvCountDetailEditDTO> detailDTOs)
        {
            var _invInfoService = _unity.Resolve<InvInfoService>();

            var inv_cout = _repo.Get<inv_count>(d => d.INVCOUNT_ID == INVCOUNT_ID,false);

            var inv = base.Mapper.Map<List<SaveInvCountDetailEditDTO>, List<InventoryDTO>>(
                detailDTOs
            );


            var skuID =
                detailDTOs.Select(d=>d.SKU_ID);

            var packList = _repo.GetByQuery<sku>(d => skuID.Contains(d.SKU_ID), true);

            inv.ForEach(d =>
            {
                // A SKU missing from the sku table leaves PACK_ID null.
                d.PACK_ID = packList.FirstOrDefault(s=>s.SKU_ID==d.SKU_ID)?.PACK_ID;
                d.SKU_PROPERTY = "OK";
            });


                _invInfoService.GenFirstCountDetail(inv_cout.INVCOUNT_ID, inv_cout.OWNER_ID, null, null, inv, false);//生成初盘

        }

        /// <summary>
        /// Returns one list per row, with slots named "row-col" and linked to the pallet whose
        /// LPN_UDF1 equals that name. An empty slot has a null lpnID. If two pallets share a name,
        /// the first found is used.
        /// </summary>
        public object GetLocCloumnNoByLoc(string locID)
        {
            var loc=_repo.Get<location>(p => p.LOC == locID,false);

            var json = CacheMethod.GetSysSetting("SYS-DALBEDEX-10007", _unity).VALUE;
            var colMin = JsonConvert.DeserializeObject<dynamic>(json);

            // Only pallets holding positive stock at this location can fill a slot.
            var lpnIDList = _repo.GetQueryableByQuery<vinventory>(p => p.LOC == loc.LOC&& p.INV_QTY>0,false).Select(p => p.LPN_ID).Distinct().ToList();
            var lpns = _repo.GetByQuery<lpn>(p => lpnIDList.Contains(p.LPN_ID),
                true);

            var strList = new List<object>();
            var row = Convert.ToInt32(loc.ROW);
            var col = Convert.ToInt32(loc.COLUMN);
            // A true "min" numbers up from 1-1. Otherwise both loops run backwards. For 2 rows by
            // 3 columns, true gives [1-1,1-2,1-3],[2-1,2-2,2-3] and false gives
            // [2-3,2-2,2-1],[1-3,1-2,1-1].
            if (Convert.ToBoolean(colMin.min))
            {
                for (int i = 1; i <= row; i++)
                {
                    var iCol = new List<object>();
                    for (int j = 1; j <= col; j++)
                    {
                        var no=string.Format("{0}-{1}", i, j);
                        var lpn=lpns.FirstOrDefault(d => d.LPN_UDF1 == no);
                        var obj = new
                        {
                            no,lpnID=lpn?.LPN_ID
                        };

                        iCol.Add(obj);
                    }

                    strList.Add(iCol);
                }
            }
            else
            {
                for (int i = row; i >= 1; i--)
                {
                    var iCol = new List<object>();
                    for (int j = col; j >= 1; j --)
                    {

                        var no=string.Format("{0}-{1}", i, j);

                        var lpn=lpns.FirstOrDefault(d => d.LPN_UDF1 == no);

                        var obj = new
                        {
                            no,lpnID=lpn?.LPN_ID
                        };
                        iCol.Add(obj);
                    }

                    strList.Add(iCol);
                }
            }

            return strList;
        }
    }
}
