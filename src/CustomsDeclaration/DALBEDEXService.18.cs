using SCM.Contract.CommentClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Models;
using SCM.WMS7.Service.Urilty;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System.Transactions;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.StockUp;
using SCM.WMS7.Service.Language;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Newtonsoft.Json;
using SCM.WMS7.Service.Entity;
using SCM.Contract.Common;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.CustomsDeclaration;
using Quantum.FrameWorkCore.Extension.DateTimeHelpers;
using System.Security.Cryptography;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.PDF;
using System.Web;
using SCM.Contract.WebApi;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 补单
#if CANNOT_COMPILE // never called; ShippingProcessor.SetProcessData(order, detail, picks, orderReload:, invoiceReload:, orderLineReload:, orderLineUpdate:, orderAtLast:, printReload:) is written nowhere in the tree
        /// <summary>
        /// 扫描托盘
        /// </summary>
        /// <param name="Lpn"></param>
        /// <returns></returns>
        public List<object> ScanLpn(string Lpn, string skuid, DateTime productDate, string lotAttr03, string loc)
        {
            var beginTime = DateTime.Now;
            // The num total is reset for each order, so UpdateOrderInfo receives only that
            // order's picked quantity.
            decimal num = 0;
            var rstList = new List<object>();
            var processor = _unity.Resolve<PickProcessor>();
            List<string> SqlStr = new List<string>();
            var lstpDetail = new List<shipping_pick_detail>();
            var lstodDetail = new List<shipping_order_detail>();
            var Opt = new ShippingOrderOptions { IsNotReloadDetail = false };
            var LstInv = GetinvInfoByLpnWithZero(Lpn);
            // An empty inventory result for the pallet stops the scan before any picks are read.
            if (LstInv == null || !LstInv.Any())
                throw new Exception("托盘未匹配到库存信息");
            var lstPicked = GetPickedByLPN(Lpn);
            var lstPickedDetail = GetPickedDetailByLPN(Lpn);

            var orderids = lstPicked.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var lstOrders = _repo.GetByQuery<shipping_order>(a => orderids.Contains(a.SHIPPING_ORDER_ID), true);
            var lstOrderDetails = _repo.GetByQuery<shipping_order_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID), true);
            this.WmsLogInfo("明细自动拣货循环开始：foreach", "", DateTime.Now.Subtract(beginTime).TotalSeconds.ToString() );
            // Open picks are confirmed only when the pallet's total available quantity is zero.
            // Otherwise the method goes straight to building the summary and changes nothing.
            if (LstInv.Sum(d => d.AVAILABLE_QTY) == 0)
            {
                var ordersGroup = lstPicked.GroupBy(d => new { d.SHIPPING_ORDER_ID }); //分组
                // Every order on the pallet is updated inside this one ReadCommitted transaction.
                // A failure on any order rolls back all of them.
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        foreach (var all in ordersGroup)
                        {
                            // Detail state is cleared for each order so the previous order's lines
                            // do not carry over.
                            processor.ResetDetailInfo();
                            num = 0;
                            SqlStr.Clear();
                            var order = lstOrders.Where(a => a.SHIPPING_ORDER_ID == all.Key.SHIPPING_ORDER_ID).FirstOrDefault();
                            var lineIds = lstPicked.Where(w => w.SHIPPING_ORDER_ID == all.Key.SHIPPING_ORDER_ID).Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                            var detailList = lstOrderDetails.Where(q => q.SHIPPING_ORDER_ID == all.Key.SHIPPING_ORDER_ID && lineIds.Contains(q.LINE_ID));
                            foreach (var detail in detailList)
                            {
                                var pickdetails = lstPickedDetail.Where(w => w.ORDER_LINE_ID == detail.LINE_ID && w.SHIPPING_ORDER_ID == all.Key.SHIPPING_ORDER_ID).ToList();
                                // Every line is loaded with the order and line reloaded and the
                                // order handled last. Status checks are ignored and manual
                                // execution is used, so only this pallet's pick details are
                                // confirmed.
                                processor.SetProcessData(order, detail, null, orderReload: true, invoiceReload: false, orderLineReload: true, orderLineUpdate: false, orderAtLast: true, printReload: false);
                                processor.UpdateWave = false;
                                processor.HasStockup = false;
                                processor.SetOptions(Opt);
                                processor.IgnoreStatus();
                                processor.ManualExceute(pickdetails);
                                num += processor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                                lstpDetail.AddRange(processor.PickDetails);
                                lstodDetail.Add(processor.Detail);
                            }
                            processor.UpdateOrderInfo(num);
                            if (!string.IsNullOrEmpty(processor.ExecSqlStr))
                                SqlStr.Add(processor.ExecSqlStr);
                            // Order and line changes are committed before UpdateOrderStatus runs.
                            // A second commit then saves the status and any shipping operations it
                            // produced.
                            _unitofWork.Commit();
                            processor.UpdateOrderStatus();
                            if (processor.ShppingOperations!=null && processor.ShppingOperations.Any()) _unitofWork.DataContext.shipping_operation.AddRange(processor.ShppingOperations);
                            _unitofWork.Commit();
                            // The order system is notified inside the open transaction, before the
                            // raw SQL runs and before trans.Commit.
                            processor.SendMessageToOMS(); //发送oms
                            if (SqlStr.Any())
                            {
                                var cmdSql = new List<string>();
                                var updateData = new List<string>();
                                SqlStr.ForEach(f =>
                                {
                                    // Each collected SQL string may hold several statements
                                    // separated by ';'. Empty pieces are dropped, so trailing
                                    // separators add no blank statements.
                                    updateData.AddRange(f.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                                });
                                // Split statements are re-joined in batches of 200. For example,
                                // 450 statements give batches of 200, 200 and 50. With 400
                                // statements, the third pass takes nothing and the loop stops on
                                // the empty batch.
                                if (updateData.Count > 200)
                                {
                                    int loopId = 0;
                                    while (true)
                                    {
                                        var data = updateData.Skip(loopId * 200).Take(200).ToList();
                                        if (data.Count == 0) break;
                                        string newSql = string.Join(";", data.ToArray());
                                        cmdSql.Add(newSql);
                                        if (data.Count < 200) break;
                                        loopId++;
                                    }
                                }
                                else
                                    cmdSql.Add(string.Join(";", updateData.ToArray()));
                                cmdSql.ForEach(f =>
                                {
                                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                                });
                            }
                            _unitofWork.Commit();
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Tracked changes are reset before the rollback. A failing rollback is
                            // only logged, and the original exception is still rethrown.
                            _unitofWork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        throw ex;
                    }
                }
            }
            this.WmsLogInfo("明细自动拣货循环结束：foreach", "", DateTime.Now.Subtract(beginTime).TotalSeconds.ToString());
            var orderids_cur = lstPicked.Select(d => d.SHIPPING_ORDER_ID).Distinct();
            // Picked quantities are read again after the transaction, so the summary reflects what
            // was just confirmed.
            var lstpDetail_new = GetPickedByOrderID(string.Join<string>(",", orderids_cur));
            var skuPackService = _unity.Resolve<SkuPackService>();
            skuPackService.Init(lstPicked.FirstOrDefault().PACK_ID);
            var pack = skuPackService.GetPack("4");
            // VOLUME is the PACK_QTY of the pack fetched for the first pick's PACK_ID, or 0 when
            // PACK_QTY is null.
            var volume = pack.PACK_QTY.GetValueOrDefault();
            // One row is returned per customer, SKU, production date and LOT_ATTR03 combination.
            var groups = lstPicked.GroupBy(d => new { d.CUSTOMER_ID, d.CUSTOMER_NAME, d.SKU_ID, d.SKU_NAME,d.PRODUCE_DATE,d.LOT_ATTR03 });//分组后合计
            // The barcode data comes from the first pick's SKU only and is shared by every
            // returned row.
            var skuBarCode = GetSkuBarCodeBySku(lstPicked.FirstOrDefault().SKU_ID);
            var pickids = lstPicked.Select(d => d.PICK_ID);
            foreach (var group in groups)
            {
                rstList.Add(new
                {
                    CUSTOMER_ID = group.Key.CUSTOMER_ID,
                    CUSTOMER_NAME = group.Key.CUSTOMER_NAME,
                    SKU_ID = group.Key.SKU_ID,
                    SKU_NAME = group.Key.SKU_NAME,
                    PRODUCE_DATE = group.Key.PRODUCE_DATE,
                    LOT_ATTR03 = group.Key.LOT_ATTR03,
                    PICKED_QTY = lstpDetail_new?.FindAll(d => d.SKU_ID == group.Key.SKU_ID && pickids.Contains(d.PICK_ID))?.Sum(d => d.PICKED_QTY),
                    VOLUME = volume,
                    PICK_QTY = lstPicked.Sum(d=>d.PICKED_QTY),
                    AVAILABLE=LstInv.Sum(d=>d.AVAILABLE_QTY),
                    B_UDF5=skuBarCode?.B_UDF5
                });
            }

            return rstList;
        }
#endif

        public void WmsLogInfo(string logDescription,string logMessage,string logTime)
        {
            // Each entry carries the step description, message, elapsed seconds and the current
            // transaction id, so timings can be matched per request.
            LogEx.LogInfo("日志描述：" + logDescription + ";日志信息：" + logMessage + ";时间间隔：（" + logTime + "）;日志id："+ LogEx.GetTransactionId());
        }
        #endregion
    }

}
