/*
 * Handles parts of inbound receipt processing: it decides from a receipt's step list whether a
 * status update may proceed, formats receipt dates with an owner-specific setting, inserts carton
 * validation rows for SKUs that exist on the receipts, and builds receipt LPN DTOs from detail and
 * lot rows. It also runs a customized next-flow processor over a batch of receipts, and
 * automatically creates receiving QC or putaway after receiving or QC. AutoAddQcOrPutaway opens
 * its own transaction only when the context has none, commits the unit of work before generating
 * putaway tasks, and updates receipt statuses only when putaway rows were created.
 */
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common;
using Quantum.Applications;
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 是否有处理
        /// </summary>
        /// <param name="receiptprocessList"></param>
        /// <param name="receiptid"></param>
        /// <returns></returns>
        public bool CheckHasProcess(List<receipt_process_list> receiptprocessList, string receiptid, IWmsWorkContext unity,receipt_process_list nowstatusModel)
        {
            // Step codes of every process row; the checks below count what remains after removing
            // known steps, and LINQ Except also removes duplicates.
            var sceplist = receiptprocessList.Select(p => p.EXECUTE_RPSTEP_SC);

            var yjresc = new List<int>() { ReceiptStep.Receiving, ReceiptStep.Putaway };    //因为有预检(QC不做),过账由发起确认调用

            var yyresc = new List<int>() { ReceiptStep.Receiving, ReceiptStep.Putaway, ReceiptStep.Qc };        //陸運（不做檢品）對空運沒有檢品（有過帳）

            var putawayModel = receiptprocessList.FirstOrDefault(p => p.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway);
            // Exactly three distinct step codes other than receiving and putaway means this branch
            // returns true at once, whatever the putaway status. Example: steps {A, B, C,
            // Receiving, Putaway} leave {A, B, C}, so the count is 3.
            if(sceplist.Except(yjresc).Count() == 3)    //只有驗收)
            {
                var yjresclast = putawayModel?.PROCESS_STATUS;
                return true;
            }
            else if (sceplist.Except(yyresc).Count() == 3)   //有检品
            {
                var qcstatus = receiptprocessList.FirstOrDefault(p => p.EXECUTE_RPSTEP_SC == ReceiptStep.Qc)?.PROCESS_STATUS;
                var completestatus = ProcessStatus.Complete;
                if (qcstatus==completestatus)
                {
                    if (putawayModel != null)
                    {
                        if (putawayModel.PROCESS_STATUS == ProcessStatus.New)
                        {
                            return true;
                        }
                        else
                        {
                            // The putaway step exists but has already left New, so the update is
                            // refused with a message naming the putaway step and the current step.
                            throw new BusinessException(string.Format(C.R("Common_000027"), C.R(putawayModel.EXECUTE_RPSTEP_DESCR), C.R(nowstatusModel?.EXECUTE_RPSTEP_DESCR)));   //待上架已存在,無法更新Title的狀態!
                        }
                    }
                    else
                    {
                        // QC is complete but the list has no putaway step.
                        return false;
                    }
                }
            }
            // Also reached when neither step pattern matches, or when QC exists but is not
            // Complete.
            return false;
        }


        /// <summary>
        /// 获取入库日期
        /// </summary>
        /// <param name="date"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private string GetReceiptDate(DateTime? date, string ownerId)
        {
            // A null date falls back to the current local time.
            var nowDate = date.HasValue ? date.Value : DateTime.Now;
            var dateTimeStr = nowDate.ToString("yyyy-MM-dd HH:mm:ss");

            // An owner-level SYS-10011 value, when present, replaces the default pattern and is
            // used as a .NET custom date format string.
            var timeFormate = Common.CacheMethod.GetSetting("SYS-10011", ownerId, _unity);
            if (!string.IsNullOrWhiteSpace(timeFormate.VALUE))
            {
                try
                {
                    dateTimeStr = nowDate.ToString(timeFormate.VALUE);
                }
                catch
                {
                    // An invalid format string makes ToString throw; it is rethrown as a business
                    // error that names the setting key.
                    throw new BusinessException("SYS-10011" + C.R("Processor_DetailProcessor_000007"));
                }
            }

            return dateTimeStr;
        }

        /// <summary>
        /// 增加入库单外箱校验信息
        /// </summary>
        /// <param name="detailList"></param>
        public void AddReceiptValidationDetails(List<ReceiptValidationDetailEditDTO> detailList, IWmsWorkContext unity)
        {
            var receiptValidationDetailCR = unity.Resolve<CrudRepository<receipt_validation_detail>>();
            var receiptDetailCR = unity.Resolve<CrudRepository<receipt_detail>>();
            var u = unity.Resolve<UnitOfWork<scmwmsContext>>();

            UserContext.GetLoginUser();
            var receiptIds = detailList.Select(d => d.RECEIPT_ID).ToArray();

            // Loads the owner and SKU of every detail line on all the receipts in the request,
            // untracked and projected, for the membership checks below.
            var details = receiptDetailCR.GetQueryableByQuery(d => receiptIds.Contains(d.RECEIPT_ID), false).AsNoTracking()
                .Select(d => new ReceiptDetailEditDTO() { RECEIPT_ID = d.RECEIPT_ID, SKU_ID = d.SKU_ID, OWNER_ID = d.OWNER_ID }).ToList();

            // Only the first row's owner and SKU are checked against the whole set; an empty
            // detailList fails here because First() throws.
            var ownerId = detailList.First().OWNER_ID;
            var skuId = detailList.First().SKU_ID;

            //只校验同一个入库单中的是否存在SKU
            if (details == null || !details.Any() || !details.Any(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId))
            {
                throw new BusinessException(C.R("货品" + skuId + "货主" + ownerId + "在入库单中不存在" + string.Join(",", details.Select(p => p.RECEIPT_ID).Distinct().ToList())));
            }

            var validationDetails = new List<receipt_validation_detail>();
            foreach (var detail in detailList)
            {
                // Rows whose receipt, SKU and owner triple matches no loaded detail line are
                // skipped silently rather than rejected.
                if (!details.Any(d => d.RECEIPT_ID == detail.RECEIPT_ID && d.SKU_ID == detail.SKU_ID && d.OWNER_ID == detail.OWNER_ID))
                {
                    continue;
                }

                // "N" format gives 32 hex digits without hyphens.
                detail.GUID = Guid.NewGuid().ToString("N");
                var model = WmsAutoMapper.Mapper.Map<ReceiptValidationDetailEditDTO, receipt_validation_detail>(detail);
                AutoFillModelData(model);
                validationDetails.Add(model);
            }

            // The insert and commit run only when at least one row passed the filter, so an
            // all-skipped request writes nothing.
            if (validationDetails != null && validationDetails.Count > 0)
            {
                receiptValidationDetailCR.BatchInsert(validationDetails.ToArray());
                u.Commit();
            }
        }


        /// <summary>
        /// CreatReceiptDetailLpn
        /// </summary>
        /// <param name="detailmodel"></param>
        /// <param name="detaillotmodel"></param>
        /// <param name="palletizedQty"></param>
        /// <param name="lineId">是否生成LINE_ID,如果为XNotSetNull不做LINEID</param>
        /// <returns></returns>
        public ReceiptDetailLpnEditDTO GenerateReceiptDetailLpn(receipt_detail detailmodel, receipt_detail_lot detaillotmodel, decimal? palletizedQty, string lineId)
        {

            var receiptLpnObj = new ReceiptDetailLpnEditDTO()
            {
                WH_ID = detailmodel.WH_ID,
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                RECEIPT_LINE_ID = detailmodel.LINE_ID,
                OWNER_ID = detailmodel.OWNER_ID,
                SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                SKU_ID = detailmodel.SKU_ID,
                SKU_NAME = detailmodel.SKU_NAME,
                PALLETIZED_QTY = palletizedQty ?? detailmodel.EXPECTED_QTY,//有的自定义流程为null,ReceiptDetailProcessor.cs的GenerateReceiptDetailLpn参数palleticzedQty传null
                PACK_ID = detailmodel.PACK_ID,
                UOM_ID = detailmodel.UOM_ID,
                EA_UOM_ID = detailmodel.EA_UOM_ID,
                PACK_QTY = detailmodel.PACK_QTY,
                LPN_ID = detailmodel.LPN_ID,
                CASE_ID = detailmodel.CASE_ID,
                LOC = detailmodel.LOC,
                IS_RECEIVED = "N",
            };

            // Lot attributes are copied onto the DTO only when a lot row is supplied.
            if (detaillotmodel != null)
            {
                receiptLpnObj.Extend(detaillotmodel);
            }

            //为了自定义的同一个approutine中生产多个detailLpn(为了批次量),独立的接口不能用相同的LINEID,如验收上架,在验收时用单个的lpn创建明细lpn和差异
            // []为批量创建时.XNotSetNull为单个的不用生成.
            if (lineId != DataNull.TheNull)
                receiptLpnObj.LINE_ID = string.IsNullOrWhiteSpace(lineId) ? _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN", Common.CommonMethod.GetWh(this._unity)) : lineId;

            return receiptLpnObj;
        }


        /// <summary>
        /// Runs the customized inbound flow for each receipt and returns quietly when there are no
        /// IDs, no factory or no processor.
        /// </summary>
        public void DoUdfNextFlow(IWmsWorkContext unity, List<string> orderIds)
        {
            if (orderIds.Count == 0) { return; }

            var orderid = orderIds.First();
            var factory = unity.Resolve<Common.Processor.CustomizedProcessor.ICustomizedProcessorFactory>();

            if (factory == null) { return; }

            // The processor is chosen from the first order ID only and then used for every ID in
            // the list.
            var nextFlowProcessor = factory.CreateInboundFlow(orderid);

            if (nextFlowProcessor == null) { return; }


            var userInfo = unity.Resolve<Common.CacheOwnerInfo>();

            var receiptRelatedData = unity.Resolve<DTO.Other.ReceiptRelatedData>();

            // The shared related-data object is filled once with all the IDs and empty lists, then
            // handed to the processor before the loop.
            receiptRelatedData.Fill(orderIds, new List<receipt>(), null, null, null, null, null, new List<receipt_process_list>());

            nextFlowProcessor.SetRelatedData(receiptRelatedData);

            foreach (var receiptId in orderIds)
            {
                // Each receipt is registered in the shared data before its own execution.
                receiptRelatedData.Register(receiptId);
                try
                {
                    nextFlowProcessor.Exceute(receiptId);
                }
                catch (Exception e)
                {
                    // The failure is logged and swallowed, so one failing receipt does not stop
                    // the others.
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo(receiptId + ",DoUdfNextFlow处理失败:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false));   //每个单据独立处理.
                }
            }

        }

        /// <summary>
        /// 自动创建收货QC或上架
        /// </summary>
        public void AutoAddQcOrPutaway(string receiptid, string qcid = "", string lineid = "", List<receipt_detail_history> detailhisList = null, List<qc_detail_history> qcdmodelList = null, string execstep = "RECEIVING", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, UnitOfWork<scmwmsContext> _unitofWork = null)
        {
            // With no context passed in, one is built from the warehouse config through the ref
            // parameter, which may also fill in wh.
            unity = unity == null ? UnityTool.GetUnityContainer(ref wh) : unity;
            //获取数据
            _unitofWork = _unitofWork == null ? unity.Resolve<UnitOfWork<scmwmsContext>>() : _unitofWork;
            var _receiptprocessRepo = unity.Resolve<CrudRepository<receipt_process>>();
            //事务控制
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // An ambient transaction means the caller owns commit and rollback; this method then
            // neither commits, rolls back nor disposes one.
            var contextHasTransaction = _unitofWork.DataContext.Database.CurrentTransaction != null;

            var iscontinue = false;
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
                // Any other execstep value means the caller comes from QC and is handled by the
                // putaway-from-QC branch below.
                if (execstep == "RECEIVING")
                {
                    //如果为已开启qc或上架
                    if (rmodel.IS_RECEIPT_QC == "Y" || rmodel.IS_RECEIPT_PUTAWAY == "Y")
                    {
                        if (!string.IsNullOrEmpty(receiptid))
                        {
                            // History rows are read from the database only when the caller
                            // supplied none.
                            if (detailhisList == null || detailhisList.Count == 0)
                            {
                                var _detailhisRepo = unity.Resolve<CrudRepository<receipt_detail_history>>();
                                if (string.IsNullOrEmpty(lineid))
                                    detailhisList = _detailhisRepo.GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
                                else
                                {
                                    // lineid is a comma-separated list of line numbers, for
                                    // example "1,3," gives [1, 3]; empty entries are dropped and a
                                    // non-numeric entry makes decimal.Parse throw.
                                    var lineids = lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                                    detailhisList = _detailhisRepo.GetByQuery(q => q.RECEIPT_ID == receiptid && lineids.Contains(q.RECEIPT_LINE_ID)).ToList();
                                }

                            }
                        }

                    }

                    // QC takes precedence: when both flags are Y, only receiving QC is considered
                    // and putaway is not created here.
                    if (rmodel.IS_RECEIPT_QC == "Y")
                    {
                        //获取系统设置是否开启收货QC
                        var isopen = CacheMethod.GetSetting("SYS-10004", detailhisList.FirstOrDefault().OWNER_ID, unity);
                        // The owner of the first history row selects the SYS-10004 setting; QC is
                        // created only when its value is exactly "Y".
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
                            // Marks that putaway rows were created, which triggers the status
                            // updates after the transaction block.
                            iscontinue = true;
                        }
                    }
                }
                else if (rmodel.IS_RECEIPT_PUTAWAY == "Y")
                {
                    // Putaway from QC is gated by the SYS-10006 setting of the first QC row's
                    // owner.
                    var isopen = CacheMethod.GetSetting("SYS-10006", qcdmodelList.FirstOrDefault().OWNER_ID, unity);
                    if (isopen != null && isopen.VALUE == "Y")
                    {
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
                        // Only the first QC row's ID and line number are passed as keys, together
                        // with the full row list; a non-empty error string aborts the whole
                        // operation.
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
                // The unit of work is saved first, then the owned transaction is committed, so
                // both must succeed before putaway tasks are generated.
                _unitofWork.Commit(true);    //执行成功

                if (!contextHasTransaction && transaction != null)
                {
                    transaction.Commit();
                }

                PutawayProcessor _putawayProcessor = new PutawayProcessor(unity);
                _putawayProcessor.SetProcessData(receiptid);
                // Task generation runs after the commit, on the putaway rows from the receiving
                // path; on the QC path putawaylst stays null.
                _putawayProcessor.AutoGeneratePutawayTask(putawaylst, null);
            }
            catch (Exception ce)
            {
                if (!contextHasTransaction && transaction != null)
                {
                    transaction.Rollback();
                }
                // Any failure, including business errors, is rethrown as a new business error
                // carrying the serialized exception.
                throw new BusinessException(C.R("Inbound_000149") + JsonConvert.JsonSerializer(ce));
            }
            finally
            {
                if (!contextHasTransaction && transaction != null)
                {
                    transaction.Dispose();
                }

                // The event log is sent on a separate scoped task whether the operation succeeded
                // or failed.
                ScopedTask.Run(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            }



            // Reached only when no exception was thrown, and only when putaway rows were created
            // on either path.
            if (iscontinue)
            {
                var receiptmgr = unity.Resolve<InboundCommonMethod>();




                // The receipt's putaway status is updated before the receipt status is moved to
                // the Putaway step.
                UpdateReceiptPTStatus(receiptid, wh);


                //修改收货状态
                receiptmgr.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Putaway, wh);
            }
        }
    }
}
