/*
 * Automatically creates receiving QC or putaway records after a receipt or QC step, then checks
 * receipt process prerequisites and builds receipt detail LPN and date values. AutoAddQcOrPutaway
 * loads the receipt process row and takes the detail history lines, either passed in or loaded by
 * receipt or QC id with optional line ids. It reads owner-level settings and calls the QC or
 * putaway creators inside one transaction, joining the caller's transaction if one is already
 * open. After committing it generates putaway tasks and, when putaway records were made, updates
 * the receipt's putaway and overall status.
 */
using Quantum.Applications.Share.DTO;
using Quantum.Framework;
using Quantum.Framework.Mapping;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExeclDTO;
using SCM.WMS7.DTO.MobileBusiDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.System;
using SCM.WMS7.DTO.WebBusiDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Configuration;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Database;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 自动创建收货QC或上架
        /// </summary>
        public void AutoAddQcOrPutaway(string receiptid, string qcid = "", string lineid = "", List<receipt_detail_history> detailhisList = null, List<qc_detail_history> qcdmodelList = null, string execstep = "RECEIVING", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, UnitOfWork<scmwmsContext> _unitofWork = null)
        {
            // When no context is passed, one is obtained with wh passed by ref, so the later
            // status calls get the wh filled in here.
            unity = unity == null ? UnityTool.GetUnityContainer(ref wh) : unity;
            //获取数据
            _unitofWork = _unitofWork == null ? unity.Resolve<UnitOfWork<scmwmsContext>>() : _unitofWork;
            var _receiptprocessRepo = unity.Resolve<CrudRepository<receipt_process>>();
            //事务控制
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The method only begins, commits, rolls back and disposes a transaction it opened
            // itself. When the caller already has one, the unit-of-work commit below writes into
            // that outer transaction, and the caller decides its outcome.
            var contextHasTransaction = _unitofWork.DataContext.Database.CurrentTransaction != null;

            var iscontinue = false;
            // Set once our own transaction has committed, so a failure in later task generation
            // does not try to roll back a committed transaction.
            var committed = false;
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = null;
            //是否已有事物
            if (!contextHasTransaction)
            {
                transaction = _unitofWork.DataContext.Database.BeginTransaction();
            }
            try
            {
                var rmodel = _receiptprocessRepo.GetByID(receiptid);
                List<putaway_detail> putawaylst = null;
                // Any execstep other than "RECEIVING" is treated as coming from QC and goes to the
                // QC-to-putaway branch below.
                if (execstep == "RECEIVING")
                {
                    //如果为已开启qc或上架
                    if (rmodel.IS_RECEIPT_QC == "Y" || rmodel.IS_RECEIPT_PUTAWAY == "Y")
                    {
                        if (!string.IsNullOrEmpty(receiptid))
                        {
                            // A non-empty list from the caller is used as is; it is only reloaded
                            // from the database when it is null or empty.
                            if (detailhisList == null || detailhisList.Count == 0)
                            {
                                var _detailhisRepo = unity.Resolve<CrudRepository<receipt_detail_history>>();
                                if (string.IsNullOrEmpty(lineid))
                                    detailhisList = _detailhisRepo.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                                else
                                {
                                    // lineid is a comma-separated list of decimal line ids, so
                                    // "3,5," gives [3, 5] because empty entries are dropped. A
                                    // non-numeric entry makes decimal.Parse throw, and the catch
                                    // below wraps that error.
                                    var lineids = lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                                    detailhisList = _detailhisRepo.GetByQuery(q => q.RECEIPT_ID == receiptid && lineids.Contains(q.RECEIPT_LINE_ID)).ToList();
                                }

                            }
                        }

                    }

                    // QC takes precedence: when both flags are "Y", only receiving QC is created
                    // and putaway is not attempted here.
                    if (rmodel.IS_RECEIPT_QC == "Y")
                    {
                        //获取系统设置是否开启收货QC
                        var isopen = CacheMethod.GetSetting("SYS-10004", detailhisList.FirstOrDefault().OWNER_ID, unity);
                        if (isopen != null && isopen.VALUE == "Y")
                        {
                            //创建收货QC
                            CreateReceivingQc(detailhisList, unity);
                        }
                    }
                    else if (rmodel.IS_RECEIPT_PUTAWAY == "Y")
                    {
                        //获取系统设置是否开启自动上架
                        var isopen = CacheMethod.GetSetting("SYS-10005", detailhisList.FirstOrDefault().OWNER_ID, unity);
                        if (isopen != null && isopen.VALUE == "Y")
                        {
                            //创建上架
                            putawaylst = CreatePutaway(detailhisList, unity, _unitofWork);
                            // Only this path and the QC-to-putaway path set iscontinue, which
                            // triggers the receipt status updates after the transaction ends.
                            iscontinue = true;
                        }
                    }
                }
                else if (rmodel.IS_RECEIPT_PUTAWAY == "Y")
                {
                    // With no qcid, qcdmodelList is used exactly as passed in.
                    if (!string.IsNullOrEmpty(qcid))
                    {
                        if (qcdmodelList == null || qcdmodelList.Count == 0)
                        {
                            var _qcdetailhisRepo = unity.Resolve<CrudRepository<qc_detail_history>>();
                            if (string.IsNullOrEmpty(lineid))
                                qcdmodelList = _qcdetailhisRepo.GetByQuery(q => q.QC_ID == qcid).ToList();
                            else
                            {
                                var lineids = lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                                qcdmodelList = _qcdetailhisRepo.GetByQuery(q => q.QC_ID == qcid && lineids.Contains(q.QC_LINE_ID)).ToList();
                            }

                        }
                    }
                    // The owner comes from the first QC line, after the list is loaded from qcid
                    // when none is passed in.
                    var isopen = CacheMethod.GetSetting("SYS-10006", qcdmodelList.FirstOrDefault().OWNER_ID, unity);
                    if (isopen != null && isopen.VALUE == "Y")
                    {
                        // The QC id and line id come from the first QC line, while the full list
                        // is passed along as well. An empty return means success, and any text is
                        // an error message that aborts and rolls back.
                        var errmsg = CreatePutawayByQc(qcdmodelList.FirstOrDefault().QC_ID, qcdmodelList.FirstOrDefault().QC_LINE_ID.ToString(), unity, qcdmodelList);
                        if (string.IsNullOrEmpty(errmsg))
                        {
                            iscontinue = true;
                        }
                        else
                        {
                            throw new BusinessException(C.R("Inbound_000148") + errmsg);
                        }
                    }
                }
                // Saves the tracked changes before our own transaction is committed; if a step
                // above throws, neither commit runs.
                _unitofWork.Commit(true);    //执行成功

                if (!contextHasTransaction && transaction != null)
                {
                    transaction.Commit();
                    committed = true;
                }

                // Task generation runs only after the commit. Any exception it throws is still
                // caught below and wrapped. By then our own transaction is already committed, so
                // the rollback there is skipped.
                PutawayProcessor _putawayProcessor = new PutawayProcessor(unity);
                _putawayProcessor.SetProcessData(receiptid);
                _putawayProcessor.AutoGeneratePutawayTask(putawaylst, null);
            }
            catch (Exception ce)
            {
                // Rolls back only a transaction this method opened and has not yet committed. An
                // outer transaction is left for its owner.
                if (!contextHasTransaction && transaction != null && !committed)
                {
                    transaction.Rollback();
                }
                // Every failure, including business errors from the creators, is rethrown as a
                // BusinessException whose text carries the serialized original exception.
                throw new BusinessException(C.R("Inbound_000149") + JsonConvert.JsonSerializer(ce));
            }
            finally
            {
                if (!contextHasTransaction && transaction != null)
                {
                    transaction.Dispose();
                }

                // Runs on every exit, success or failure, to send the event log through a separate
                // scoped context.
                ScopedTask.Run(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            }



            // These updates run after the transaction is committed and disposed, outside the try,
            // so their exceptions are not wrapped and do not undo the created putaway.
            if (iscontinue)
            {
                var receiptmgr = unity.Resolve<InboundCommonMethod>();




                // The putaway status is updated before the overall receipt step is moved to
                // Putaway.
                UpdateReceiptPTStatus(receiptid, wh);


                //修改收货状态
                receiptmgr.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Putaway, wh);
            }
        }

        /// <summary>
        /// 前置检查
        /// </summary>
        public bool CheckHasProcess(List<receipt_process_list> receiptprocessList, string receiptid, IWmsWorkContext unity, receipt_process_list nowstatusModel)
        {
            // Except yields distinct step codes, so duplicates count once. For example, steps
            // {Receiving, Putaway, A, B, C} leave three codes after removing Receiving and
            // Putaway, and the first branch returns true.
            var steplst = receiptprocessList.Select(p => p.EXECUTE_RPSTEP_SC);
            var exceptlst = new List<int> { ReceiptStep.Receiving, ReceiptStep.Putaway };
            var exceptlst2 = new List<int> { ReceiptStep.Receiving, ReceiptStep.Putaway, ReceiptStep.Qc };
            var putStatus = receiptprocessList.FirstOrDefault(p => p.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway);
            if (steplst.Except(exceptlst).Count() == 3)
            {
                _ = putStatus.PROCESS_STATUS;
                return true;
            }
            else if (steplst.Except(exceptlst2).Count() == 3 &&
                receiptprocessList.FirstOrDefault(p => p.EXECUTE_RPSTEP_SC == ReceiptStep.Qc)?.PROCESS_STATUS == ProcessStatus.Complete)
            {
                // In the second branch the Qc step must be Complete and three other step codes
                // must remain. Putaway then passes only while it is still New, and any other
                // status throws.
                if (putStatus != null)
                {
                    if (putStatus.PROCESS_STATUS == ProcessStatus.New)
                    {
                        return true;
                    }
                    else
                    {
                        throw new BusinessException(string.Format(C.R("Common_000027"), C.R(putStatus.EXECUTE_RPSTEP_DESCR), C.R(nowstatusModel?.EXECUTE_RPSTEP_DESCR)));
                    }
                }
                // No Putaway step in the list means the check fails without an error.
                return false;
            }
            return false;
        }

        /// <summary>
        /// 获取收货日期
        /// </summary>
        private string GetReceiptDate(DateTime? date, string ownerId)
        {
            // A null date falls back to the current local time.
            DateTime dt = date ?? DateTime.Now;
            string receiptDate = dt.ToString("yyyy-MM-dd HH:mm:ss");

            var dateSettingFormat = CacheMethod.GetSetting("SYS-10011", ownerId,_unity);
            if (dateSettingFormat != null && !string.IsNullOrWhiteSpace(dateSettingFormat.VALUE))
            {
                try
                {
                    // The owner's SYS-10011 value, when present and not blank, replaces the
                    // default "yyyy-MM-dd HH:mm:ss" pattern. For example, "yyyyMMdd" yields eight
                    // digits.
                    receiptDate = dt.ToString(dateSettingFormat.VALUE);
                }
                catch
                {
                    // A format string that .NET rejects is reported as a business error naming the
                    // setting.
                    throw new BusinessException("SYS-10011" + C.R("Processor_DetailProcessor_000007"));
                }
            }

            return receiptDate;
        }

        /// <summary>
        /// 生成收货lpn
        /// </summary>
        public ReceiptDetailLpnEditDTO GenerateReceiptDetailLpn(receipt_detail detailmodel,
               receipt_detail_lot detaillotmodel, decimal? palletizedQty, string lineId)
        {

            // The LPN row copies the detail's identity, SKU, pack and location fields and always
            // starts as not received. When no palletized quantity is given, it falls back to the
            // detail's expected quantity.
            var receiptDetailLpn = new ReceiptDetailLpnEditDTO
            {
                WH_ID = detailmodel.WH_ID,
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                RECEIPT_LINE_ID = detailmodel.LINE_ID,
                OWNER_ID = detailmodel.OWNER_ID,
                SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                SKU_ID = detailmodel.SKU_ID,
                SKU_NAME = detailmodel.SKU_NAME,

                PALLETIZED_QTY = palletizedQty ?? detailmodel.EXPECTED_QTY,
                PACK_ID = detailmodel.PACK_ID,
                UOM_ID = detailmodel.UOM_ID,
                EA_UOM_ID = detailmodel.EA_UOM_ID,
                PACK_QTY = detailmodel.PACK_QTY,
                LPN_ID = detailmodel.LPN_ID,
                CASE_ID = detailmodel.CASE_ID,
                LOC = detailmodel.LOC,

                IS_RECEIVED = "N",
            };
            if (detaillotmodel != null)
            {
                receiptDetailLpn.Extend(detaillotmodel);
            }
            // With DataNull.TheNull, LINE_ID is left unset. A blank lineId takes the next
            // RECEIPT_DETAIL_LPN number for the current warehouse, and any other value is used as
            // given.
            if (lineId != DataNull.TheNull)
            {
                receiptDetailLpn.LINE_ID = string.IsNullOrWhiteSpace(lineId) ? _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN", _unity.GetWh()) : lineId;
            }
            return receiptDetailLpn;
        }
    }
}
