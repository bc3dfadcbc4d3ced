/*
 * Records equipment status rows for inbound receipts and reverses abnormal LPN matches made during
 * palletizing. SaveReceiptEquiomentStatus turns each equipment detail's numeric status into
 * per-step status rows and time stamps on the equipment, adding the rows to the unit of work's
 * context for the caller to commit. CancelOutlierMatch resolves its repositories from a warehouse
 * container and reads the requested LPN rows and the rows they were matched to. For each
 * counterpart receipt it lowers the palletized quantity, deletes the matched LPN rows and orphaned
 * equipment rows, unmatches the requested rows and reopens closed receipts, all in one database
 * transaction. The remaining methods send attachments to a remote client and set a conversion
 * flag.
 */
using Dapper;
using Quantum.Framework;
using Quantum.Framework.Attr;
using Quantum.Framework.EF;
using Quantum.Framework.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework.Web;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Tools;
using System.Data;
using System.Data.Common;
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.ViewExport;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inbound;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools.LoadAssemblyTool;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Configration.DTO.Edit;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库流程信息Service
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {


        /// <summary>
        /// Instance repository field; CancelOutlierMatch declares a local of the same name that
        /// shadows it, so that method uses only the container-resolved instance.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;

        //
        // 摘要:
        //     保存收货单明细对应单件信息状态
        //
        // 参数:
        //   equipmentlist:
        //     收货明细对应单件
        //
        public void SaveReceiptEquiomentStatus(
            List<receipt_equipment_detail> equipmentlist
            ,IWmsWorkContext unity
            , Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork
            , string execStatus = "", bool isCommit = true)
        {
            ConvertCustStatusCode statusName = new ConvertCustStatusCode();
            List<receipt_equipment_status> SaveModelList = new List<receipt_equipment_status>();
            // Status codes and display names come from the EquipmentStatus conversion dictionary;
            // only keys 10, 20 and 30 produce rows, so each equipment detail yields at most three
            // status rows.
            var keyVaulePair = statusName.GetConvertDictionary("EquipmentStatus");
            foreach (var eqitem in equipmentlist)
            {
                foreach (var keyitem in keyVaulePair)
                {
                    if (new[] { "10", "20", "30" }.Contains(keyitem.Key))
                    {
                        receipt_equipment_status ModelData = new receipt_equipment_status()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            SEQ_NO = Convert.ToDecimal(keyitem.Key),
                            STATUS = keyitem.Key,
                            STATUS_NAME = keyitem.Value,
                            RECEIPT_ID = eqitem.RECEIPT_ID,
                            LINE_ID = eqitem.LINE_ID,
                            WH_ID = eqitem.WH_ID
                        };
                        
                        // Step 10 always counts as done; a later step counts as done once the
                        // equipment status reaches it. Example: status 20 fills executor and times
                        // on the 10 and 20 rows, while the 30 row stays blank. decimal.Parse
                        // throws if EQIPMENT_STATUS is null or not numeric, which ends the whole
                        // call.
                        if (keyitem.Key== "10" || decimal.Parse(eqitem.EQIPMENT_STATUS) >= decimal.Parse(keyitem.Key))
                        {
                            ModelData.EXECUTE_BY = eqitem.CREATED_BY;
                            ModelData.EXECUTE_B_DATE = DateTime.Now;
                            ModelData.EXECUTE_E_DATE = DateTime.Now;
                        }
                        AutoFillModelData<receipt_equipment_status>(ModelData);
                        SaveModelList.Add(ModelData);
                    }
                }

                // At status 20 or above the arrival date is stamped only when it is missing or
                // still DateTime.MinValue, so an existing arrival time is kept.
                if (decimal.Parse(eqitem.EQIPMENT_STATUS) >= 20)
                    if(!eqitem.ACTUAL_ARRIVAL_DATE.HasValue || (eqitem.ACTUAL_ARRIVAL_DATE.HasValue && eqitem.ACTUAL_ARRIVAL_DATE.GetValueOrDefault() == DateTime.MinValue))
                        eqitem.ACTUAL_ARRIVAL_DATE = DateTime.Now;
                // At status 30 and 40, UDF1 and UDF2 get the current time as yyyy-MM-dd HH:mm:ss
                // text, overwriting any earlier value on every call.
                if (decimal.Parse(eqitem.EQIPMENT_STATUS) >= 30)
                    eqitem.EQUIPMENT_UDF1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (decimal.Parse(eqitem.EQIPMENT_STATUS) >= 40)
                    eqitem.EQUIPMENT_UDF2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Rows are only added to the context here; nothing is saved until the caller commits
            // the unit of work. An empty input list adds nothing.
            if (SaveModelList.Count > 0)
            {
                _unitofWork.DataContext.receipt_equipment_status.AddRange(SaveModelList);
            }
        }

        /// <summary>
        /// Sends each attachment to the configuration client one call at a time, in list order; an
        /// exception stops the remaining items.
        /// </summary>
        private void saveAttachement(List<AttachmentEditDTO> attachmentList)
        {
            foreach (var item in attachmentList)
            {
                SCMConfigrationClinet.GetInstance().SaveAttachment(item);
            }
        }


        /// <summary>
        /// 取消异常LPN匹配
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> CancelOutlierMatch(string ids, WHConfigQueryDTO wh = default)
        {
            var _loginUser = UserContext.GetLoginUser();

            List<SyncResult> lstResultInfo = new List<SyncResult>();
            // The container is chosen by warehouse, and wh is passed by ref so the call may
            // replace it. The repository, helper and unit of work are all resolved from that
            // container.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var _crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var _commonMethod = unity.Resolve<InboundCommonMethod>();
            var _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            // All updates and deletes below run under this transaction; if no requested LPN row is
            // found, neither commit runs and the transaction ends with the using block.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Active ReceiptStatus codes are loaded only to show the PartPalletized
                    // description in an error message; if that code is missing, FirstOrDefault
                    // returns null, the lookup throws and the catch handles it.
                    var sys_code_detaillist = _crud.GetByQuery<sys_code_detail>(q => q.SYS_CODE_TYPE == "ReceiptStatus" && q.IS_ACTIVE.Equals("Y"));
                    // ids is a comma list in which each key is RECEIPT_ID followed directly by
                    // LINE_ID's text, with no separator; empty entries are dropped.
                    var templpnreceiptkeys = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var receiptLpnList = _crud.GetByQuery<receipt_detail_lpn>(s => templpnreceiptkeys.Contains(s.RECEIPT_ID + s.LINE_ID));
                    if (receiptLpnList.Any())
                    {
                        // Data for the receipts of the requested rows, used later to reopen closed
                        // lines and headers.
                        var tempreceiptids = receiptLpnList.Select(s => s.RECEIPT_ID).Distinct().ToList();
                        var receiptlist = _crud.GetByQuery<receipt>(q => tempreceiptids.Contains(q.RECEIPT_ID));
                        var receiptDetailList = _crud.GetByQuery<receipt_detail>(q => tempreceiptids.Contains(q.RECEIPT_ID));
                        var receiptProcessPalletizeList = _crud.GetByQuery<receipt_process_list>(q => tempreceiptids.Contains(q.RECEIPT_ID));
                        var receiptProcessList = _crud.GetByQuery<receipt_process>(q => tempreceiptids.Contains(q.RECEIPT_ID));

                        // RDL_UDF7 on a requested row holds RECEIPT_ID|LINE_ID of the LPN row it
                        // was matched to; the part before the first | gives the counterpart
                        // receipt.
                        var lpnreceiptkeys = receiptLpnList.Select(s => s.RDL_UDF7).Distinct().ToList();
                        var receiptids = receiptLpnList.Select(s => s.RDL_UDF7.Split('|').FirstOrDefault()).Distinct().ToList();
                        var allreceiptLpnList = _crud.GetByQuery<receipt_detail_lpn>(s => receiptids.Contains(s.RECEIPT_ID));
                        // Keeps only the counterpart rows whose own RECEIPT_ID|LINE_ID equals one
                        // of those UDF7 values.
                        var templpnlist = allreceiptLpnList.Where(s => lpnreceiptkeys.Contains(s.RECEIPT_ID + "|" + s.LINE_ID)).ToList();

                        var receiptEquipmentList = _crud.GetByQuery<receipt_equipment_detail>(q => receiptids.Contains(q.RECEIPT_ID));
                        var receiptgrplist = _crud.GetByQuery<receipt>(q => receiptids.Contains(q.RECEIPT_ID));
                        var receiptDetailgrpList = _crud.GetByQuery<receipt_detail>(q => receiptids.Contains(q.RECEIPT_ID));

                        var lpnids = templpnlist.Select(s => s.LPN_ID).Distinct().ToList();
                        var lpnlist = _crud.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));

                        // Each counterpart receipt is handled on its own; a failed check adds an N
                        // result and moves on, so the other receipts still commit.
                        var receiptgroup = templpnlist.GroupBy(g => g.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
                        foreach (var item in receiptgroup)
                        {
                            string receiptid = item.Key;
                            var receipt = receiptgrplist.FirstOrDefault(f => f.RECEIPT_ID == receiptid);
                            // Only a counterpart receipt whose header is PartPalletized may be
                            // reversed.
                            if (receipt == null || receipt.RECEIPT_STATUS_SC != ReceiptStatus.PartPalletized)
                            {
                                lstResultInfo.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    ERROR_MSG= string.Format(C.R("InboundInfoService_000149") //收货单：{0} 状态不为:{1}
                                    , receiptid, sys_code_detaillist.FirstOrDefault(f => f.SYS_CODE == ReceiptStatus.PartPalletized.ToString()).SYS_CODE_DESCR_CH)
                                });
                                continue;
                            }

                            // The first row's RECEIPT_LINE_ID is used for the whole group, so the
                            // quantities of all rows in the group are taken from that one detail
                            // line.
                            var LINE_ID = item.Value.FirstOrDefault().RECEIPT_LINE_ID;
                            var receiptDetail = receiptDetailgrpList.FirstOrDefault(f => f.RECEIPT_ID == receiptid && f.LINE_ID == LINE_ID);
                            if (receiptDetail == null)
                            {
                                lstResultInfo.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("InboundInfoService_000150"), receiptid, LINE_ID)//自动码盘异常|收货单：{0}|收货行号:{1}取消异常LPN错误
                                });
                                continue;
                            }
                            receiptDetail.PALLETIZED_QTY = CommonMethod.GetDecReduce(receiptDetail.PALLETIZED_QTY, item.Value.Sum(s => s.PALLETIZED_QTY));
                            // A negative result from GetDecReduce is set to 0.
                            if (receiptDetail.PALLETIZED_QTY < 0)
                                receiptDetail.PALLETIZED_QTY = 0;

                            _crud.Update<receipt_detail>(receiptDetail);

                            item.Value.ForEach(f =>
                            {
                                var lpnid = f.LPN_ID;
                                _crud.Delete<receipt_detail_lpn>(f);
                                // The deleted row must also leave the in-memory list, because the
                                // equipment check below reads allreceiptLpnList and a stale row
                                // would keep its equipment alive.
                                allreceiptLpnList.Remove(f); //循环时被删除lpn，需要排除
                            });

                            // RDL_UDF6 names equipment as the integer line and equipment number
                            // joined by a dash, e.g. LINE_ID 3 with equipment E01 gives 3-E01.
                            var equipmentkeys = item.Value.Select(s => s.RDL_UDF6).Distinct().ToList();
                            var equipmentlist = receiptEquipmentList.Where(w => w.RECEIPT_ID == item.Key && equipmentkeys.Contains(string.Format("{0}-{1}", Convert.ToInt32(w.LINE_ID), w.EQUIPMENT_NO))).ToList();

                            foreach (var equipmentitem in equipmentlist)
                            {
                                // An equipment row is deleted only when no remaining LPN row on
                                // that receipt still points at it.
                                if (!allreceiptLpnList.Where(w => w.RECEIPT_ID == item.Key && w.RDL_UDF6 == string.Format("{0}-{1}", Convert.ToInt32(equipmentitem.LINE_ID), equipmentitem.EQUIPMENT_NO)).Any())
                                {
                                    _crud.Delete<receipt_equipment_detail>(equipmentitem);
                                }
                            }

                            // Finds the requested rows whose UDF7 points at the rows just deleted.
                            var lpnreceiptgrpkeys = item.Value.Select(s =>s.RECEIPT_ID + "|" + s.LINE_ID).Distinct().ToList();
                            var templpnlistgrp = receiptLpnList.Where(f => lpnreceiptgrpkeys.Contains(f.RDL_UDF7)).ToList();
                            if (templpnlistgrp.Any())
                            {
                                templpnlistgrp.ForEach(f =>
                                {
                                    // MATCH_STATUS goes back to 10 and the UDF7 link is cleared,
                                    // so the row counts as unmatched.
                                    f.MATCH_STATUS = 10;
                                    f.RDL_UDF7 = string.Empty;
                                    _crud.Update<receipt_detail_lpn>(f);
                                });

                                var tempreceiptgrpids = templpnlistgrp.Select(s => s.RECEIPT_ID).Distinct().ToList();
                                // Closed detail lines on the requested rows' receipts return to
                                // Palletized; tempreceiptgrpids is then narrowed to the receipts
                                // that had such lines, so only those headers are reopened.
                                var closereceiptlistgrp = receiptDetailList.Where(w => tempreceiptgrpids.Contains(w.RECEIPT_ID) && w.RECEIPT_STATUS_SC == CommonStatus.Closed).ToList();
                                if (closereceiptlistgrp.Any())
                                {
                                    tempreceiptgrpids = closereceiptlistgrp.Select(s => s.RECEIPT_ID).ToList();
                                    closereceiptlistgrp.ForEach(f =>
                                    {
                                        f.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                                        _crud.Update<receipt_detail>(f);
                                    });

                                    var receiptlistgrp = receiptlist.Where(w => tempreceiptgrpids.Contains(w.RECEIPT_ID)).ToList();
                                    if (receiptlistgrp.Any())
                                    {
                                        receiptlistgrp.ForEach(f =>
                                        {
                                            f.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                                            _crud.Update<receipt>(f);
                                        });
                                    }
                                }
                            }

                            lstResultInfo.Add(new SyncResult
                            {
                                IS_OK = "Y"
                            });
                        }

                        // The unit of work commits first, then the transaction, once after all
                        // groups are processed.
                        _unitofWork.Commit();

                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception rolls back every group's changes and appends an N result
                    // carrying the exception message.
                    transaction.Rollback();
                    lstResultInfo.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message//action结果执行失败
                    });
                }
            }

            // Holds one result per counterpart receipt plus any failure entry; the list is empty
            // when no requested row or counterpart row was found.
            return lstResultInfo;
        }

        /// <summary>
        /// 设置要转换的值标志位
        /// </summary>
        /// <param name="isConvertValue"></param>
        public void SetIsConvertValue(bool isConvertValue)
        {
            // Only stores the flag; nothing else changes here.
            _isConvertValue = isConvertValue;
        }
    }
}
