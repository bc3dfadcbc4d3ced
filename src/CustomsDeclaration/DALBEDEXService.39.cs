using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogUtility;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 服务方法
        /// <summary>
        /// 退货订单查询
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="lineID"></param>
        /// <returns></returns>
        public object QueryReceiptDetailByID(string receipt, decimal lineID)
        {
            var receiptList = _repo.GetByQuery<receipt>(p => p.RECEIPT_ID == receipt);
            if (receiptList == null || !receiptList.Any())
            {
                throw new Exception("未找到对应的入库订单");
            }

            var details = receiptList.FirstOrDefault().receipt_detail;
            if (details == null || !details.Any())
            {
                throw new Exception("未找到对应的入库订单明细");
            }

            var detail = details.FirstOrDefault(d => d.LINE_ID == lineID);
            // Only a line that is partly or fully received can be returned.
            if (detail.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived && detail.RECEIPT_STATUS_SC != ReceiptStatus.Received)
            {
                throw new Exception("明细不是收货中或者收货完成状态");
            }

            var receiptFirst = receiptList.FirstOrDefault();
            // Earlier returns are found by both external order IDs plus the external line ID, so
            // other lines of the same order are not counted.
            var returnedInfo = _repo.GetByQuery<v_shipping_detail_list>(p => p.EXTERNAL_ORDER_ID == receiptFirst.EXTERNAL_RECEIPT_ID && p.EXTERNAL_ORDER_ID2 == receiptFirst.EXTERNAL_RECEIPT_ID2 && p.EXTERNAL_LINE_ID == detail.EXTERNAL_LINE_ID);
            List<v_shipping_detail_list> odetails = new List<v_shipping_detail_list>();
            if (returnedInfo != null && returnedInfo.Any())
            {
                returnedInfo.ForEach((d) =>
                {
                    odetails.Add(d);
                });

            }
            var skuInfo = _repo.GetByQuery<vinventory>(p => p.SKU_ID == detail.SKU_ID);

            // The active CustomerStatus codes become the Key/Value list the caller offers as
            // return reasons.
            var listc = _repo.GetByQuery<sys_code_detail>(p => p.SYS_CODE_TYPE == "CustomerStatus" && p.IS_ACTIVE.Equals("Y"));
            var returnedReceipt = new
            {
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                EXTERNAL_RECEIPT_ID = receiptList.FirstOrDefault().EXTERNAL_RECEIPT_ID2,
                VENDOR_ID = receiptList.FirstOrDefault().VENDOR_ID,
                VENDOR_NAME = receiptList.FirstOrDefault().VENDOR_NAME,
                RECEIVED_QTY = detail.RECEIVED_QTY,
                ORIGINAL_QTY = detail.ORIGINAL_QTY,
                ORDER_QTY = odetails?.Sum(d => d.ORDER_QTY),
                AVAILABLE_QTY = skuInfo.Sum(d => d.AVAILABLE_QTY),
                RECEIPT_TYPE_SC = receiptList.FirstOrDefault().RECEIPT_TYPE_SC,
                caseKeys = listc.Select(d => new { Key = d.SYS_CODE, Value = d.SYS_CODE_DESCR_CH }),

            };

            return returnedReceipt;
        }
        /// <summary>
        /// 新增退供应商单 SHIPPING_ORDER_TYPE_RETURNSALES  "returnsales"   退仓 SHIPPING_ORDER_TYPE_FACTORYRETURN"FactoryReturn"
        /// </summary>
        /// <returns></returns>
        public bool GeneratePurchaseOrder(string receipt, decimal lineID, decimal qty, string remark, string returnCase)
        {
            receipt receiptInfo = _repo.Get<receipt>(p => p.RECEIPT_ID == receipt);
            if (receiptInfo == null)
            {
                throw new Exception("未找到对应的入库订单");
            }

            var receiptDetailList = _repo.Get<v_receipt_detail_list>(p => p.RECEIPT_ID == receipt && p.LINE_ID == lineID);
            if (receiptDetailList == null)
            {
                throw new Exception("未找到对应的入库订单明细");
            }

            var baseInfoSerivce = this._unity.Resolve<BaseInfoService>();
            var userInfo = UserContext.GetLoginUser();
            List<object> saveObj = new List<object>();
            // The header and the detail are saved inside this transaction. On any exception it is
            // rolled back and the message is rethrown as a BusinessException, so no order rows are
            // committed.
            using (IDbContextTransaction tx = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    #region SO单
                    ShippingOrderEditDTO sDto = new ShippingOrderEditDTO();
                    sDto.INSPECT_STATUS_SC = "10";
                    sDto.WH_ID = userInfo.WHID;
                    sDto.ORDER_TYPE_SC = "returnsales";
                    sDto.OWNER_ID = receiptInfo.OWNER_ID;
                    sDto.EXTERNAL_ORDER_ID = receiptInfo.EXTERNAL_RECEIPT_ID;
                    sDto.EXTERNAL_ORDER_ID2 = receiptInfo.EXTERNAL_RECEIPT_ID2;
                    sDto.SO_ID = receiptInfo.PO_ID;
                    sDto.SO_UDF1 = receiptInfo.receipt_udf?.R_UDF1; //工厂退货扫描的LPN
                    sDto.SO_UDF2 = returnCase; // 退供应商类型
                    sDto.RETURN_VENDOR_ID = receiptDetailList.VENDOR_ID;
                    sDto.RETURN_VENDOR_NAME = receiptDetailList.VENDOR_NAME;
                    sDto.SO_REMARK = remark;
                    baseInfoSerivce.Save("SHIPPING_ORDER", new List<object>() { sDto });
                    #endregion

                    #region SO明细
                    // The detail needs the new header's SHIPPING_ORDER_ID. It is read back by the
                    // receipt's two external IDs, and the most recently created match is taken, so
                    // it is the order saved just above.
                    var so = _repo.GetByQuery<shipping_order>(d => d.EXTERNAL_ORDER_ID == receiptInfo.EXTERNAL_RECEIPT_ID && d.EXTERNAL_ORDER_ID2 == receiptInfo.EXTERNAL_RECEIPT_ID2).OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();

                    ShippingOrderDetailEditDTO sDDto = new ShippingOrderDetailEditDTO();
                    sDDto.SKU_ID = receiptDetailList.SKU_ID;
                    sDDto.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID;
                    sDDto.SKU_NAME = receiptDetailList.SKU_NAME;
                    sDDto.ORDER_STATUS_SC = "10";
                    sDDto.OWNER_ID = receiptDetailList.OWNER_ID;
                    sDDto.EXTERNAL_LINE_ID = receiptDetailList.EXTERNAL_LINE_ID;
                    sDDto.ORDER_QTY = qty;
                    sDDto.LOT_ATTR01 = receiptDetailList.LOT_ATTR01;
                    /*----------------------补充默认值------------------------------*/
                    sDDto.EA_UOM_ID = "EA";//可空项
                    sDDto.SOD_UDF1 = receiptDetailList.RD_UDF1;//入库单明细收货工厂
                    sDDto.SOD_UDF2 = receiptDetailList.RD_UDF2;//工厂退货PO
                    sDDto.SOD_UDF3 = returnCase;//退供应商类型
                    sDDto.UOM_ID = receiptDetailList.UOM_ID;//可空项
                    sDDto.PACK_ID = receiptDetailList.PACK_ID;//SKU包装
                    sDDto.VENDOR_ID = receiptDetailList.VENDOR_ID;
                    sDDto.VENDOR_NAME = receiptDetailList.VENDOR_NAME;

                    saveObj.Add(sDDto);
                    baseInfoSerivce.Save("SHIPPING_ORDER_DETAIL", saveObj);
                    #endregion

                    tx.Commit();
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }

            return true;
        }


        /// <summary>
        /// 工厂退货查询
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public object QueryFactoryReturnByLpn(string lpn)
        {
            // DateTime.Now gives local server time, so the cutoff is exactly three days before the
            // call, not the start of a day.
            DateTime dateStr = DateTime.Now.AddDays(-3);
            //检测托盘是否已存在
            var queryOrder = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr);
            if (queryOrder != null && queryOrder.Any())
            {
                throw new Exception("该托盘已存在转移记录，请检查!");
            }

            // Only factory-return orders with status 60 or above, dated within the same three
            // days, are candidates for the pallet match.
            var orders = _repo.GetByQuery<shipping_order>(d =>
            d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC >= 60 && d.ORDER_DATE >= dateStr
            );

            if (orders == null || !orders.Any())
            {
                throw new Exception("未匹配到订单信息");
            }

            var orderIDs = orders.Select(d => d.SHIPPING_ORDER_ID);

            var detailsH = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID) && d.LPN_ID == lpn);
            // Exactly one history row must match the pallet. Both zero rows and several rows are
            // rejected with the same message.
            if (detailsH == null || !detailsH.Any() || detailsH.Count > 1)
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }
            var detailH = detailsH.FirstOrDefault();
            var returnedTugOfWar = new
            {
                LPN = lpn,
                detailH.OWNER_ID,
                detailH.SKU_ID,
                detailH.SKU_NAME,
                detailH.SHIPPED_QTY,
                detailH.PRODUCE_DATE,
                detailH.EXPIRE_DATE,
                detailH.SKU_PROPERTY,
                IS_LOT_CONTROLLED = "N",
                detailH.LOT_ATTR02,
                detailH.LOT_ATTR03,
                detailH.LOT_ATTR04,
                detailH.LOT_ATTR05,
                detailH.LOT_ATTR06,
                detailH.LOT_ATTR07,
                detailH.LOT_ATTR08,
                detailH.LOT_ATTR09,
                detailH.LOT_ATTR10,
                detailH.LOT_ATTR11,
                detailH.LOT_ATTR12,
                detailH.LOT_ATTR13,
                detailH.LOT_ATTR14,
                detailH.LOT_ATTR15,
            };
            return returnedTugOfWar;
        }

        /// <summary>
        /// 工厂退货托盘登记
        /// </summary>
        /// <param name="rework_Lot_Transfer"></param>
        /// <returns></returns>
        public string InsertFactoryReturn(rework_lot_transfer rework_Lot_Transfer)
        {
            // A GUID supplied by the caller is kept. A new one is generated only when it is null
            // or empty.
            if (string.IsNullOrEmpty(rework_Lot_Transfer.GUID))
            {
                rework_Lot_Transfer.GUID = Guid.NewGuid().ToString();
            }
            AutoFillModelData(rework_Lot_Transfer);
            _repo.Insert(rework_Lot_Transfer);
            _unitofWork.Commit(true);

            return "组托成功";
        }

        /// <summary>
        /// 工厂退货托盘取消
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public string DeleteFactoryReturnByLPN(string lpn)
        {
            DateTime dateStr = DateTime.Now.AddDays(-3);
            var queryOrder = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr);
            if (queryOrder == null || !queryOrder.Any())
            {
                throw new Exception("该明细不存在");
            }
            var orderIDs = queryOrder.Select(d => d.GUID);

            // Every transfer record for this LPN inside the window is deleted, not just one, and
            // all are committed together.
            _repo.Delete<rework_lot_transfer>(d => orderIDs.Contains(d.GUID));
            _unitofWork.Commit(true);
            return "取消成功";
        }

        /// <summary>
        /// 退仓打托查询
        /// </summary>
        /// <param name="LPN"></param>
        /// <returns></returns>
        public List<rework_lot_transfer> QueryReworkLotTransfer(string LPN, int day)
        {
            DateTime datet = DateTime.Now.AddDays(-3);
            return _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == LPN && d.CREATED_DATE >= datet);
        }

        /// <summary>
        /// 工厂退货转案场、查询托
        /// </summary>
        /// <returns></returns>
        public object QueryChangeCasePallet(string keyWord, string whgid)
        {
            // Changing case looks back fifteen days, and only at factory-return orders in status
            // 150.
            DateTime datet = DateTime.Now.AddDays(-15);
            var orderData = _repo.GetByQuery<shipping_order>(d =>
            d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC == 150 && d.ORDER_DATE >= datet
            );

            if (orderData == null || !orderData.Any())
            {
                throw new Exception("未匹配到订单信息");
            }

            var orderIDs = orderData.Select(d => d.SHIPPING_ORDER_ID);

            var detailsH = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID));
            if (detailsH == null || !detailsH.Any())
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }

            if (!string.IsNullOrEmpty(keyWord))
            {
                // The match runs in both directions. For example, the keyword "A100-X" matches
                // SKU_ID "A100" because the keyword contains it. The keyword "A10" also matches
                // SKU_ID "A100".
                detailsH = detailsH.FindAll(d => d.SKU_ID.Contains(keyWord) || d.SKU_NAME.Contains(keyWord) || keyWord.Contains(d.SKU_ID) || keyWord.Contains(d.SKU_NAME));
            }

            var Rootwhg = SCM.WMS7.Service.Common.CommonMethod.GetWHConfigByWHGID(whgid);
            // WhgData is null when no config or no config list exists for the group ID. The detail
            // list is still returned.
            var whg = Rootwhg == null || Rootwhg.WhConfigList == null ? null : Rootwhg.WhConfigList;

            return new { DetailList = detailsH, WhgData = whg };
        }
        #endregion

    }
}
