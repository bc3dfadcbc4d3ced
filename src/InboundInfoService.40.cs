/*
 * Closes inbound receipts in two ways and reports problems as a message string, where an empty
 * string means success. CloseReceiptByInboundID closes chosen detail lines of a receipt that came
 * from OMS, commits, and closes the header only once no line under that inbound id is still open.
 * CloseReceipt(receiptid, externalreceiptid) closes a header and all of its lines in one commit,
 * and the list overload runs it once per key and joins the messages with ";". Both paths write an
 * operation record through InboundCommonMethod.ReceiptOperationNew. After closing a header, both
 * build a ReceiptEditDTO from the receipt and its trade partner and write an event log in a
 * ScopedTask.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Inbound;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FrameWorkCore = Quantum.FrameWorkCore;
using Log = Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 关闭入库单根据入库单号
        /// 2019-01-31 20:45
        /// </summary>
        /// <param name="inboundId"></param>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public string CloseReceiptByInboundID(string inboundId, List<string> keyValues)
        {
            #region 获取注入实例
            #region 数据对象
            // msg gathers every failure text; the unit of work is committed only while it stays
            // empty.
            string msg = string.Empty;
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptProcessListRepo = unity.Resolve<CrudRepository<receipt_process_list>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            InboundCommonMethod inboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
            var crudReposiory = unity.Resolve<CrudRepositoryBase>();
            // The user and session id are read here, and the background logging lambda further
            // down uses these captured values.
            var user = FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            #endregion

            receipt receiptmodel = null;
            string receiptid = string.Empty;
            #endregion

            // Only receipts marked "FromOms" that are neither Cancelled nor Closed count; if the
            // inbound id matches none, the method returns at once without touching any data.
            var receiptList = receiptRepository.GetByQuery(x => (x.INBOUND_ID == inboundId) && (x.RECEIPT_FROM_SC == "FromOms") && (x.RECEIPT_STATUS_SC != DTO.Enum.CommonStatus.Cancelled && x.RECEIPT_STATUS_SC != DTO.Enum.CommonStatus.Closed));

            if (!receiptList.Any())
            {
                msg += inboundId + "," + FrameWorkCore.WebUI.C.R("InboundOrderService_Check5");
                return msg;
            }

            //2019-04-28增加仓库权限控制
            WHConfigQueryDTO whModel = CommonMethod.GetWh(unity);

            // When several receipts share the inbound id, only the first one is handled.
            receiptmodel = receiptList.FirstOrDefault();
            receiptid = receiptmodel.RECEIPT_ID;

            try
            {
                receiptmodel = receiptRepository.Get(x => x.RECEIPT_ID == receiptid && x.INBOUND_ID == inboundId && (x.RECEIPT_FROM_SC == "FromOms"),false);
                if (receiptmodel == null)
                {
                    msg += inboundId + "," + FrameWorkCore.WebUI.C.R("InboundInfoService_000104");
                    return msg;
                }

                // The status is checked again on the reloaded row; des chooses the Closed or the
                // Cancelled text for the message.
                if (DTO.Enum.CommonStatus.Closed == receiptmodel.RECEIPT_STATUS_SC || DTO.Enum.CommonStatus.Cancelled == receiptmodel.RECEIPT_STATUS_SC)
                {
                    string des = DTO.Enum.CommonStatus.Closed == receiptmodel.RECEIPT_STATUS_SC ? FrameWorkCore.WebUI.C.R("BaseInfoService_000065") : FrameWorkCore.WebUI.C.R("BaseInfoService_000066");

                    msg += inboundId + FrameWorkCore.WebUI.C.R("InboundInfoService_000105") + des;
                    return msg;
                }
                receiptid = receiptmodel.RECEIPT_ID;

                // Lines are selected by INBOUND_ID, not RECEIPT_ID, so lines of every receipt with
                // this inbound id are included.
                List<receipt_detail> resultList = receiptDetailRepository.GetByQuery(d => (d.INBOUND_ID == inboundId), true);
                // keyValues must not be null; an empty list keeps every line. A null
                // INBOUND_LINE_ID becomes 0, so with keys ["10","0"] the lines with id 10 and the
                // lines without an id are kept.
                if (keyValues.Any())
                {
                    resultList = resultList.Where(n => keyValues.Contains(n.INBOUND_LINE_ID.GetValueOrDefault().ToString())).ToList();
                }
                if (!resultList.Any())
                {
                    msg += FrameWorkCore.WebUI.C.R("InboundInfoService_000106")
                           + inboundId + FrameWorkCore.WebUI.C.R("InboundInfoService_000107")
                           + string.Join(",", keyValues) + FrameWorkCore.WebUI.C.R("InboundInfoService_000108");
                    return msg;
                }

                // Lines that are already Closed are skipped, so an operation record is written
                // only once per line that changes status.
                foreach (var item in resultList)
                {
                    if (DTO.Enum.CommonStatus.Closed != item.RECEIPT_STATUS_SC)
                    {
                        item.RECEIPT_STATUS_SC = DTO.Enum.CommonStatus.Closed;
                        this.AutoFillModelData(item);
                        receiptDetailRepository.Update(item);

                        inboundCommonMethod.ReceiptOperationNew(receiptid, string.Empty,
                                                                  "InboundInfoService_000333", "{1} {2}", "BaseInfoService_000065,InboundInfoService_000109",
                                                                  unity, uow);
                    }


                }
            }
            catch (Exception ex)
            {
                // Any exception becomes part of msg, so neither commit below runs and the pending
                // changes are not saved.
                msg += inboundId + "," + FrameWorkCore.WebUI.C.R("InboundInfoService_000021") + ":" + ex.Message;
            }

            if (string.IsNullOrEmpty(msg))
            {
                // The first commit saves the closed lines before the header check. The check needs
                // every line under the inbound id to be Closed: closing 2 of 3 lines leaves the
                // header open, and a later call for the third line closes it.
                uow.Commit();
                if (!receiptDetailRepository.GetByQuery(d => (d.INBOUND_ID == inboundId), true).Any(n => DTO.Enum.CommonStatus.Closed != n.RECEIPT_STATUS_SC))
                {
                    receiptmodel.RECEIPT_STATUS_SC = DTO.Enum.CommonStatus.Closed;
                    receiptmodel.CLOSED_DATE = DateTime.Now;
                    this.AutoFillModelData(receiptmodel);
                    // The process row for the Closed step, if there is one, is marked Complete
                    // with the same start and end time.
                    receipt_process_list receiptprocesslist = receiptProcessListRepo.GetByQuery(d => (d.RECEIPT_ID == receiptid) && (d.EXECUTE_RPSTEP_SC == DTO.Enum.CommonStatus.Closed)).FirstOrDefault();
                    if (receiptprocesslist != null)
                    {
                        receiptprocesslist.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                        receiptprocesslist.EXECUTE_B_DATE = DateTime.Now;
                        receiptprocesslist.EXECUTE_E_DATE = DateTime.Now;
                    }

                    inboundCommonMethod.ReceiptOperationNew(receiptid, string.Empty,
                                                              "InboundInfoService_000052", "{1} {2}", "BaseInfoService_000065,InboundInfoService_000052",
                                                              unity, uow);

                    // The second commit saves the header, the process row and the header's
                    // operation record.
                    uow.Commit();


                    // The DTO is filled from the receipt first; if a trade partner row exists, its
                    // fields are mapped over it.
                    DTO.Edit.ReceiptEditDTO rDto = new DTO.Edit.ReceiptEditDTO();
                    WmsAutoMapper.Mapper.Map(receiptmodel, rDto);
                    receipt_trade_partner p = crudReposiory.Get<receipt_trade_partner>(g => g.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                    if (p != null)
                    {
                        WmsAutoMapper.Mapper.Map(p, rDto);
                    }

                    ////写日志，放到任务里去执行，防止影响主流程
                    ScopedTask.Run((taskUnity) =>
                    {
                        // Logging runs with the user, session and warehouse config captured
                        // earlier; taskUnity is not used.
                        MessageTool.SaveEventLog("WMS", FrameWorkCore.WebUI.C.R("入库单关闭"), rDto.JsonSerializer(), user, userssid, null, null,
                                                              receiptmodel.WH_ID, null, whModel);
                    });
                }

            }

            return msg;
        }

        /// <summary>
        /// 关闭入库单 (list form): closes each receipt whose id is the first key part, one by one as
        /// CloseReceipt(receiptid, externalreceiptid) does; the returned messages are joined.
        /// </summary>
        public string CloseReceipt(List<object[]> keyValues)
            => string.Join(";", keyValues.Select(k => CloseReceipt(Convert.ToString(k[0]), null)).Where(m => !string.IsNullOrEmpty(m)));

        /// <summary>
        /// 接口关闭入库单根据入库单号
        /// 2020-06-05
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="externalreceiptid"></param>
        /// <returns></returns>
        public string CloseReceipt(string receiptid, string externalreceiptid)
        {

            // This overload gets its own container from UnityTool, and its repository and unit of
            // work come from that container.
            var unity = UnityTool.GetUnityContainer();
            var crudReposiory = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            //定义返回信息
            string msg = string.Empty;
            try
            {
                //2019-04-28增加仓库权限控制
                WHConfigQueryDTO whModel = CommonMethod.GetWh(unity);

                List<receipt> re = new List<receipt>();
                // receiptid takes priority; externalreceiptid is used only when receiptid is null
                // or empty. In both cases, Cancelled and Closed receipts are left out.
                if (!string.IsNullOrEmpty(receiptid))
                {
                    re = crudReposiory.GetByQuery<receipt>(c => (c.RECEIPT_ID == receiptid) && !(c.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Cancelled || c.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Closed), true);
                }
                else
                {
                    re = crudReposiory.GetByQuery<receipt>(c => (c.EXTERNAL_RECEIPT_ID == externalreceiptid) && !(c.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Cancelled || c.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Closed), true);
                }
                if (!re.Any())
                {
                    // When the lookup was by external id, receiptid is still empty here, so the
                    // message starts with just ",".
                    msg += receiptid + "," + FrameWorkCore.WebUI.C.R("InboundInfoService_000104");
                    return msg;
                }

                receipt receiptmodel = re.FirstOrDefault();
                // receiptid is replaced with the stored id, so the queries by RECEIPT_ID below
                // also work after a lookup by external id.
                receiptid = receiptmodel.RECEIPT_ID;
                receiptmodel.RECEIPT_STATUS_SC = DTO.Enum.CommonStatus.Closed;
                receiptmodel.CLOSED_DATE = DateTime.Now;
                this.AutoFillModelData(receiptmodel);
                // Every line of the receipt is set to Closed whatever its current status. This
                // differs from CloseReceiptByInboundID, which filters by key and skips lines that
                // are already closed.
                foreach (receipt_detail item in crudReposiory.GetByQuery<receipt_detail>(d => (d.RECEIPT_ID == receiptid), true))
                {
                    item.RECEIPT_STATUS_SC = DTO.Enum.CommonStatus.Closed;
                    this.AutoFillModelData(item);
                }
                receipt_process_list receiptprocesslist = crudReposiory.GetByQuery<receipt_process_list>(d => (d.RECEIPT_ID == receiptid) && (d.EXECUTE_RPSTEP_SC == DTO.Enum.CommonStatus.Closed)).FirstOrDefault();
                if (receiptprocesslist != null)
                {
                    receiptprocesslist.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                    receiptprocesslist.EXECUTE_B_DATE = DateTime.Now;
                    receiptprocesslist.EXECUTE_E_DATE = DateTime.Now;
                }


                var inboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
                // Only one operation record is written here, for the whole receipt.
                inboundCommonMethod.ReceiptOperationNew(receiptid, string.Empty,
                                                          "InboundInfoService_000333", "{1} {2}",
                                                          "BaseInfoService_000065,InboundInfoService_000333",
                                                          unity, uow);

                var user = FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var userssid = FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                DTO.Edit.ReceiptEditDTO rDto = new DTO.Edit.ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map(receiptmodel, rDto);
                receipt_trade_partner p = crudReposiory.Get<receipt_trade_partner>(g => g.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                if (p != null)
                {
                    WmsAutoMapper.Mapper.Map(p, rDto);
                }
                ////写日志，放到任务里去执行，防止影响主流程
                ScopedTask.Run((taskUnity) =>
                {
                    MessageTool.SaveEventLog("WMS", FrameWorkCore.WebUI.C.R("入库单关闭"), rDto.JsonSerializer(), user, userssid, null, null,
                                                              receiptmodel.WH_ID, null, whModel);
                });
            }
            catch (Exception ex)
            {
                // If an exception occurs, msg becomes non-empty, so the commit below is skipped.
                msg += receiptid + "," + FrameWorkCore.WebUI.C.R("InboundInfoService_000021") + ":" + ex.Message;

            }
            if (string.IsNullOrEmpty(msg))
            {
                // One commit saves the header, the lines, the process row and the operation record
                // together.
                uow.Commit();
            }
            return msg;
        }

    }
}
