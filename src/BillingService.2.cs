/*
 * Creates, edits, deletes and changes the status of payable and receivable confirmation documents
 * for the billing service. Creating either document takes its ID from a number sequence, inserts
 * the header with status New and the OMS sync flag set to N, and adds one billing_invoice_status
 * row per entry of the BillingInvoiceStatus system code, so later status changes find a row to
 * stamp. Edits need the stored header at status 10, and deletes need it at ProcessStatus.New. The
 * payable save and both deletes commit only when _isCommit is set; otherwise their work waits for
 * the caller. The receivable save and status update always commit, and the payable detail save
 * never does.
 */
using Autofac;
using FluentFTP;
using Nest;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Applications.AbnormalProcessApps;
using SCM.Applications.ReportApps;
using SCM.Applications.WaveGrpApps;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DB;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomerDTO;
using SCM.WMS7.DTO.CustomerDTO.Insert;
using SCM.WMS7.DTO.CustomerDTO.Query;
using SCM.WMS7.DTO.CustomerDTO.Update;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Cross;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound.Carrier;
using SCM.WMS7.Service.ReceiptOrder;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 功能:计费类服务处理
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        #region 保存/修改付款确认单

        /// <summary>
        /// 保存/修改付款确认单
        /// </summary>
        /// <param name="adjustDTO"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        public string SavePayableAjust(BillingPayableAdjustDTO adjustDTO, string operation = "")
        {
            // An empty or null PAYABLE_ID means create; any other value is taken as the ID of an
            // existing payable to edit.
            string payableID = adjustDTO.PAYABLE_ID;
            if (string.IsNullOrEmpty(payableID))
            {
                var payable = new billing_payable();
                WmsAutoMapper.Mapper.Map(adjustDTO, payable);
                // The ID comes from the BILLING_PAYABLE number sequence and overwrites whatever
                // the mapper copied from the DTO. It is also the value returned to the caller.
                payableID = _nextNumberGenService.GenNextNumStr("BILLING_PAYABLE", null);
                payable.PAYABLE_ID = payableID;
                payable.STATUS = (decimal)CommonStatus.New;
                payable.IS_EDI_SYNC_OMS = "N";
                AutoFillModelData(payable);
                // With _isCommit set, the row goes through _repo and is committed at the end of
                // this method; otherwise it is only queued on UnitOfWorkWrap and the caller must
                // commit.
                if (_isCommit)
                {
                    _repo.Insert(payable);
                }
                else
                {
                    UnitOfWorkWrap.Insert(payable);
                }
                _operationLogProcessor.Log(new Service.OperationLog.OperationInfo()
                {
                    BussnessId = payable.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE,
                    Operation = OperationLog.Operation.New
                });

                // 插入单据状态
                var statusDictionary = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", _unity);
                // Status 16 is kept only when IsCarrierReview is set, so a payable without carrier
                // review gets no status row for that step.
                if (statusDictionary != null && !IsCarrierReview && statusDictionary.ContainsKey("16"))
                {
                    statusDictionary.Remove("16");
                }
                // Each remaining dictionary entry becomes one status row, and its key is parsed as
                // an integer for both STATUS and SEQ_NO, so keys must be numeric; for example, key
                // "20" gives STATUS 20 and SEQ_NO 20.
                foreach (var item in statusDictionary)
                {
                    var invoiceStatus = new billing_invoice_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        INVOICE_TYPE = InvoiceType.Payable,
                        INVOICE_ID = payable.PAYABLE_ID,
                        STATUS = Int32.Parse(item.Key),
                        STATUS_NAME = item.Value,
                        SEQ_NO = Convert.ToDecimal(Convert.ToInt32(item.Key))
                    };
                    // The status 10 row is stamped with the current user and time at creation,
                    // which marks the first step as done; the other rows stay unstamped.
                    if (invoiceStatus.STATUS == 10)
                    {
                        invoiceStatus.EXECUTE_BY = _user.UserID;
                        invoiceStatus.EXECUTE_DATE = DateTime.Now;
                    }
                    AutoFillModelData(invoiceStatus);
                    if (_isCommit)
                    {
                        _repo.Insert(invoiceStatus);
                    }
                    else
                    {
                        UnitOfWorkWrap.Insert(invoiceStatus);
                    }
                }
            }
            else
            {
                // Edit path: if the stored payable is missing or not at status 10, a
                // BusinessException is raised; for the status case, the wording depends on whether
                // operation is "new".
                var payableDb = _repo.GetByID<billing_payable>(adjustDTO.PAYABLE_ID);

                if (payableDb != null)
                {
                    if (payableDb.STATUS != 10)
                    {
                        var operateName = (operation == "new") ? C.R("BillingService_000044") : C.R("BillingService_000045");
                        throw new BusinessException(string.Format(C.R("BillingService_000046"), operateName));

                    }
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("BillingService_000047"), adjustDTO.PAYABLE_ID));
                }

                // DTO values are mapped onto the loaded entity in place; unlike the insert path,
                // no repository call is made with it here.
                WmsAutoMapper.Mapper.Map(adjustDTO, payableDb);
                AutoFillModelData(payableDb);
                _operationLogProcessor.Log(new Service.OperationLog.OperationInfo()
                {
                    BussnessId = payableDb.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE,
                    Operation = OperationLog.Operation.Edit
                });
            }
            // When _isCommit is false the caller owns the commit, which lets the caller group this
            // save with other work before committing.
            if(_isCommit)
            {
                _unitOfWork.Commit();
            }
            return payableID;
        }

        /// <summary>
        /// 保存付款单明细
        /// </summary>
        /// <param name="invoiceId"></param>
        /// <param name="details"></param>
        public void SaveBillingPayableDetail(string invoiceId, List<BillingPayableDetailEditDTO> details)
        {
            // A null or empty list does nothing.
            if (details == null || !details.Any())
                return;
            var lineNo = 1M;
            foreach (var item in details)
            {
                var pDetail = new billing_payable_detail();
                WmsAutoMapper.Mapper.Map(item, pDetail);
                pDetail.PAYABLE_ID = invoiceId;
                pDetail.LINE_ID = lineNo;
                pDetail.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                // The billed quantity at creation is kept as ORIGINAL_BILLING_QTY, and a null
                // BILLING_QTY is recorded as 0.
                pDetail.ORIGINAL_BILLING_QTY = pDetail.BILLING_QTY.GetValueOrDefault();
                pDetail.IS_SYS = "Y";
                AutoFillModelData(pDetail);
                // Rows are only queued on _unitOfWorkWrap and nothing is committed here, whatever
                // _isCommit holds, so the caller must commit.
                _unitOfWorkWrap.Insert<billing_payable_detail>(pDetail);
                lineNo++;
            }

        }

        #endregion

        #region 保存/修改收款确认单

        /// <summary>
        /// 保存/修改收款确认单
        /// </summary>
        /// <param name="adjustDTO"></param>
        /// <param name="operation"></param> 
        /// <returns></returns>
        public string SaveReceivableAjust(BillingReceivableAdjustDTO adjustDTO, string operation)
        {
            _ = CacheManager.GetCache();
            // The session warehouse supplies WH_ID for the status rows; with no warehouse in
            // session they get an empty string.
            DTO_WMS_WAREHOUSE_INFO sysWarehouseInfo = CommonHelper.GetWarehouseFromSession();
            string receivableID = adjustDTO.RECEIVABLE_ID;
            if (string.IsNullOrEmpty(receivableID))
            {
                var receivable = new billing_receivable();
                WmsAutoMapper.Mapper.Map(adjustDTO, receivable);
                // Unlike the payable path, this number comes from the BILLING_RECEIVABLE sequence
                // resolved through _unity.CR. The insert always goes through the receivable CRUD
                // service instead of depending on _isCommit.
                receivableID = _unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr("BILLING_RECEIVABLE", null);
                receivable.RECEIVABLE_ID = receivableID;
                receivable.STATUS = (decimal)CommonStatus.New;
                receivable.IS_EDI_SYNC_OMS = "N";
                AutoFillModelData(receivable);
                _unity.CR(_billingReceivableCrud).Insert(receivable);
                _operationLogProcessor.Log(new Service.OperationLog.OperationInfo()
                {
                    BussnessId = receivable.RECEIVABLE_ID,
                    OperationModule = OperationModule.RECEIVABLE,
                    Operation = OperationLog.Operation.Edit
                });
                // The login user is read once here and used to stamp the status 10 row.
                var loginInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                // 插入单据状态
                var statusDictionary = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", _unity);
                foreach (var item in statusDictionary)
                {
                    // Status 16 is always skipped for receivables, unlike payables, where
                    // IsCarrierReview can keep it.
                    if (item.Key != "16")
                    {
                        var invoiceStatus = new billing_invoice_status()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            WH_ID = sysWarehouseInfo != null ? sysWarehouseInfo.WH_GID : String.Empty,
                            INVOICE_TYPE = InvoiceType.Receivable,
                            INVOICE_ID = receivable.RECEIVABLE_ID,
                            STATUS = Int32.Parse(item.Key),
                            STATUS_NAME = item.Value,
                            SEQ_NO = Convert.ToDecimal(Convert.ToInt32(item.Key))
                        };
                        if (invoiceStatus.STATUS == 10)
                        {
                            invoiceStatus.EXECUTE_BY = loginInfo.UserID;
                            invoiceStatus.EXECUTE_DATE = DateTime.Now;
                        }
                        AutoFillModelData(invoiceStatus);
                        _unity.CR(_billingInvoiceStatusCrud).Insert(invoiceStatus);
                    }
                }
            }
            else
            {
                // The edit path matches the payable one: a missing receivable, or one whose status
                // is not 10, raises a BusinessException before anything is changed.
                var receivableDb = _unity.CR(_billingReceivableCrud).GetByID(adjustDTO.RECEIVABLE_ID);

                if (receivableDb != null)
                {
                    if (receivableDb.STATUS != 10)
                    {
                        var operateName = (operation == "new") ? C.R("BillingService_000044") : C.R("BillingService_000045");
                        throw new BusinessException(string.Format(C.R("BillingService_000046"), operateName));

                    }
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("BillingService_000050"), adjustDTO.RECEIVABLE_ID));

                }

                // As with payables, the DTO is mapped onto the loaded entity and no separate
                // update call follows here.
                WmsAutoMapper.Mapper.Map(adjustDTO, receivableDb);
                AutoFillModelData(receivableDb);
                _operationLogProcessor.Log(new Service.OperationLog.OperationInfo()
                {
                    BussnessId = receivableDb.RECEIVABLE_ID
                  ,
                    OperationModule = OperationModule.RECEIVABLE
                  ,
                    Operation = OperationLog.Operation.New
                });
            }
            // The commit here is unconditional, so this save cannot be grouped into a caller's
            // batch the way the payable save can.
            _unity.CR(_unitOfWork).Commit();
            return receivableID;
        }
        #endregion

        #region 删除付款确认单

        /// <summary>
        /// 删除付款确认单
        /// </summary>
        /// <param name="invoiceIDs"></param>
        public void DeletePayableInvoice(List<string> invoiceIDs)
        {
            // Only payables whose ID is in invoiceIDs are loaded, and IDs with no match are
            // ignored; if none match, the method returns without doing anything.
            var payables = _repo.GetByQuery<billing_payable>(si => invoiceIDs.Contains(si.PAYABLE_ID), true, false).ToList();
            if (payables == null || !payables.Any())
            {
                return;
            }
            foreach (var payable in payables)
            {
                // Unless options is set with IsNotLimitInvoiceTypeWhenDelete, only payables of
                // INVOICE_TYPE "20" may be deleted; any other type stops the whole call with an
                // exception naming the payable.
                if (options == null || !options.IsNotLimitInvoiceTypeWhenDelete)//是否不允许删除非补单类型付款单的控制
                {
                    if (payable.INVOICE_TYPE != "20")
                        throw new Exception(payable.PAYABLE_ID + "，" + C.R("BillingService_000052"));
                }
                // Only payables still at ProcessStatus.New can be deleted. Both checks run per
                // payable inside the loop, so the final commit is reached only if every loaded
                // payable passes.
                if (payable.STATUS != (decimal)ProcessStatus.New)
                {
                    throw new Exception(payable.PAYABLE_ID + "，" + C.R("BillingService_000006"));
                }
                if (_isCommit)
                {
                    // The header, detail lines and status rows are removed together by payable ID;
                    // on this path the status rows are matched on INVOICE_ID alone.
                    _repo.Delete<billing_payable>(payable.PAYABLE_ID);
                    _repo.Delete<billing_payable_detail>(q => q.PAYABLE_ID == payable.PAYABLE_ID);
                    _repo.Delete<billing_invoice_status>(q => q.INVOICE_ID == payable.PAYABLE_ID);
                }
                else
                {
                    // Without _isCommit the same deletes are queued as dynamic-query batch
                    // deletes. condition1 matches PAYABLE_ID and is used for both the header and
                    // detail tables.
                    var condition1 = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new
                        List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "PAYABLE_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = payable.PAYABLE_ID
                        },

                    }
                    };
                    // condition2 limits the status rows to this payable's INVOICE_ID with
                    // INVOICE_TYPE Payable.
                    var condition2 = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new
                        List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "INVOICE_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = payable.PAYABLE_ID
                        },
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "INVOICE_TYPE",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = InvoiceType.Payable
                        }
                    }
                    };
                    _unitOfWorkWrap.BatchDelete<billing_payable>(condition1);
                    _unitOfWorkWrap.BatchDelete<billing_payable_detail>(condition1);
                    _unitOfWorkWrap.BatchDelete<billing_invoice_status>(condition2);
                }
            }
            // The commit runs only in self-committing mode; otherwise the queued batch deletes
            // wait for the caller.
            if(_isCommit)
            {
                _unitOfWork.Commit();
            }

        }

        #endregion

        #region 删除收款确认单

        /// <summary>
        /// 删除收款确认单
        /// </summary>
        /// <param name="invoiceIDs"></param>
        public void DeleteReceivableInvoice(List<string> invoiceIDs)
        {
            // Follows the same flow as DeletePayableInvoice, applied to receivables, their detail
            // lines and their status rows.
            var receivables = _repo.GetByQuery<billing_receivable>(si => invoiceIDs.Contains(si.RECEIVABLE_ID), true, false).ToList();
            if (receivables == null || !receivables.Any())
            {
                return;
            }
            foreach (var receivable in receivables)
            {
                // The same option and the same type "20" rule as for payables apply here.
                if (options == null || !options.IsNotLimitInvoiceTypeWhenDelete)//是否不允许删除非补单类型付款单的控制
                {
                    if (receivable.INVOICE_TYPE != "20")
                        throw new Exception(receivable.RECEIVABLE_ID + "，" + C.R("BillingService_000052"));
                }
                // Only receivables still at ProcessStatus.New can be deleted, and a failure stops
                // the call before the final commit.
                if (receivable.STATUS != (decimal)ProcessStatus.New)
                {
                    throw new Exception(receivable.RECEIVABLE_ID + "，" + C.R("BillingService_000006"));
                }
                if (_isCommit)
                {
                    _repo.Delete<billing_receivable>(receivable.RECEIVABLE_ID);
                    _repo.Delete<billing_receivable_detail>(q => q.RECEIVABLE_ID == receivable.RECEIVABLE_ID);
                    _repo.Delete<billing_invoice_status>(q => q.INVOICE_ID == receivable.RECEIVABLE_ID);

                }
                else
                {
                    var condition1 = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new
                        List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "RECEIVABLE_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = receivable.RECEIVABLE_ID
                        },

                    }
                    };
                    // In the queued path, condition2 limits the status rows to INVOICE_TYPE
                    // Receivable as well as this receivable's ID.
                    var condition2 = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new
                        List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "INVOICE_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = receivable.RECEIVABLE_ID
                        },
                                                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "INVOICE_TYPE",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = InvoiceType.Receivable
                        }

                    }
                    };
                    _unitOfWorkWrap.BatchDelete<billing_receivable>(condition1);
                    _unitOfWorkWrap.BatchDelete<billing_receivable_detail>(condition1);
                    _unitOfWorkWrap.BatchDelete<billing_invoice_status>(condition2);
                }
            }
            if (_isCommit)
            {
                _unitOfWork.Commit();   
            }
            
        }

        #endregion
        #region 修改单据状态

        /// <summary>
        /// 修改单据状态
        /// </summary>
        public void UpdateReceivableStatus(List<string> Ids, Int32 status, Boolean forward)
        {
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // status is the target status and forward says whether the receivable moves ahead or
            // rolls back; each matching receivable is handled in turn.
            var receivables = _unity.CR(_billingReceivableCrud).GetByQuery(ro => Ids.Contains(ro.RECEIVABLE_ID), true, false);

            string exMsg = string.Empty;
            foreach (var receivable in receivables)
            {
                exMsg = string.Empty;
                // All status rows of this receivable are loaded, matched on INVOICE_ID only; when
                // moving forward, the row for the target status is the one stamped.
                List<billing_invoice_status> statusIO = _unity.CR(_billingInvoiceStatusCrud).GetByQuery(q => q.INVOICE_ID == receivable.RECEIVABLE_ID, true, false).ToList();
                billing_invoice_status invoiceStatus = statusIO.FirstOrDefault(f => f.STATUS == status);
                if (forward)
                {
                    // Forward moves are checked against the current status: Processing is allowed
                    // only from New and Complete only from Processing. Other targets pass without
                    // a check.
                    if (status == ProcessStatus.Processing && receivable.STATUS != (decimal)ProcessStatus.New)
                    {
                        throw new Exception(receivable.RECEIVABLE_ID + "," + C.R("BillingService_000006"));
                    }
                    else if (status == ProcessStatus.Complete && receivable.STATUS != (decimal)ProcessStatus.Processing)
                    {
                        throw new Exception(receivable.RECEIVABLE_ID + "," + C.R("BillingService_000010"));
                    }
                    // The target status row gets the current time and user, which records who
                    // performed this step.
                    invoiceStatus.EXECUTE_DATE = DateTime.Now;
                    invoiceStatus.EXECUTE_BY = loginUser.UserID;
                    AutoFillModelData(invoiceStatus);
                }
                else
                {
                    // Rolling back to New is allowed only from Processing or from 15, the status a
                    // failed OMS rollback leaves behind, so such a receivable can be tried again.
                    if (status == ProcessStatus.New && receivable.STATUS != (decimal)ProcessStatus.Processing && receivable.STATUS != 15)
                    {
                        throw new Exception(receivable.RECEIVABLE_ID + "," + C.R("BillingService_000053"));
                    }
                    // Rolling back clears the stamp on the row one step above the target; for
                    // example, a target of 10 clears the executor and date on the row with STATUS
                    // 20. If no such row exists, nothing is cleared.
                    invoiceStatus = statusIO.FirstOrDefault(f => f.STATUS == status + 10);
                    if (invoiceStatus != null)
                    {
                        invoiceStatus.EXECUTE_DATE = null;
                        invoiceStatus.EXECUTE_BY = null;
                        AutoFillModelData(invoiceStatus);
                    }
                    //回传OMS处理
                    if (receivable.IS_EDI_SYNC_OMS == "Y")
                    {
                        try
                        {
                            // A receivable already synced to OMS is first deleted there, with one
                            // ID per call.
                            var rev = SCMOMSClient.GetInstance();
                            var proxyReturn = rev.DeleteBillingReceivable(new BatchArgs { Ids = new string[1] { receivable.RECEIVABLE_ID } });
                            // A null reply is handled like success: exMsg stays empty and the sync
                            // flag is reset below.
                            if (proxyReturn != null)
                            {
                                // Any result entry with Type false counts as an OMS failure. Its
                                // message is written to RECEIVABLE_REMARK and into exMsg, and the
                                // status to save becomes 15 instead of the requested target.
                                var result = proxyReturn.Result.FirstOrDefault(f => !f.Type);
                                if (result != null)
                                {
                                    receivable.RECEIVABLE_REMARK = result.Message;
                                    exMsg = receivable.RECEIVABLE_ID + "," + string.Format(C.R("BillingService_000054"), result.Message);
                                    status = 15;

                                    _operationLogProcessor.Log(new OperationInfo()
                                    {
                                        BussnessId = receivable.RECEIVABLE_ID,
                                        Status = OperationLog.OperationStatus.Failure,
                                        OperationModule = OperationModule.RECEIVABLE,
                                        Operation = OperationLog.Operation.Delete
                                    });
                                }
                                else
                                {
                                    _operationLogProcessor.Log(new OperationInfo()
                                    {
                                        BussnessId = receivable.RECEIVABLE_ID,
                                        OperationModule = OperationModule.RECEIVABLE,
                                        Operation = OperationLog.Operation.Delete
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown error is logged as a failed delete and raised again with
                            // its message, which leaves the method before the commit at its end.
                            _operationLogProcessor.Log(new OperationInfo()
                            {
                                BussnessId = receivable.RECEIVABLE_ID,
                                Status = OperationLog.OperationStatus.Failure,
                                OperationModule = OperationModule.RECEIVABLE,
                                Operation = OperationLog.Operation.Delete
                            });
                            throw new Exception(string.Format(C.R("BillingService_000058"), ex.Message));
                        }
                        // The sync flag goes back to N only when OMS reported no failure.
                        if (string.IsNullOrEmpty(exMsg))
                        {
                            receivable.IS_EDI_SYNC_OMS = "N";
                        }
                    }
                }
                // The log records the old and new status before the entity is overwritten; for
                // example, 20 to 10, or 20 to 15 after an OMS failure.
                _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                {
                    BussnessId = receivable.RECEIVABLE_ID
                  ,
                    OperationModule = OperationLog.OperationModule.RECEIVABLE
                  ,
                    OperationLog = $"#状态变更##原状态#:{receivable.STATUS}#变更后状态#:{status}"
                });
                // status may have been changed to 15 above, so a failed OMS rollback saves 15, not
                // the requested status.
                receivable.STATUS = status;
                receivable.UPDATED_BY = loginUser.UserID;
                receivable.UPDATED_DATE = DateTime.Now;
                _unity.CR(_billingReceivableCrud).Update(receivable);
                // On OMS failure the loop stops after saving this receivable. Because status was
                // reassigned, stopping also keeps 15 from being applied to the remaining
                // receivables, which are left untouched.
                if (!string.IsNullOrEmpty(exMsg))
                {
                    break;
                }
            }
            // Everything updated so far is committed before the failure is raised, including the
            // receivable that failed in OMS with its status 15 and remark.
            _unity.CR(_unitOfWork).Commit();
            // The OMS failure message is raised only after the commit, so the caller sees an error
            // even though the earlier changes were saved.
            if (!string.IsNullOrEmpty(exMsg))
            {
                throw new Exception(exMsg);
            }
        }
        #endregion
        #region 修改单据状态
        /// <summary>
        /// Registers the BILLING_PRE_PAYABLE_AUDIT pre-event code on mqTool, then sends a
        /// begin-event message keyed by PAYABLE_ID. The message carries the payable's warehouse and
        /// ID, the target status, the direction flag, and the current user's ID and name.
        /// </summary>
        private void SendPreStandardBeginEventLog(billing_payable payable, int status, bool forward)
        {
            //mqTool 预置事件          
            mqTool.RegisterStandardPreEventCode(Service.Tools.StandardPreEventCode.BILLING_PRE_PAYABLE_AUDIT);
            string updateBy = this.LoginUser.UserID;
            string updateByName = this.LoginUser.UserName;
            mqTool.SendPreStandardBeginEventLog(new BillingPayableMessageDTO
            {
                WH_ID = payable.WH_ID,
                PAYABLE_ID = payable.PAYABLE_ID,
                STATUS = status,
                IS_FORWARD = forward,
                UPDATED_BY = updateBy,
                UPDATED_BY_NAME = updateByName
            }, payable.PAYABLE_ID, 30);

        }
        #endregion
    }
}
