/*
 * Receives a batch of receipt lines pallet by pallet and then queues one WCS inbound task event
 * per pallet whose putaway succeeded. The batch's stock rows are fetched up front by pallet ID.
 * Each line with stock is manually received and then auto-put away. Each pallet that gets at least
 * one successful putaway is recorded once, with its stock location and the warehouse. The
 * allocation entry point hands its work to a separate LPN-nearest-match strategy.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 三期项目收货 入库通知单数据保存service
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 川仪半托反推发送wcs任务
        /// </summary>
        /// <param name="receiptDetailHistories"></param>
        /// <returns></returns>
        public string CYBatchReceving(List<ReceiptDetailHistoryEditDTO> receiptDetailHistories, string Inbound)
        {
            // Gathers one line for every receipt line that had no stock or failed to receive, so
            // an empty result means none did; putaway failures add nothing.
            string msg = "";
            InboundInfoService ioboundService = _unity.Resolve<InboundInfoService>();
            LogEx.LogInfo(C.R("川仪半托开始收货"));
            // Distinct pallet IDs let one query fetch stock for the whole batch.
            var lpnlist = receiptDetailHistories.Select(d => d.LPN_ID).Distinct().ToList();
            List<vinventory> inventories = GetinvInfoByLpn(lpnlist);
            List<dynamic> msg_lpn = new List<dynamic>();
            LogEx.LogInfo(C.R("川仪半托开始循环收货"));
            foreach (var his in receiptDetailHistories)
            {
                // Only rows with available quantity above zero are loaded, so a pallet whose stock
                // is all reserved is reported as not found here. The row also supplies the
                // location sent to WCS.
                var inv = inventories.FirstOrDefault(d => d.LPN_ID == his.LPN_ID);
                if (inv == null)
                {
                    msg += C.R("订单" + his.RECEIPT_ID + "托盘" + his.LPN_ID + "未找到库存信息") + Environment.NewLine;
                    LogEx.LogInfo(C.R("订单" + his.RECEIPT_ID + "托盘" + his.LPN_ID + "未找到库存信息"));
                    continue;
                }
                LogEx.LogInfo(C.R("订单" + his.RECEIPT_ID + "托盘" + his.LPN_ID + "手工收货"));
                var newLot = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, LotAttributeDTO>(his);
                // An empty or null reply means the line was received; any other text is the
                // failure reason reported below.
                string re = ioboundService.ManualReceiving(_unity, his, newLot, his.RECEIPT_ID, Convert.ToDecimal(his.RECEIPT_LINE_ID), new ReceivingParameter
                {
                    IsReceiptDateOverCurrentDate = true
                });
                if (string.IsNullOrEmpty(re))
                {
                    var result_re = ioboundService.AutoPutaway(his.RECEIPT_ID, Convert.ToInt32(his.RECEIPT_LINE_ID).ToString());
                    // Each pallet is added once even when several lines share it. For example, two
                    // lines on pallet P01 where the first putaway has no "Y" result and the second
                    // has one add P01 on the second line.
                    if (result_re.Any(d=> d.IS_OK == "Y") && msg_lpn.FirstOrDefault(d => d.LPN_ID == his.LPN_ID) == null)
                    {
                        msg_lpn.Add(new
                        {
                            his.RECEIPT_ID,
                            his.LPN_ID,
                            Inbound,
                            inv.LOC,
                            _wh.WH_GID
                        });
                    }
                    // Logged as success once receiving passed, even if no putaway result was OK.
                    LogEx.LogInfo(C.R("订单" + his.RECEIPT_ID + "托盘" + his.LPN_ID + "收货成功"));
                }
                else
                {
                    LogEx.LogInfo(C.R("订单" + his.RECEIPT_ID + "物料" + his.SKU_NAME + "收货失败原因【" + re + "】"));
                    msg += C.R("订单" + his.RECEIPT_ID + "物料" + his.SKU_NAME + "收货失败原因【" + re + "】") + Environment.NewLine;
                    continue;
                }
            }
            //发任务至wcs
            msg_lpn.ForEach(d =>
            {
                // The JSON of the pallet entry is the payload, and "receipt|pallet" (e.g.
                // "R001|P01") is the event key.
                MessageTool.SaveEventLog("WMS", C.R("川仪半托-WCS入库任务"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(d),
        LoginUser, Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), LoginUser.TTID, string.Empty, string.Empty, string.Format("{0}|{1}", d.RECEIPT_ID, d.LPN_ID));
            });
            return msg;
        }

        /// <summary>
        /// The stock (available quantity above zero) on the given pallets, for CYBatchReceving.
        /// </summary>
        public List<vinventory> GetinvInfoByLpn(List<string> LPN)
        {
            // With an empty pallet list, Contains never matches and the result is empty.
            return _repo.GetByQuery<vinventory>(p => LPN.Contains(p.LPN_ID) && p.AVAILABLE_QTY > 0, true, true);
        }

        /// <summary>
        /// The CYTJF allocation strategy (ICustomizedAllocateStrategy): LPN + nearest match, as
        /// PELRIREL.LpnNearestMatchAllocateStrategy does it.
        /// </summary>
        public List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, SCM.WMS7.Service.Setting.AllocateRule.AllocateInvOptions options = null)
        {
            // A new strategy is built on every call, sharing this service's container.
            ICustomizedAllocateStrategy strategy = new PELRIREL.LpnNearestMatchAllocateStrategy(_unity);
            return strategy.AllocateStrategyExcute(dataList, allocateStrategyId, options);
        }
    }
}
