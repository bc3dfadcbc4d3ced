/*
 * Receives a returned pallet against an open receipt. It matches the pallet to receipt lines,
 * posts receiving through the inbound service, creates putaway details, refreshes the receipt
 * status and, for some lot attributes, holds the new stock. It also builds per-warehouse report
 * queries: GetavaQty fills the instance query lists, and each excuteSQL* method joins one list
 * with UNION ALL, runs it and appends the rows to a shared result list. GetavaQty must run before
 * the excuteSQL* methods. None of these lists is cleared here, so repeated calls on the same
 * instance keep adding entries.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Nest;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.FrameworkUtil;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Contract.WMS7.IService.CustomsDeclaration;

using SCM.WMS7.Contract.WMS7.IService.ShortQty;
using SCM.WMS7.Contract.WMS7.IService.Tool;
using SCM.WMS7.DTO.Application.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Application.ShortQty;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Manager;
using SCM.WMS7.Service.Common.Number;
using SCM.WMS7.Service.Common.PrintReport;
using SCM.WMS7.Service.GenerateNumber;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
 
using SCM.WMS7.Service.PackInstruction;
using SCM.WMS7.Service.Tools;

using WmsAutoMapper;

using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        // Report data gathered across the warehouses by GetavaQty and the excuteSQL* methods.
        private List<string> invsqls = new List<string>(), shippedqls = new List<string>(), locsqls = new List<string>(), lpnsqls = new List<string>(), lpnpacksqls = new List<string>();
        /// <summary>
        /// Filled by excuteSQLInvList with the inventory rows from every warehouse in invsqls.
        /// </summary>
        private List<vinv_lot_loc_lpn_case> listinv = new List<vinv_lot_loc_lpn_case>();
        /// <summary>
        /// listship is filled by excuteSQLSHPList.
        /// </summary>
        private List<v_shipping_detail_list> listship = new List<v_shipping_detail_list>(), listships = new List<v_shipping_detail_list>();
        private List<location> listloc = new List<location>();
        /// <summary>
        /// Filled by excuteSQLLPNList with one integer per result row.
        /// </summary>
        private List<int> listlpn = new List<int>();
        private List<pack_detail> listlpnpack = new List<pack_detail>();

        #region 入库收货


        /// <summary>
        /// 托盘收回
        /// </summary>
        /// <param name="rework_Lot_Transfer"></param>
        /// <param name="receiptID"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string ReturnReceiptReceving(rework_lot_transfer rework_Lot_Transfer,string receiptID,string loc)
        {
            //检查托盘是否已经收过货  
            var allReceiptList = _repo.GetByQuery<receipt_detail_history>(d => d.LPN_ID ==
           rework_Lot_Transfer.LPN_ID && d.RECEIPT_ID== receiptID).ToList();
            // Any history row for this LPN on this receipt rejects the pallet, so the same pallet
            // cannot be received twice against one receipt.
            if (allReceiptList != null && allReceiptList.Any())
                throw new Exception("该托盘已进行过收货，请不要重复收货");

            // Candidate lines must belong to the receipt, be in Receiving or PartReceive status
            // and carry the pallet's SKU.
            var listRD = _repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_ID == receiptID &&
            (d.RECEIPT_STATUS_SC == ReceiptStep.Receiving || d.RECEIPT_STATUS_SC == ReceiptStep.PartReceive)
             && d.SKU_ID == rework_Lot_Transfer.SKU_ID).ToList();

            if (listRD == null || !listRD.Any())
                throw new Exception("该托盘未匹配到订单明细信息");
            // rdInfo is used only at the end, where its RECEIPT_ID selects the history rows for
            // putaway.
            var rdInfo = listRD.FirstOrDefault();
            var ids = new List<decimal>();
            // A line whose expected quantity equals the pallet quantity is preferred, and it
            // receives the whole pallet in a single posting.
            v_receipt_detail_list ckd = listRD.FirstOrDefault(d => d.EXPECTED_QTY == rework_Lot_Transfer.QTY);

            if (ckd != null)
            {
                ids.Add(ckd.LINE_ID);
                //开始自动收货 
                var model_edit = new ReceiptDetailHistoryEditDTO();
                // The line is mapped first and the pallet second, so pallet values overwrite any
                // overlapping fields; the explicit assignments below then take precedence over
                // both.
                WmsAutoMapper.Mapper.Map(ckd, model_edit);
                WmsAutoMapper.Mapper.Map(rework_Lot_Transfer, model_edit);
                model_edit.RECEIVED_QTY = rework_Lot_Transfer.QTY;
                model_edit.RECEIPT_ID = ckd.RECEIPT_ID;
                model_edit.LOC = loc;
                model_edit.RECEIPT_LINE_ID = ckd.LINE_ID;

                var _inboundInfoService = _unity.Resolve<InboundInfoService>();

                // ManualReceiving signals success with an empty message. Any text is turned into
                // an exception, which stops the rest of the method.
                var msg = _inboundInfoService.ManualReceiving(_unity, model_edit, null,
                ckd.RECEIPT_ID, Convert.ToDecimal(ckd.LINE_ID), new ReceivingParameter()
                {
                    IsReceiptDateOverCurrentDate = true
                });
                if (!string.IsNullOrEmpty(msg))
                {
                    throw new Exception("收货失败,原因:" + msg);
                }
                // The receipt's lot row for this line gets LOT_ATTR09 set to the receipt id.
                var rdObj = this._repo.Get<receipt_detail_lot>(d => d.RECEIPT_ID == receiptID && d.LINE_ID == ckd.LINE_ID);
                rdObj.LOT_ATTR09 = receiptID;
                this._repo.Update(rdObj);
            }
            else
            {
                //首先匹配到完整的行项，
                //然后再分配至剩余行项。
                var dQty = rework_Lot_Transfer.QTY;//剩余入库数量

                // Lines are filled in ascending expected quantity. Example: a pallet of 50 with
                // lines expecting 20 and 40 gives 20 to the first line, then 30 to the second,
                // leaving 0. If the pallet exceeds the total expected, the remainder is left
                // unallocated without an error.
                foreach (v_receipt_detail_list rd in listRD.OrderBy(d => d.EXPECTED_QTY))
                {
                    #region 遍历销售订单-获取行项添加至收货历史


                    //判断剩余数量是否大于0
                    if (dQty <= 0) break;
                    ids.Add(rd.LINE_ID);
                    // The line's share is the smaller of the remaining pallet quantity and the
                    // line's expected quantity.
                    var lineQty = dQty >= rd.EXPECTED_QTY ? rd.EXPECTED_QTY : dQty;//本行分配数量
                    if (dQty >= rd.EXPECTED_QTY)//剩余入库库数量大于等于剩余数量
                    {
                        dQty -= rd.EXPECTED_QTY.Value;
                    }
                    else//不足于
                    {
                        dQty = 0;
                    }


                    //开始自动收货  
                    var model_edit = new ReceiptDetailHistoryEditDTO();

                    WmsAutoMapper.Mapper.Map(rd, model_edit);
                    WmsAutoMapper.Mapper.Map(rework_Lot_Transfer, model_edit);
                    model_edit.RECEIPT_ID = rd.RECEIPT_ID;
                    model_edit.LOC = loc;
                    model_edit.RECEIPT_LINE_ID = rd.LINE_ID;
                    model_edit.RECEIVED_QTY = lineQty;

                    var _inboundInfoService = _unity.Resolve<InboundInfoService>();
                    var msg = _inboundInfoService.ManualReceiving(_unity, model_edit, null,
                    rd.RECEIPT_ID, Convert.ToDecimal(rd.LINE_ID), new ReceivingParameter()
                    {
                        IsReceiptDateOverCurrentDate = true
                    });
                    if (!string.IsNullOrEmpty(msg))
                    {
                        throw new Exception("收货失败,原因:" + msg);
                    }
                    var rdObj = this._repo.Get<receipt_detail_lot>(d => d.RECEIPT_ID == receiptID && d.LINE_ID == rd.LINE_ID);
                    rdObj.LOT_ATTR09 = receiptID;
                    this._repo.Update(rdObj);
                    // In this branch each line is committed as soon as it is processed; the
                    // exact-match branch does not commit here.
                    _unitofWork.Commit(true);
                    #endregion

                }
            }

            //3、分别处理上架行项、创建上架单 
            //查询存储在收货历史的数据，以这个数据作为最后操作数据集  
            ScopedTask.Run((IWmsWorkContext taskUnity) =>
            {
                // The event log is sent from a separate scoped task with its own work context.
                var messageTool = taskUnity.Resolve<MessageTool>();
                messageTool.SendEventLog(taskUnity, null);
            });

            // Selects history by receipt and by the line ids touched in this call, not by LPN.
            // Rows from earlier pallets on the same lines therefore also match.
            var rhList = _repo.GetByQuery<receipt_detail_history>(p => p.RECEIPT_ID == rdInfo.RECEIPT_ID && ids.Contains(p.RECEIPT_LINE_ID));

            var _outboundFunction = _unity.Resolve<InboundFunction>();
            _outboundFunction.CreatePutawayDetail(rhList, _unity, _unitofWork);

            var _cm = _unity.Resolve<InboundCommonMethod>();
            // The receipt status is refreshed only after putaway details exist for the received
            // lines.
            _cm.UpdateReceiptStatus(receiptID, ReceiptStep.Receiving, true,
           LoginUser,
           LoginUser.UserID,
           _unity);

            // Only these two LOT_ATTR04 values put the received stock on hold.
            if(rework_Lot_Transfer.LOT_ATTR04 == "MDYKGJ"|| rework_Lot_Transfer.LOT_ATTR04 == "MDYBC")
            {
                //冻结
                InvHoldService _invHoldService = _unity.Resolve<InvHoldService>();
                // The inventory row must match the receipt, LPN, lot attribute, location and
                // exactly the pallet quantity; otherwise the hold fails.
                var invList = _repo.GetByQuery<vinventory>(d => d.RECEIPT_ID == receiptID && d.LPN_ID == rework_Lot_Transfer.LPN_ID
                && d.LOT_ATTR04 == rework_Lot_Transfer.LOT_ATTR04 && d.LOC == loc && d.INV_QTY == rework_Lot_Transfer.QTY, true);
             
                if (invList == null || !invList.Any())
                    throw new Exception("冻结失败,未找到对应的库存信息");

                var model = invList.FirstOrDefault();
                //冻结
                var hold_qty = Convert.ToDecimal(0);
               // The hold request covers the full pallet quantity.
               var holdedit= _invHoldService.BuildEdit("Hold", rework_Lot_Transfer.QTY.Value, model, ref hold_qty, "", "");
              
                var resultList = _invInfoService.ExecuteHold(new List<InvHoldEditDTO>() { holdedit });
                // An empty result list is treated as success. Otherwise any entry with IS_OK "N"
                // raises its ERROR_MSG.
                if (resultList.Count > 0)
                {
                    //判断是否全部成功
                    var resultfail = resultList.FirstOrDefault(d => d.IS_OK == "N");
                    if (resultfail != null)
                    {
                        throw new Exception("冻结失败,原因:" + resultList.FirstOrDefault(d => d.IS_OK == "N").ERROR_MSG);
                    }
                }
            }
            
            // An empty string means success, because every failure path throws instead of
            // returning.
            return "";

        }
        #endregion


        #region 通用方法
        /// <summary>
        /// 获取用户下仓库
        /// </summary>
        /// <returns></returns>
        public List<DTO_WMS_WAREHOUSE_INFO> GetListWmsWareHouses()
        {
            // Delegates to the logged-in user's own warehouse list.
            return UserContext.GetLoginUser().GetListWmsWareHouses();
        }

        #endregion

        public void GetavaQty(List<DTO_WMS_WAREHOUSE_INFO> whls, string strInvWhere = "", string strshipWhere = "")
        {
            // Each warehouse adds one query to each list, with "@_@" in the template replaced by
            // that warehouse's WH_DATABASE. Example: two warehouses add two entries per list. The
            // filter strings are appended only to the inventory and shipping queries.
            foreach (var wh in whls)
            {
                invsqls.Add(invStr.Replace("@_@", wh.WH_DATABASE) + strInvWhere);
                shippedqls.Add(shippedStr.Replace("@_@", wh.WH_DATABASE) + strshipWhere);
                locsqls.Add(locStr.Replace("@_@", wh.WH_DATABASE));

                lpnsqls.Add(lpnStr.Replace("@_@", wh.WH_DATABASE));
                lpnpacksqls.Add(lpnpackqtyStr.Replace("@_@", wh.WH_DATABASE));
            }
        }

        public void excuteSQLInvList()
        {
            // All per-warehouse queries are combined into one statement, so a single query covers
            // every warehouse. The SQL text is logged before it runs.
            string invsql = string.Join(" UNION ALL  ", invsqls);
            LogEx.LogInfo("执行SQL:" + invsql);
            List<vinv_lot_loc_lpn_case> vinvdtos = _repo.SqlQuery<vinv_lot_loc_lpn_case>(invsql, null);
            listinv.AddRange(vinvdtos);
        }

        public void excuteSQLSHPList()
        {
            // The shipping queries are combined and run the same way as the inventory ones, and
            // the rows are appended to listship.
            string shippedsql = string.Join(" UNION ALL ", shippedqls);
            LogEx.LogInfo("执行SQL:" + shippedsql);
            var vshpdtos = _repo.SqlQuery<v_shipping_detail_list>(shippedsql, null);
            listship.AddRange(vshpdtos);
        }
        public void excuteSQLLocList()
        {
            // The location queries carry no extra filter and return whole location rows.
            string locsql = string.Join(" UNION ALL ", locsqls);
            LogEx.LogInfo("执行SQL:" + locsql);
            List<location> vlocdtos = _repo.SqlQuery<location>(locsql, null);
            listloc.AddRange(vlocdtos);
        }
        public void excuteSQLLPNList()
        {
            string lpnsql = string.Join(" UNION ALL ", lpnsqls);
            LogEx.LogInfo("执行SQL:" + lpnsql);
            // This is the only query run without a second argument, and its rows are read as plain
            // integers.
            List<int> lpndtos = _repo.SqlQuery<int>(lpnsql);
            listlpn.AddRange(lpndtos);
        }


        public void excuteSQLLPNPackList()
        {
            string lpnsql = string.Join(" UNION ALL ", lpnpacksqls);
            LogEx.LogInfo("执行SQL:" + lpnsql);
            // Pack detail rows from every warehouse are appended to listlpnpack.
            List<pack_detail> lpndtos = _repo.SqlQuery<pack_detail>(lpnsql, null);
            listlpnpack.AddRange(lpndtos);
        }
    }


}
