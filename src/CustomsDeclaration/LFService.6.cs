/*
 * Syncs received return orders into the sku_tc_qr label table of another warehouse, and checks
 * shipping orders before picking. ReturnOrderUpdateSkuTcQr loads receipts that have received
 * quantity and are not yet flagged in R_UDF11, then splits them by status. For each group it
 * updates label rows whose QR_NUMBER already matches a receipt serial through UpdateSkuTcQrData,
 * inserts rows for the remaining serials through InsertSkuTcQrData, and then writes R_UDF11 back
 * on the receipts. The label writes run in a child container resolved for qrWhgid, and each one
 * commits its own unit of work apart from the service's _unitofWork. InsertSkuTcQrData2 builds
 * label rows from inventory serials, and CheckOrder throws BusinessException when a shipping order
 * must not be picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IServices;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;

using SCM.Contract.Asset;
using SCM.Contract.Asset.IService;
using SCM.Contract.Common.IApplication;
using SCM.Contract.Log.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.Common.ApplicationService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Dto.ReceiptManagement;
using SCM.WMS7.DTO.Dto.OrderShip;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api;
using SCM.Contract.WMS7.Enums;
using SCM.WMS7.Service.WidesTools;
using System.Linq.Expressions;
using SCM.Contract.Configration.IService.SystemSetting;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;

using Microsoft.EntityFrameworkCore;

using Quantum.Applications.Util;
using Nest;
using SCM.WMS7.DTO.Dto.ShippingSettlementModule;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Contract.IServices;
using SCM.Common.Tools;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using AutoMapper;
using SCM.WMS7.Service.IService.ExchangeTC;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, SCM.WMS7.Service.IService.ILFService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// whgid only labels the result entries and qrWhgid selects the warehouse whose labels
        /// change. A success entry is added only when at least one serial had no label row and was
        /// inserted. A group whose serials all matched existing rows still gets flagged, but it
        /// adds no entry.
        /// </summary>
        public List<BatchDealResultDTO> ReturnOrderUpdateSkuTcQr(string whgid, string qrWhgid, List<string> ownerIds, List<string> orderType)
        {
            var user = UserContext.GetLoginUser();
            List<BatchDealResultDTO> resultList = new List<BatchDealResultDTO>();
            // Only these two statuses are loaded. The branches below then split the rows by the
            // literal codes 30 and 95.
            var status = new List<int> { ReceiptStatus.Received, CommonStatus.Closed };


            // An empty R_UDF11, or any value other than Y or P, means the receipt is still
            // unprocessed. Because both flags are written at the end, a later run skips receipts
            // that were already handled.
            var data = this._repo.GetByQuery<v_receipt_list>(s => status.Contains(s.RECEIPT_STATUS_SC)
                                                                  && s.TOTAL_RECEIVED_QTY > 0
                                                                && ownerIds.Contains(s.OWNER_ID) && orderType.Contains(s.RECEIPT_TYPE_SC)
                                                                && (string.IsNullOrEmpty(s.R_UDF11) || (s.R_UDF11 != "Y" && s.R_UDF11 != "P"))
                                                                ).ToList();


            // This list is shared by both branches, and the second branch reassigns it.
            var receiptSerialDetails = new List<receipt_serial_detail>();

            if (!data.IsEmpty())
            {
                // Distinct is needed because the view can return several rows for one receipt id.
                var receiptIds =data.Where(s => s.RECEIPT_STATUS_SC == 30)
                    .Select(s => s.RECEIPT_ID).Distinct().ToList();
                var closeReceiptIds = data.Where(s => s.RECEIPT_STATUS_SC == 95).Select(s => s.RECEIPT_ID).Distinct().ToList();
                if (!receiptIds.IsEmpty())
                {
                    // 已经完成的订单 直接更新
                    receiptSerialDetails = _repo.GetByQuery<receipt_serial_detail>(s => receiptIds.Contains(s.RECEIPT_ID)).ToList();
                    // With no serial rows, a failure entry is added and no flag is written, so
                    // these receipts are selected again on the next run.
                    if (!receiptSerialDetails.IsEmpty())
                    {
                      
                        // Each distinct serial becomes a QR_NUMBER key, which is matched against
                        // the labels in the qrWhgid warehouse.
                        var qrSerialos = receiptSerialDetails.Select(s => s.SERIAL_NO).Distinct().ToList();
                        // The expression is evaluated by the child-scope repository inside
                        // UpdateSkuTcQrData, and the result keeps only the serials that were found
                        // and updated.
                        Expression<Func<sku_tc_qr, bool>> exp = e => qrSerialos.Contains(e.QR_NUMBER);
                        //修改卷标状态标注 并同步tracking
                        var updateSerialNos = UpdateSkuTcQrData(qrWhgid, exp, "RT", false, receiptSerialDetails)
                            .Select(s => s.QR_NUMBER)
                            .Distinct().ToList();

                        // For example, with serials {A, B, C} where label rows exist for A and C,
                        // those two are updated, this list becomes {B}, and only B is inserted.
                        var newTcqrList = qrSerialos.Except(updateSerialNos).ToList();

                        if (!newTcqrList.IsEmpty())
                        {
                            // Every detail row whose serial is in the new list is passed on, so a
                            // serial that appears on two receipts yields two inserted rows.
                            var newQrSerialInfo = receiptSerialDetails.Where(s => newTcqrList.Contains(s.SERIAL_NO)).ToList();
                            InsertSkuTcQrData(qrWhgid, newQrSerialInfo);
                            resultList.Add(new BatchDealResultDTO()
                            {
                                Id = whgid,
                                Type = true,
                                Message = C.R(string.Format("仓库:{0},{1}个订单处理完成", whgid, receiptIds.Count)),
                            });
                        }

                        //回写已经处理过的订单
                        foreach (var g in _repo.GetByQuery<receipt_udf>(s => receiptIds.Contains(s.RECEIPT_ID)).ToList())
                        {
                            // Y closes the receipt for this job, because the query at the top
                            // excludes it from then on.
                            g.R_UDF11 = "Y";
                            _repo.Update(g);
                        }
                        // The label rows were already committed in their own scopes. If this
                        // commit fails, the receipts stay unflagged, and a rerun finds their
                        // serials on the update path instead of inserting them again.
                        _unitofWork.Commit(true);
                    }
                    else
                    {
                        resultList.Add(new BatchDealResultDTO()
                        {
                            Id = whgid,
                            Type = false,
                            Message = C.R(string.Format("仓库{0}的订单:", whgid) + string.Join(",", receiptIds.ToArray()) + ":无法查询到序列号数据"),
                        });
                    }
                }
                // This runs whether or not the first branch ran, so one call can add entries for
                // both status groups.
                if (!closeReceiptIds.IsEmpty())
                {
                    // This reassigns the shared list, which from here on holds only the serials of
                    // these receipts.
                    receiptSerialDetails = _repo.GetByQuery<receipt_serial_detail>(s => closeReceiptIds.Contains(s.RECEIPT_ID)).ToList();
                    if (receiptSerialDetails.IsEmpty())
                    {
                        resultList.Add(new BatchDealResultDTO()
                        {
                            Id = whgid,
                            Type = false,
                            Message = C.R(string.Format("仓库{0}的订单:", whgid) + string.Join(",", closeReceiptIds.ToArray()) + ":无法查询到序列号数据"),
                        });
                    }
                    else
                    {
                        // This repeats the update-then-insert steps of the first branch for this
                        // group of receipts.
                        var qrSerialos = receiptSerialDetails.Select(s => s.SERIAL_NO).Distinct().ToList();
                        Expression<Func<sku_tc_qr, bool>> exp = e => qrSerialos.Contains(e.QR_NUMBER);
                        //修改卷标状态标注 并同步tracking
                        var updateSerialNos = UpdateSkuTcQrData(qrWhgid, exp, "RT", false, receiptSerialDetails)
                            .Select(s => s.QR_NUMBER)
                            .Distinct().ToList();

                        // This is the set difference between all serials and the updated ones, as
                        // in the first branch.
                        var newTcqrList = qrSerialos.Except(updateSerialNos).ToList();

                        if (!newTcqrList.IsEmpty())
                        {
                            var newQrSerialInfo = receiptSerialDetails.Where(s => newTcqrList.Contains(s.SERIAL_NO)).ToList();
                            InsertSkuTcQrData(qrWhgid, newQrSerialInfo);
                            resultList.Add(new BatchDealResultDTO()
                            {
                                Id = whgid,
                                Type = true,
                                Message = C.R(string.Format("仓库:{0},{1}个订单处理完成", whgid, closeReceiptIds.Count)),
                            });
                        }

                        //回写已经处理过的订单
                        foreach (var g in _repo.GetByQuery<receipt_udf>(s => closeReceiptIds.Contains(s.RECEIPT_ID)).ToList())
                        {
                            g.R_UDF11 = "P";//短收的情况
                            _repo.Update(g);
                        }
                        _unitofWork.Commit(true);
                    }
                }
            }
            else
            {
                // Finding no qualifying receipts is reported as success.
                resultList.Add(new BatchDealResultDTO()
                {
                    Id = whgid,
                    Type = true,
                    Message = C.R(string.Format("仓库:{0},无数据需要处理", whgid)),
                });
            }
            return resultList;
        }

        /// <summary>
        /// 更新卷标数据
        /// </summary>
        /// <returns></returns>
        public List<sku_tc_qr> UpdateSkuTcQrData(string whgid, Expression<Func<sku_tc_qr, bool>> exp, string qrStatus, bool isTracking = false, List<receipt_serial_detail> serial_Details = null)
        {
            // This is declared outside the scope, but the result is returned from inside the using
            // block, before the container is disposed.
            CrudRepository<sku_tc_qr> crudSkuTcQr;
            var result = new List<sku_tc_qr>();
            // The child container is created per warehouse id, so the repository and unit of work
            // below act on that warehouse's context.
            using (var childScope = UnityTool.GetCreateChildContainer(whgid))
            {
                crudSkuTcQr = childScope.Resolve<CrudRepository<sku_tc_qr>>();
                var unitofWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    // isTracking is forwarded as the second argument to GetByQuery, and each row
                    // is then passed to Update explicitly.
                    result = crudSkuTcQr.GetByQuery(exp, isTracking);
                    if (!result.IsEmpty())
                    {
                        result.ForEach(s =>
                        {
                            if (serial_Details != null)
                            {
                                // RECEIPT_BILL takes the receipt of the first detail with the same
                                // serial, or null when none matches. When serial_Details is null,
                                // RECEIPT_BILL is left as it was.
                                s.RECEIPT_BILL = serial_Details.FirstOrDefault(f => f.SERIAL_NO == s.QR_NUMBER)?.RECEIPT_ID;
                            }
                            s.STATE = qrStatus;
                            // FLAG is reset to N on every updated row, the same value that the
                            // insert methods write.
                            s.FLAG = "N";
                            s.UPDATE_TIME = DateTime.Now;
                            crudSkuTcQr.Update(s);
                        });

                        // The commit happens only when rows were found, and an empty result
                        // returns without writing anything.
                        unitofWork.Commit(true);
                    }
                    // The caller uses these rows to work out which serials had no label row.
                    return result;
                }
                catch (Exception ex)
                {
                    //释放连接
                    unitofWork.Reset();
                    // The unit of work is reset before the exception is rethrown with the original
                    // message appended.
                    throw new BusinessException(C.R("更新电子卷标数据错误:" + ex.Message));
                }

            }
        }

        /// <summary>
        /// Creates one label row per receipt serial, with state RT like the update path, and
        /// returns an empty string on success.
        /// </summary>
        public string InsertSkuTcQrData(string whgid, List<receipt_serial_detail> serial_Details)
        {
            var result = new List<sku_tc_qr>();
            using (var childScope = UnityTool.GetCreateChildContainer(whgid))
            {
                CrudRepository<sku_tc_qr> crudSkuTcQr = childScope.Resolve<CrudRepository<sku_tc_qr>>();
                UnitOfWork<scmwmsContext> unitofWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    if (!serial_Details.IsEmpty())
                    {
                        List<sku_tc_qr> skuTcQrarry = new List<sku_tc_qr>();
                        foreach (var row in serial_Details)
                        {
                            //回写息
                            sku_tc_qr skuTcQr = new sku_tc_qr();
                            skuTcQr.QR_NUMBER = row.SERIAL_NO;
                            // QR_CLASS, QR_TYPE and ROLL are fixed for every inserted row, and
                            // only the fields after FLAG come from the receipt serial.
                            skuTcQr.QR_CLASS = "NO";
                            skuTcQr.QR_TYPE = "Bot";
                            skuTcQr.ROLL = "";
                            skuTcQr.STATE = "RT";
                            skuTcQr.FLAG = "N";
                            skuTcQr.OWNER_ID = row.OWNER_ID;
                            skuTcQr.RECEIPT_BILL = row.RECEIPT_ID;
                            skuTcQr.SKU_ID = row.SKU_ID;
                            skuTcQr.SKU_NAME = row.SKU_NAME;
                            // Both timestamps come from the serial record, whereas the update path
                            // stamps DateTime.Now.
                            skuTcQr.RECEIPT_DATE = row.CREATED_DATE;
                            skuTcQr.UPDATE_TIME = row.UPDATED_DATE;
                            skuTcQrarry.Add(skuTcQr);
                        }
                        crudSkuTcQr.BatchInsert(skuTcQrarry.ToArray());
                    }
                    // The commit runs even when serial_Details is empty.
                    unitofWork.Commit(true);
                    return "";
                }
                catch (Exception ex)
                {
                    //释放连接
                    unitofWork.Reset();
                    throw new BusinessException(C.R("更新电子卷标数据错误:" + ex.Message));
                }

            }
        }

        /// <summary>
        /// Owner, SKU and order id come from the parameters and are applied to every row, while
        /// only SERIAL_NO and SKU_NAME vary per row.
        /// </summary>
        public string InsertSkuTcQrData2(string whgid, string ownerid, string skuid, string oderid, List<inv_serial> serial_Details)
        {
            var result = new List<sku_tc_qr>();
            using (var childScope = UnityTool.GetCreateChildContainer(whgid))
            {
                CrudRepository<sku_tc_qr> crudSkuTcQr = childScope.Resolve<CrudRepository<sku_tc_qr>>();
                UnitOfWork<scmwmsContext> unitofWork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    if (!serial_Details.IsEmpty())
                    {
                        List<sku_tc_qr> skuTcQrarry = new List<sku_tc_qr>();
                        foreach (var row in serial_Details)
                        {
                            //回写息
                            sku_tc_qr skuTcQr = new sku_tc_qr();
                            skuTcQr.QR_NUMBER = row.SERIAL_NO;
                            skuTcQr.ROLL = "";
                            skuTcQr.STATE = "V"; //点击库存回写发货
                            skuTcQr.FLAG = "N";
                            skuTcQr.OWNER_ID = ownerid;
                            skuTcQr.RECEIPT_BILL = oderid;
                            // The order id is written to both RECEIPT_BILL and BADSING_NUMBER.
                            skuTcQr.BADSING_NUMBER=oderid;
                            skuTcQr.SKU_ID = skuid;
                            skuTcQr.SKU_NAME = row.SKU_NAME;
                            // DateTime.Now is read once per row, so the rows in one batch can
                            // carry slightly different times.
                            skuTcQr.BADSING_DATA = DateTime.Now;
                            skuTcQrarry.Add(skuTcQr);
                        }
                        // All rows go in one BatchInsert, and the commit that follows runs even
                        // when nothing was inserted.
                        crudSkuTcQr.BatchInsert(skuTcQrarry.ToArray());
                    }
                    unitofWork.Commit(true);
                    return "";
                }
                catch (Exception ex)
                {
                    //释放连接
                    unitofWork.Reset();
                    throw new BusinessException(C.R("更新电子卷标数据错误:" + ex.Message));
                }

            }
        }
        /// <summary>
        /// Returns normally when the order may be picked, and otherwise throws BusinessException.
        /// </summary>
        private void CheckOrder(shipping_order data)
        {
            if (data == null)
            {
                throw new BusinessException(C.R("订单不存在货已删除"));
            }
            var status = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            if (status.Contains(data.ORDER_STATUS_SC))
            {
                throw new BusinessException(C.R("订单已关闭或取消不能拣货"));
            }
            //从仓库设置SYS-10044控制是否判断订单日期
            var outPutDateSet = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10044", data.OWNER_ID, _unity);
            // The setting is looked up per owner, and only the value Y, after trimming, turns the
            // date check on.
            if ((null != outPutDateSet) && (!string.IsNullOrEmpty(outPutDateSet.VALUE)) && (outPutDateSet.VALUE.Trim() == "Y"))
            {
                // A null request date, or one equal to DateTime.MinValue, skips the check.
                if (data.REQUEST_SHIP_DATE.HasValue && data.REQUEST_SHIP_DATE != DateTime.MinValue)
                {
                    var reqDate = data.REQUEST_SHIP_DATE.Value.ToShortDateString();
                    // Both sides go through a short-date string round trip, so the time of day is
                    // ignored. A request date of yesterday 23:00 checked today at 00:05 is
                    // blocked, while any time on today's date passes.
                    if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(reqDate))
                    {
                        throw new BusinessException(C.R("当前日期大于[要求发货日期] 不允许拣货"));
                    }
                }
            }
        }
    }
}
