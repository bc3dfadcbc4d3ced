/*
 * Deletes, looks up and closes receipt data for the customs declaration service. The two serial
 * methods check a receipt id and a serial list, match the serials against
 * receipt_serial_detail_history rows, and either delete or return rows still in New status; they
 * throw BusinessException listing the serials that fail. CloseReceiptByInboundID closes the
 * matching lines of a receipt marked FromOms, stores the close reason in each line's udf row and
 * logs an operation per line, then commits. Once no open line is left for the inbound id, it also
 * closes the header, completes its closed process step, commits again and saves an event log in a
 * background task. Before the first commit, it reports problems as returned text rather than
 * exceptions.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataEncryption;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HTTP;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.Serializer.Json;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 删除ReceiptScanSerial
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void DeleteReceiptScanSerial(string receiptId, List<string> serialList)
        {
            if (string.IsNullOrWhiteSpace(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000311"));
            }

            if (serialList == null || serialList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000135"));
            }

            // Matches on serial number only within this receipt; rows of any status are loaded so
            // the two checks below can tell a missing serial from a serial in the wrong status.
            var list = repo.GetByQuery<receipt_serial_detail_history>(x => x.RECEIPT_ID == receiptId && serialList.Contains(x.SERIAL_NO));

            // Except works on sets, so duplicate serials in the request are reported once and do
            // not cause an error on their own.
            var notExistsList = serialList.Except(list.Select(n => n.SERIAL_NO)).ToList();

            if (notExistsList.Any())
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000312"), string.Join(",", notExistsList)));
            }

            // Any matched row that is not New blocks the whole request, so either every requested
            // serial is deleted or none is.
            var existsList = list.Where(n => n.RECEIPT_SERIAL_STATUS != ReceiptSerialStatus.New).Select(n => n.SERIAL_NO).ToList();
            if (existsList.Count() > 0)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000313"), string.Join(",", existsList)));
            }

            // By this point every matched row is New, so this list holds all matched serials.
            var delSerialNos = list.Where(x => x.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New).Select(x => x.SERIAL_NO).ToList();

            repo.BatchDelete<receipt_serial_detail_history>(n => n.RECEIPT_ID == receiptId && delSerialNos.Contains(n.SERIAL_NO));

            // The batch delete takes effect in the store only when this commit runs.
            unitofWork.Commit();
        }


        /// <summary>
        /// 获取ReceiptScanSerial
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public List<receipt_serial_detail_history> GetReceiptScanSerial(string receiptId, List<string> serialList)
        {
            if (string.IsNullOrWhiteSpace(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000311"));
            }

            if (serialList == null || serialList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000135"));
            }

            // The status filter sits in the query here, so a serial that exists but is no longer
            // New counts as not found.
            var list = repo.GetByQuery<receipt_serial_detail_history>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New && serialList.Contains(x.SERIAL_NO));

            var notExistsList = serialList.Except(list.Select(n => n.SERIAL_NO)).ToList();

            if (notExistsList.Any())
            {
                // On success every requested serial has at least one New row in the returned list.
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000314"), string.Join(",", notExistsList)));
            }
            return list;
        }


        /// <summary>
        /// 入库通知关闭
        /// </summary>
        /// <param name="inboundId">入库单号</param>
        /// <param name="details">入库通知单信息（有效数据）</param>
        public string CloseReceiptByInboundID(string inboundId, string closeReason, List<receipt_detail> details)
        {
            // Empty means success; every failure path adds message text instead of throwing, up to
            // the first commit.
            var ret = string.Empty;
            var receiptRepo = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailRepo = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptProcessListRepo = unity.Resolve<CrudRepository<receipt_process_list>>();
            // 启用工作单元进行数据更新
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var commonMethod = unity.Resolve<InboundCommonMethod>();
            var baseRepo = unity.Resolve<CrudRepositoryBase>();
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            receipt receiptmodel = null;
            var receiptid = string.Empty;
            try
            {
                receiptmodel = receiptRepo.Get(x => x.INBOUND_ID == inboundId && x.RECEIPT_FROM_SC == "FromOms");
                if (null == receiptmodel)
                {
                    ret += string.Format(C.R("CustomsDeclaration_000322"), inboundId);
                    return ret;
                }

                // An already closed or cancelled receipt returns empty text without writing
                // anything, so the caller treats it as success.
                if (CommonStatus.Closed == receiptmodel.RECEIPT_STATUS_SC || CommonStatus.Cancelled == receiptmodel.RECEIPT_STATUS_SC)
                {
                    return ret;
                }

                receiptid = receiptmodel.RECEIPT_ID;

                // A null details list throws here and is turned into message text by the catch
                // below.
                if (details.Count == 0)
                {
                    ret += string.Format(C.R("CustomsDeclaration_000323"), inboundId);
                    return ret;
                }


                var rdetails = receiptDetailRepo.GetByQuery(d => d.INBOUND_ID == inboundId);
                // Missing or zero line ids are dropped; for lines {1, null, 3} only 1 and 3 are
                // kept.
                var inboundLineIds = details.Select(x => x.INBOUND_LINE_ID.GetValueOrDefault()).Where(x => x > 0).ToList();
                // Only receipt lines the caller named are closed; other lines of the inbound stay
                // as they are.
                rdetails = rdetails.Where(n => inboundLineIds.Contains(n.INBOUND_LINE_ID.GetValueOrDefault())).ToList();
                if (rdetails.Count == 0)
                {
                    ret += string.Format(C.R("CustomsDeclaration_000324"), inboundId, string.Join(",", inboundLineIds));
                    return ret;
                }

                var rdudfs = baseRepo.GetByQuery<receipt_detail_udf>(g => g.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                var operate = new OperateInfo { Date = DateTime.Now, UserId = user.UserID };
                foreach (var detailmodel in rdetails)
                {
                    // Lines that are already closed are skipped and need no quantity check.
                    if (CommonStatus.Closed == detailmodel.RECEIPT_STATUS_SC)
                    {
                        continue;
                    }


                    // The caller's EXPECTED_QTY must equal the still open quantity: with expected
                    // 10 and received 4 the caller must send 6. A match always exists because
                    // rdetails was filtered to the caller's line ids. A mismatch returns before
                    // the commit, so no line of this call is saved.
                    if (details.FirstOrDefault(x => x.INBOUND_LINE_ID == detailmodel.INBOUND_LINE_ID).EXPECTED_QTY != (detailmodel.EXPECTED_QTY - detailmodel.RECEIVED_QTY))
                    {
                        ret += string.Format(C.R("CustomsDeclaration_000325"), inboundId, string.Join(",", inboundLineIds));
                        return ret;
                    }

                    detailmodel.RECEIPT_STATUS_SC = CommonStatus.Closed;

                    // The close reason goes into RD_UDF1 of the line's udf row, which is created
                    // when the line has none.
                    var detailudf = rdudfs.FirstOrDefault(x => x.LINE_ID == detailmodel.LINE_ID);

                    if (null == detailudf)
                    {
                        detailudf = new receipt_detail_udf();
                        detailudf.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                        detailudf.LINE_ID = detailmodel.LINE_ID;
                        detailudf.RD_UDF1 = closeReason;
                        // The same OperateInfo is passed for every row in this call, so all of
                        // them get one time and one user.
                        CommonMethod.AutoFillModelData(detailudf, this.unity, false, true, operate);
                        baseRepo.Insert(detailudf);
                    }
                    else
                    {
                        detailudf.RD_UDF1 = closeReason;
                        CommonMethod.AutoFillModelData(detailudf, this.unity, false, true, operate);
                        baseRepo.Update(detailudf);
                    }


                    CommonMethod.AutoFillModelData(detailmodel, this.unity, false, true, operate);
                    receiptDetailRepo.Update(detailmodel);
                    // One receipt operation entry is logged for each line closed.
                    commonMethod.ReceiptOperation(receiptid, C.R("Processor_BillingVoucher_000011"), C.R("Processor_000043"), C.R("Processor_BillingPayStatement_000003") + " " + C.R("CustomsDeclaration_000326"), this.unity, unitofWork);
                }
            }
            catch (Exception e)
            {
                // Any exception in the steps above becomes message text prefixed with the inbound
                // id, and nothing is committed.
                ret += inboundId + "," + C.R("ShippingOrderStatusUpdateProcessor_Executor_000006") + ":" + e.Message;
            }


            if (string.IsNullOrEmpty(ret))
            {
                // The first commit saves the line closures even if the header step below fails.
                unitofWork.Commit();
                // The query runs after the commit and covers all lines of the inbound, including
                // ones not named in details, so the header closes only when every line is closed.
                if (receiptDetailRepo.GetByQuery(d => d.INBOUND_ID == inboundId && CommonStatus.Closed != d.RECEIPT_STATUS_SC).Count == 0)
                {
                    // This part lies outside the try, so an exception here reaches the caller
                    // instead of becoming message text.
                    receiptmodel.RECEIPT_STATUS_SC = CommonStatus.Closed;
                    receiptmodel.CLOSED_DATE = System.DateTime.Now;
                    CommonMethod.AutoFillModelData(receiptmodel, this.unity, false, true, new OperateInfo { Date = DateTime.Now, UserId = user.UserID });

                    // Only the first process list row whose step is Closed is marked Complete; if
                    // there is none, the header still closes.
                    var prlisg = receiptProcessListRepo.GetByQuery(d => d.RECEIPT_ID == receiptid && d.EXECUTE_RPSTEP_SC == CommonStatus.Closed).FirstOrDefault();
                    if (null != prlisg)
                    {
                        prlisg.PROCESS_STATUS = ProcessStatus.Complete;
                        prlisg.EXECUTE_B_DATE = prlisg.EXECUTE_E_DATE = prlisg.UPDATED_DATE = DateTime.Now;
                        prlisg.UPDATED_BY = user.UserID;
                    }

                    commonMethod.ReceiptOperation(receiptid, C.R("Processor_BillingVoucher_000011"), C.R("Processor_000043"), C.R("Processor_BillingPayStatement_000003") + " " + C.R("Processor_000043"), this.unity, unitofWork);
                    unitofWork.Commit();

                    // The event log payload is the receipt header with its trade partner fields
                    // mapped over it, when that row exists.
                    var rDto = new ReceiptEditDTO();
                    AutoMapperTool.Map(receiptmodel, rDto);
                    var rtpm = baseRepo.Get<receipt_trade_partner>(g => g.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                    if (null != rtpm)
                    {
                        AutoMapperTool.Map(rtpm, rDto);
                    }
                    // The user and session id read at the start are captured here for use in the
                    // background task.
                    new ScopedTask(() =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("CustomsDeclaration_000327"), JsonConvert.JsonSerializer(rDto), user, userssid, null, null, receiptmodel.WH_ID);

                    }).Start();
                }
            }

            // Empty text tells the caller that the lines were closed, or that the receipt was
            // already closed or cancelled.
            return ret;
        }




    }
}
