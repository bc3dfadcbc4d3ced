/*
 * Manages production scrap orders that are tied to an assembly (production) order. It validates
 * and saves the order header, seeds one status row per configured status, and rebuilds the order's
 * loss lines from the assembly order's over-allocated consumable picks. Orders move New → Verify →
 * Confirm, and confirming turns the nonzero loss quantities into a stock adjustment that is
 * created, reviewed and confirmed inside the same transaction, which deducts inventory. Reject
 * lines and loss quantities are edited one line at a time while the order is still New. Every
 * write goes through Commit, which wraps the work in a database transaction on the shared unit of
 * work; batch operations use one transaction per id, so a failure is reported for that id without
 * undoing the others.
 */
using Autofac;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Nest;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Extensions;
using Quantum.Framework.WebApp;
using Quantum.FrameWork.Contract.Model;
using Quantum.FrameWork.Contract.Service;
using Quantum.FrameWork.WebUI.Conrtoller;
using Quantum.FrameWorkCore.BaseClass.Dto.Contract;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Datasource;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileService;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.PC;
using SCM.WMS7.DTO.Update;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ProduceScrapService : BaseService, IProduceScrapService
    {
        /// <summary>
        /// Container that every collaborator is resolved from; it is also handed to
        /// AutoFillModelData and to the cache lookups.
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// Its DataContext opens the transactions in Commit and is committed there; adjustment
        /// confirmation also passes it to the inventory transaction writer.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitOfWork;
        CrudRepositoryBase _repo;
        NextNumGenProvide _nextNumGenProvide;
        ProduceScrapRelatedData _produceScrapRelatedData;
        BaseDataServiceEx _baseDataEx;
        InvCommonMethod _invcommonMethod;
        /// <summary>
        /// Read once in InitUnity, so every executor or approver stamp this instance writes uses
        /// the user who was logged in when it was built.
        /// </summary>
        DTO_LOGIN_USER_INFO _user;
        private InvInfoService _invInfoService;
        InvTransRecord _invTransRecord;

        public ProduceScrapService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Collaborators are resolved at construction, so they are ready before any public
            // method runs.
            InitUnity();
        }

        void InitUnity()
        {
            _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _nextNumGenProvide = _unity.Resolve<NextNumGenProvide>();
            _produceScrapRelatedData = _unity.Resolve<ProduceScrapRelatedData>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
            _invInfoService = _unity.Resolve<InvInfoService>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
        }

        /// <summary>
        /// Stamps the order's row of the status as executed now by the user (forward), or clears
        /// the stamp when the step is undone.
        /// </summary>
        void UpdateOrderStatus(string id, int status, bool forward)
        {
            // When several rows share this status, FirstOrDefault stamps only one of them.
            var statusRow = _repo.GetByQuery<produce_scrap_status>(s => s.PRODUCE_SCRAP_ID == id && s.STATUS == status).FirstOrDefault();
            // If the order has no status row for this status (for example, the rows were never
            // seeded), nothing is stamped and no error is raised.
            if (statusRow == null)
            {
                return;
            }
            // Going back clears the executor and both times, so a cancelled step reads as not yet
            // done.
            statusRow.EXECUTE_BY = forward ? _user.UserID : null;
            statusRow.EXECUTE_B_DATE = forward ? DateTime.Now : null;
            statusRow.EXECUTE_E_DATE = forward ? DateTime.Now : null;
            CommonMethod.AutoFillModelData(statusRow, _unity);
            _repo.Update(statusRow);
        }

        #region 列表查询
        public List<ProduceScrapQueryDTO> GetQueryModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<produce_scrap, ProduceScrapQueryDTO>(searchParameters, "", null, "PC");
        }

        /// <summary>
        /// Get　Dto
        /// </summary>
        public ProduceScrapEditDTO GetProduceScrap(string id)
        {
            return _baseDataEx.GetEditModel<produce_scrap, ProduceScrapEditDTO>(id);
        }

        public ProduceScrapLossDetailEditDTO GetProduceScrapLossDetailEditDTO(ProduceScrapLossDetailEditDTO parDto)
        {
            // Only the composite key (PRODUCE_SCRAP_ID, LINE_ID) of the incoming DTO is used; a
            // fresh DTO loaded from storage is returned.
            return _baseDataEx.GetEditModel<produce_scrap_loss_detail, ProduceScrapLossDetailEditDTO>(parDto.PRODUCE_SCRAP_ID, parDto.LINE_ID);
        }

        public ProduceScrapRejectsEditDTO GetProduceScrapRejectsEditDTO(ProduceScrapRejectsEditDTO parDto)
        {
            return _baseDataEx.GetEditModel<produce_scrap_rejects, ProduceScrapRejectsEditDTO>(parDto.PRODUCE_SCRAP_ID, parDto.LINE_ID);
        }

        public List<ProduceScrapRejectsQueryDTO> GetProduceScrapRejectsQueryModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<produce_scrap_rejects, ProduceScrapRejectsQueryDTO>(searchParameters, "", null, "PC");
        }

        public List<ProduceScrapLossDetailQueryDTO> GetProduceScrapLossDetailQueryModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<produce_scrap_loss_detail, ProduceScrapLossDetailQueryDTO>(searchParameters, "", null, "PC");
        }

        public produce_scrap GetOrderById(string id)
        {
            // Callers that go on to change the order pass the result to CheckOrderStatus, which
            // turns a missing order into a BusinessException.
            return _repo.GetByID<produce_scrap>(id);
        }

        /// <summary>
        /// Validates a header and throws a BusinessException at the first failed rule. An existing
        /// order must still be New; process date, production line and production order are
        /// required; the line must exist; the assembly order must exist, have reached at least
        /// Assemlby and have an actual product date; and it must sit on the same line and the same
        /// calendar day as this scrap order. It runs outside any transaction.
        /// </summary>
        void CheckOrder(ProduceScrapEditDTO produceScrap)
        {
            produce_scrap order = null;
            if (!string.IsNullOrEmpty(produceScrap.PRODUCE_SCRAP_ID))
            {
                order = GetOrderById(produceScrap.PRODUCE_SCRAP_ID);
                CheckOrderStatus(order, ProduceScrapStatus.New);
            }

            if (produceScrap.PRODUCE_PROCESS_DATE == null)
            {
                throw new BusinessException(C.R("VAS_000204"));
            }

            if (string.IsNullOrEmpty(produceScrap.PRODUCE_LINE_ID))
            {
                throw new BusinessException(C.R("VAS_000205"));
            }

            if (_repo.GetByID<production_line>(produceScrap.PRODUCE_LINE_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000206"), produceScrap.PRODUCE_LINE_ID));
            }

            if (string.IsNullOrEmpty(produceScrap.PRODUCE_ORDER_ID))
            {
                throw new BusinessException(C.R("VAS_000207"));
            }

            assembly_order assemblyOrder = GetAssemblyOrder(produceScrap.PRODUCE_ORDER_ID);
            if (assemblyOrder == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000208"), produceScrap.PRODUCE_ORDER_ID));
            }

            // Status codes are compared numerically, so any assembly status at or beyond Assemlby
            // passes.
            if (assemblyOrder.ASSEMBLY_STATUS < AssemblyOrderStatus.Assemlby)
            {
                throw new BusinessException(string.Format(C.R("VAS_000209"), produceScrap.PRODUCE_ORDER_ID));
            }

            if (assemblyOrder.ACTUAL_PRODUCT_DATE == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000210"), produceScrap.PRODUCE_ORDER_ID));
            }

            if (!assemblyOrder.PRODUCTION_LINE.Equals(produceScrap.PRODUCE_LINE_ID))
            {
                throw new BusinessException(string.Format(C.R("VAS_000211"), assemblyOrder.ASSEMBLY_ID, assemblyOrder.PRODUCTION_LINE, produceScrap.PRODUCE_LINE_ID));
            }

            // Only the date parts are compared, so an assembly produced at 08:00 and a scrap
            // process date at 17:30 on the same day pass.
            if (assemblyOrder.ACTUAL_PRODUCT_DATE.Value.Date != produceScrap.PRODUCE_PROCESS_DATE.Value.Date)
            {
                throw new BusinessException(string.Format(C.R("VAS_000212"), assemblyOrder.ASSEMBLY_ID, assemblyOrder.ACTUAL_PRODUCT_DATE, produceScrap.PRODUCE_PROCESS_DATE.Value.Date));
            }
        }

        /// <summary>
        /// Validates, then inserts or updates the header in one transaction and regenerates its
        /// loss lines. Returns the order id, or an empty string for a null DTO without touching the
        /// database.
        /// </summary>
        public string SaveProduceScrap(ProduceScrapEditDTO orderEditDTO)
        {
            if (orderEditDTO == null)
            {
                return string.Empty;
            }

            // Validation runs before the transaction opens, so a rejected DTO leaves nothing to
            // roll back.
            CheckOrder(orderEditDTO);

            Commit(() =>
            {
                produce_scrap produceScrap = new produce_scrap();
                if (!string.IsNullOrEmpty(orderEditDTO.PRODUCE_SCRAP_ID))
                {
                    // Editing maps the DTO over the stored row and forces the status back to New.
                    produceScrap = GetOrderById(orderEditDTO.PRODUCE_SCRAP_ID);
                    WmsAutoMapper.Mapper.Map(orderEditDTO, produceScrap);

                    produceScrap.PRODUCE_SCRAP_STATUS_SC = ProduceScrapStatus.New;
                    CommonMethod.AutoFillModelData(produceScrap, _unity);
                    CommonMethod.ConvertNULL(produceScrap);

                    _repo.Update(produceScrap);

                    // Records the change in the operation log for this order.
                    _invcommonMethod.InventoryOperation(orderEditDTO.PRODUCE_SCRAP_ID, OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000213"), C.R("VAS_000214"));
                }
                else
                {
                    // The new number is written back into the DTO first, so the header, its status
                    // rows, its loss lines and the returned value all share it.
                    orderEditDTO.PRODUCE_SCRAP_ID = _nextNumGenProvide.GetNextNum("PRODUCE_SCRAP");

                    WmsAutoMapper.Mapper.Map(orderEditDTO, produceScrap);
                    CommonMethod.AutoFillModelData(produceScrap, _unity);
                    CommonMethod.ConvertNULL(produceScrap);

                    _repo.Insert(produceScrap);

                    // Status rows are seeded only on the new-order path.
                    SaveOrderStatus(orderEditDTO);

                    _invcommonMethod.InventoryOperation(orderEditDTO.PRODUCE_SCRAP_ID, OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000213"), C.R("生产报废单新建"));
                }

                // Runs on both paths, so saving an existing order discards any loss quantities
                // already entered and rebuilds the lines with zero loss.
                SaveProduceScrapLossDetail(orderEditDTO);
            });

            return orderEditDTO.PRODUCE_SCRAP_ID;
        }

        /// <summary>
        /// Seeds the order's status trail. If the order has no status rows yet, one row is inserted
        /// per entry of the PRODUCE_SCRAP_STATUS code setting, carrying its sequence, code and
        /// name; an order that already has rows is left untouched.
        /// </summary>
        void SaveOrderStatus(ProduceScrapEditDTO orderEditDTO)
        {
            List<produce_scrap_status> oldDetalList = _repo.GetByQuery<produce_scrap_status>(s => s.PRODUCE_SCRAP_ID == orderEditDTO.PRODUCE_SCRAP_ID);

            if (oldDetalList == null || oldDetalList.Count == 0)
            {
                SysCodeSetting syscodeSetting = new SysCodeSetting(SysCodeSetting.PRODUCE_SCRAP_STATUS);

                foreach (sys_code_detail detail in syscodeSetting.Details)
                {
                    produce_scrap_status status = new produce_scrap_status();
                    status.GUID = Guid.NewGuid().ToString("N");
                    status.SEQ_NO = Convert.ToDecimal(detail.SEQ_NO);
                    status.STATUS = Convert.ToDecimal(detail.SYS_CODE);
                    status.STATUS_NAME = detail.SYS_CODE_DESCR_CH;
                    status.PRODUCE_SCRAP_ID = orderEditDTO.PRODUCE_SCRAP_ID;
                    status.WH_ID = orderEditDTO.WH_ID;
                    // Code "10" is the creation step, so it is stamped as executed at once by the
                    // order's creator; the other rows stay blank until UpdateOrderStatus stamps
                    // them.
                    if (detail.SYS_CODE == "10")//10表示单据创建
                    {
                        status.EXECUTE_BY = orderEditDTO.CREATED_BY;
                        status.EXECUTE_B_DATE = DateTime.Now;
                        status.EXECUTE_E_DATE = DateTime.Now;
                    }
                    CommonMethod.AutoFillModelData(status, _unity);
                    _repo.Insert(status);
                }
            }
        }

        assembly_order GetAssemblyOrder(string id)
        {
            return _repo.GetByID<assembly_order>(id);
        }
        /// <summary>
        /// Rebuilds the loss lines from the assembly order. Existing lines are deleted, then one
        /// line is created per pick line whose BOM line is consumable and that is flagged as
        /// over-allocated.
        /// </summary>
        void SaveProduceScrapLossDetail(ProduceScrapEditDTO orderEditDTO)
        {
            _repo.BatchDelete<produce_scrap_loss_detail>(p => p.PRODUCE_SCRAP_ID == orderEditDTO.PRODUCE_SCRAP_ID);

            List<assembly_bom_detail> orderBomList = _repo.GetByQuery<assembly_bom_detail>(p => p.ASSEMBLY_ID == orderEditDTO.PRODUCE_ORDER_ID && p.IS_CONSUMABLES.Equals("Y")).ToList();
            // The LINE_IDs of consumable BOM rows restrict the picks below to those BOM lines.
            List<decimal> orderBomLineIds = orderBomList.Select(p => p.LINE_ID).Distinct().ToList();
            List<assembly_pick_detail> pickList = _repo.GetByQuery<assembly_pick_detail>(p => p.ASSEMBLY_ID == orderEditDTO.PRODUCE_ORDER_ID && p.LINE_ID.HasValue && orderBomLineIds.Contains(p.LINE_ID.Value) && p.IS_CONSUMABLES_OVER_ALLOCATE.Equals("Y")).ToList();
            // With no qualifying picks the order is left with no loss lines, because the delete
            // above has already run.
            if (pickList == null || pickList.Count <= 0)
            {
                return;
            }

            // SKUs are loaded under the first pick's owner. The per-line lookup below matches on
            // each pick's own owner and uses First, which throws when nothing matches and fails
            // the whole save.
            string ownerrId = pickList.First().OWNER_ID;
            List<string> orderSkuList = pickList.Select(s => s.SKU_ID).Distinct().ToList();
            List<sku> allSkuList = _repo.GetByQuery<sku>(p => p.OWNER_ID == ownerrId && orderSkuList.Contains(p.SKU_ID));

            int i = 1;
            foreach (assembly_pick_detail lossItem in pickList)
            {
                produce_scrap_loss_detail lossDetail = new produce_scrap_loss_detail()
                {
                    PRODUCE_SCRAP_ID = orderEditDTO.PRODUCE_SCRAP_ID,
                    LINE_ID = i++,
                    OWNER_ID = lossItem.OWNER_ID,
                    SKU_ID = lossItem.SKU_ID,
                    SKU_NAME = lossItem.SKU_NAME,
                    LOT = lossItem.LOT,
                    LOC = lossItem.TO_LOC,
                    LPN_ID = lossItem.TO_LPN_ID,
                    CASE_ID = lossItem.TO_CASE_ID,
                    LOSS_QTY = 0, //默认损耗数量为0
                    ORDER_QTY = lossItem.PICKED_QTY,
                    PICKED_QTY = lossItem.PICKED_QTY,
                    REMAIN_QTY = CommonMethod.GetDecReduce(lossItem.PICKED_QTY, 0),
                };

                var thisSku = allSkuList.Where(p => p.SKU_ID == lossItem.SKU_ID && p.OWNER_ID == lossItem.OWNER_ID).First();
                lossDetail.PACK_ID = thisSku.PACK_ID;

                // When the pack is found, both the base UOM and the line UOM are set to the pack's
                // level "1" unit, and PACK_QTY to that unit's quantity; without a pack these
                // fields stay unset.
                var UomList = CacheMethod.GetPack(thisSku.PACK_ID, _unity);
                if (UomList != null)
                {
                    var PackDetailList = CacheMethod.GetPackDetailList(thisSku.PACK_ID, _unity).ToList();
                    lossDetail.EA_UOM_ID = PackDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID;
                    lossDetail.UOM_ID = PackDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID;
                    CommonMethod cm = new CommonMethod();
                    decimal packqty = cm.GetPackQty(lossDetail.UOM_ID, PackDetailList);
                    lossDetail.PACK_QTY = packqty;
                }
                CommonMethod.AutoFillModelData(lossDetail, _unity);
                CommonMethod.ConvertNULL(lossDetail);
                _repo.Insert(lossDetail);
            }
        }
        #endregion

        #region 功能方法
        /// <summary>
        /// 删除
        /// </summary>
        public List<SyncResult> DeleteOrder(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Each id runs in its own transaction, so a failure is reported in that id's
            // SyncResult while the other ids still go through.
            foreach (var id in ids)
            {
                try
                {
                    Commit(() =>
                    {
                        produce_scrap order = GetOrderById(id);
                        CheckOrderStatus(order, ProduceScrapStatus.New);

                        // Removes status rows, loss lines, reject lines and then the header
                        // itself, all keyed by PRODUCE_SCRAP_ID; only New orders get this far.
                        var relatedRowsDeletingInfo = new Dictionary<Type, string>()
                        {
                            { typeof(produce_scrap_status), "PRODUCE_SCRAP_ID"},
                            { typeof(produce_scrap_loss_detail), "PRODUCE_SCRAP_ID"},
                            { typeof(produce_scrap_rejects), "PRODUCE_SCRAP_ID"},
                            { typeof(produce_scrap), "PRODUCE_SCRAP_ID"}
                        };
                        CommonMethod.Delete(_unity, relatedRowsDeletingInfo, id);
                    });

                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            return result;
        }


        /// <summary>
        /// 审核
        /// </summary>
        public List<SyncResult> Verify(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    Commit(() =>
                    {
                        produce_scrap order = GetOrderById(id);
                        // Only New orders move to Verify; the Verify status row is stamped with
                        // the current user and time.
                        CheckOrderStatus(order, ProduceScrapStatus.New);

                        order.PRODUCE_SCRAP_STATUS_SC = ProduceScrapStatus.Verify;
                        CommonMethod.AutoFillModelData(order, _unity);

                        UpdateOrderStatus(id, ProduceScrapStatus.Verify, true);
                    });

                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // One log entry covers the whole input list, joined by commas and written in its own
            // transaction; ids that failed above are included.
            Commit(() => { _invcommonMethod.InventoryOperation(string.Join(",", ids), OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000213"), C.R("VAS_000217")); });   //添加记录变更

            return result;
        }

        /// <summary>
        /// 取消审核
        /// </summary>
        public List<SyncResult> CancelVerify(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    Commit(() =>
                    {
                        produce_scrap order = GetOrderById(id);
                        // Reverses Verify: the order must be in Verify, it goes back to New, and
                        // the stamp on the Verify status row is cleared.
                        CheckOrderStatus(order, ProduceScrapStatus.Verify);

                        order.PRODUCE_SCRAP_STATUS_SC = ProduceScrapStatus.New;
                        CommonMethod.AutoFillModelData(order, _unity);
                        UpdateOrderStatus(id, ProduceScrapStatus.Verify, false);
                    });

                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // As in Verify, one log entry covers every requested id.
            Commit(() => { _invcommonMethod.InventoryOperation(string.Join(",", ids), OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000213"), C.R("VAS_000218")); });   //添加记录变更

            return result;
        }

        /// <summary>
        /// 确认
        /// </summary>
        public List<SyncResult> Confirm(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    Commit(() =>
                    {
                        produce_scrap order = GetOrderById(id);
                        // Only verified orders can be confirmed.
                        CheckOrderStatus(order, ProduceScrapStatus.Verify);

                        //生成损耗库调明细
                        var invAdjOrderId = ProduceScrapInvAdj(order);
                        // The stock adjustment is built and confirmed in this same transaction, so
                        // a stock shortfall or missing inventory also rolls back the status
                        // change. The stored ADJ_ID links the scrap order to its adjustment.
                        order.ADJ_ID = invAdjOrderId;

                        order.PRODUCE_SCRAP_STATUS_SC = ProduceScrapStatus.Confirm;
                        CommonMethod.AutoFillModelData(order, _unity);

                        _repo.Update(order);

                        UpdateOrderStatus(id, ProduceScrapStatus.Confirm, true);
                    });

                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            Commit(() => { _invcommonMethod.InventoryOperation(string.Join(",", ids), OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000213"), C.R("VAS_000219")); });   //添加记录变更

            return result;
        }

        #region 确认创建损耗出库单

        /// <summary>
        /// Seeds the adjustment's status trail from the public fields of InvAdjStatus, skipping any
        /// field whose name contains "Part". Each field's value is looked up as a code under
        /// "AdjStatus" to supply the row's code, name and sequence.
        /// </summary>
        void SaveInvAdjStatus(inv_adj adjModel)
        {
            Type adjType = typeof(InvAdjStatus);
            var codeFeilds = adjType.GetFields();
            foreach (var codeField in codeFeilds)
            {
                if (!codeField.Name.Contains("Part"))
                {
                    sys_code_detail syscodeSetting = new sys_code_detail();
                    // For static fields, GetValue ignores the object it is given.
                    syscodeSetting = _repo.GetByID<sys_code_detail>("AdjStatus", codeField.GetValue(codeField).ToString());

                    inv_adj_status status = new inv_adj_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = adjModel.WH_ID,
                        ORDER_ID = adjModel.ADJ_ID,
                        STATUS = int.Parse(syscodeSetting.SYS_CODE),
                        STATUS_NAME = syscodeSetting.SYS_CODE_DESCR_CH,
                        SEQ_NO = syscodeSetting.SEQ_NO
                    };

                    // Every status row is stamped as executed now by the current user, because the
                    // adjustment passes through all of its steps in one go.
                    status.EXECUTE_BY = _user.UserID;
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    CommonMethod.AutoFillModelData(status, _unity);
                    _repo.Insert(status);
                }
            }
        }
        /// <summary>
        /// 确认调整单
        /// </summary>
        void ConfirmInvAdj(inv_adj adjModel, List<inv_adj_detail> detailList)
        {
            // Each line gets a new ROW_VERSION and the Confirmed status. Then an inventory
            // transaction record is written and the inventory procedure is called with the line's
            // DIFF_QTY, which is negative for a loss.
            foreach (var detail in detailList)
            {
                detail.ROW_VERSION = Guid.NewGuid().ToString();
                detail.ADJ_STATUS_SC = InvAdjStatus.Confirmed;
                _repo.Update<inv_adj_detail>(detail);

                _invTransRecord.SaveAdjInvTrans(_unity, _unitOfWork, detail, decimal.Zero, null);
                _invTransRecord.ExecuteSpInventory(_unitOfWork, detail, "inv_adj_detail", "N", InvOperationType.Adj, CommonMethod.GetDecValue(detail.DIFF_QTY));
            }

            // The header is confirmed only after all its lines, and is stamped with the current
            // user and time.
            adjModel.ADJ_STATUS_SC = InvAdjStatus.Confirmed;
            adjModel.ADJ_CONFIRM_BY = _user.UserID;
            adjModel.ADJ_CONFIRM_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(adjModel, _unity);
            _repo.Update<inv_adj>(adjModel);

            _invcommonMethod.InventoryOperation(adjModel.ADJ_ID, OperationType.ADJUSTMENT, C.R("VAS_000002"), C.R("VAS_000220"), C.R("VAS_000221"));
        }
        /// <summary>
        /// 复核调整单
        /// </summary>
        void ReviewedInvAdj(inv_adj adjModel)
        {
            // Marks the adjustment as reviewed by the current user; ProduceScrapInvAdj calls this
            // right before ConfirmInvAdj.
            adjModel.IS_REVIEWED = "Y";
            adjModel.REVIEWED_BY = _user.UserID;
            adjModel.REVIEWED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(adjModel, _unity);
            _repo.Update<inv_adj>(adjModel);

            _invcommonMethod.InventoryOperation(adjModel.ADJ_ID, OperationType.ADJUSTMENT, C.R("VAS_000002"), C.R("VAS_000220"), C.R("VAS_000222"));
        }
        /// <summary>
        /// ① 生成库存调整单
        /// </summary>
        inv_adj SaveInvAdj(produce_scrap order, List<produce_scrap_loss_detail> lossDetailList)
        {
            // The owner comes from the first loss line, so an order with no loss lines fails here.
            // EXTERNAL_MOVE_ID points back to the scrap order, and the reason is "Scrap".
            inv_adj adjModel = new inv_adj()
            {
                ADJ_ID = _nextNumGenProvide.GetNextNum("INV_ADJ"),
                OWNER_ID = lossDetailList.First().OWNER_ID,
                ADJ_REASON_SC = "Scrap", //库调原因为报废
                EXTERNAL_MOVE_ID = order.PRODUCE_SCRAP_ID,
                ADJ_DATE = DateTime.Now,
                IS_REVIEWED = "N",
                IS_EDI_SYNC_FLG = "N",
                ADJ_STATUS_SC = CommonStatus.New
            };
            CommonMethod.AutoFillModelData(adjModel, _unity);
            _repo.Insert<inv_adj>(adjModel);
            _invcommonMethod.InventoryOperation(adjModel.ADJ_ID, OperationType.ADJUSTMENT, C.R("VAS_000002"), C.R("VAS_000220"), C.R("VAS_000223"));
            return adjModel;
        }

        /// <summary>
        /// ② 生成库存调整单明细
        /// </summary>
        List<inv_adj_detail> SaveInvAdjDetail(produce_scrap order, List<produce_scrap_loss_detail> lossDetailList, inv_adj invAdj)
        {
            // Multiplying by -1 turns a loss quantity into a stock decrease.
            const int reduceSigin = -1; //销单标记

            List<inv_adj_detail> dtoList = new List<inv_adj_detail>();

            // The stock check runs before the try below, so its errors reach the caller unwrapped,
            // and no line is written if any group is short.
            CheckLossDetailInv(lossDetailList);
            try
            {
                decimal lineId = 0;
                foreach (var detailItem in lossDetailList)
                {
                    // Lines with zero loss produce no adjustment line.
                    if (detailItem.LOSS_QTY != 0)
                    {
                        string lpnId = string.Empty;
                        string caseId = string.Empty;

                        inv_adj_detail adjDetail = null;
                        // Empty LPN and case ids are stored as "N/A" in inventory, so the lookup
                        // maps them the same way.
                        lpnId = string.IsNullOrEmpty(detailItem.LPN_ID) ? "N/A" : detailItem.LPN_ID;
                        caseId = string.IsNullOrEmpty(detailItem.CASE_ID) ? "N/A" : detailItem.CASE_ID;

                        // First throws if no inventory row matches; inside the try, that becomes a
                        // BusinessException naming the order.
                        var inventoryItem = _repo.GetByQuery<vinventory>(q => q.OWNER_ID == detailItem.OWNER_ID && q.SKU_ID == detailItem.SKU_ID && q.LOC == detailItem.LOC && q.LPN_ID == lpnId && q.CASE_ID == caseId && q.LOT == detailItem.LOT).First();
                        adjDetail = new inv_adj_detail();
                        WmsAutoMapper.Mapper.Map(inventoryItem, adjDetail);
                        adjDetail.ADJ_ID = invAdj.ADJ_ID;
                        adjDetail.LINE_ID = ++lineId;
                        // For INV_QTY 10 and LOSS_QTY 3, GetDecPlus receives 10 and -3, and
                        // DIFF_QTY becomes -3. AVAELABEL_QTY keeps the inventory's available
                        // quantity.
                        adjDetail.ADJ_QTY = CommonMethod.GetDecPlus(inventoryItem.INV_QTY, reduceSigin * detailItem.LOSS_QTY);
                        adjDetail.DIFF_QTY = CommonMethod.GetDecValue(reduceSigin * detailItem.LOSS_QTY);
                        adjDetail.AVAELABEL_QTY = inventoryItem.AVAILABLE_QTY;

                        adjDetail.ADJ_STATUS_SC = CommonStatus.New;
                        CommonMethod.AutoFillModelData(adjDetail, _unity);
                        _repo.Insert<inv_adj_detail>(adjDetail);
                        dtoList.Add(adjDetail);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the loop becomes a BusinessException carrying the order id
                // and the original message.
                throw new BusinessException(string.Format(C.R("VAS_000224"), order.PRODUCE_SCRAP_ID, ex.Message));
            }

            _invcommonMethod.InventoryOperation(invAdj.ADJ_ID, OperationType.ADJUSTMENT, C.R("VAS_000002"), C.R("VAS_000220"), C.R("VAS_000225"));

            return dtoList;
        }
        /// <summary>
        /// 确认创建损耗出库单: turns the order's loss lines into a stock adjustment that is created,
        /// reviewed and confirmed at once (①, ② above, then its status rows); returns its id.
        /// </summary>
        string ProduceScrapInvAdj(produce_scrap order)
        {
            // Loss lines are read from the database, so the quantities saved through
            // SaveLossDetail are the ones that get scrapped.
            var lossDetailList = _repo.GetByQuery<produce_scrap_loss_detail>(p => p.PRODUCE_SCRAP_ID == order.PRODUCE_SCRAP_ID);
            inv_adj adjModel = SaveInvAdj(order, lossDetailList);
            List<inv_adj_detail> detailList = SaveInvAdjDetail(order, lossDetailList, adjModel);
            SaveInvAdjStatus(adjModel);
            ReviewedInvAdj(adjModel);
            ConfirmInvAdj(adjModel, detailList);
            return adjModel.ADJ_ID;
        }
        /// <summary>
        /// Rejects a loss that stock cannot cover. Lines are grouped by owner, SKU, LPN, case,
        /// location and lot, so several lines on the same stock are summed before being compared
        /// with the available quantity.
        /// </summary>
        void CheckLossDetailInv(List<produce_scrap_loss_detail> lossDetailList)
        {
            const int reduceSigin = -1; //销单标记
            var groupDetailList = lossDetailList.GroupBy(p => new
            {
                p.OWNER_ID,
                p.SKU_ID,
                p.LPN_ID,
                p.CASE_ID,
                p.LOC,
                p.LOT
            }).ToDictionary(p => p.Key, p => p.ToList()); //归集，找到可用量

            foreach (var detailGrp in groupDetailList)
            {
                string lpnId = string.Empty;
                string caseId = string.Empty;
                lpnId = string.IsNullOrEmpty(detailGrp.Key.LPN_ID) ? "N/A" : detailGrp.Key.LPN_ID;
                caseId = string.IsNullOrEmpty(detailGrp.Key.CASE_ID) ? "N/A" : detailGrp.Key.CASE_ID;

                vinventory inventoryItem = _repo.GetByQuery<vinventory>(q => q.OWNER_ID == detailGrp.Key.OWNER_ID && q.SKU_ID == detailGrp.Key.SKU_ID && q.LOC == detailGrp.Key.LOC && q.LPN_ID == lpnId && q.CASE_ID == caseId && q.LOT == detailGrp.Key.LOT).FirstOrDefault();
                // A group with no matching inventory row throws, which stops the confirmation.
                if (inventoryItem == null)
                {
                    throw new Exception(string.Format(C.R("VAS_000226"), detailGrp.Key.OWNER_ID, detailGrp.Key.SKU_ID, detailGrp.Key.LPN_ID, detailGrp.Key.CASE_ID, detailGrp.Key.LOC, detailGrp.Key.LOT));
                }

                var diffQty = reduceSigin * detailGrp.Value.Sum(p => p.LOSS_QTY);
                var avaEble = inventoryItem.AVAILABLE_QTY;
                // Only decreases are checked. For example, two lines losing 2 and 3 on one
                // location with 4 available give -5; its size, 5, exceeds 4, so the check throws.
                if (diffQty < 0 && Math.Abs(diffQty.Value) > avaEble)
                {
                    throw new Exception(string.Format(C.R("VAS_000227"), detailGrp.Key.OWNER_ID, detailGrp.Key.SKU_ID, detailGrp.Key.LPN_ID, detailGrp.Key.CASE_ID, detailGrp.Key.LOC, detailGrp.Key.LOT, detailGrp.Value.Sum(p => p.LOSS_QTY), avaEble));
                }
            }
        }
        #endregion

        /// <summary>
        /// Throws a BusinessException when the order is missing or its status differs from the one
        /// the caller requires. The message names the required status, and a status name exists
        /// only for 10, 20 and 30.
        /// </summary>
        void CheckOrderStatus(produce_scrap order, int status)
        {
            if (order == null)
            {
                // The order is null here, so the id placeholder in the message is filled with
                // nothing.
                throw new BusinessException(string.Format(C.R("VAS_000228"), order?.PRODUCE_SCRAP_ID));
            }

            Dictionary<int, string> statusName = new Dictionary<int, string>()
            {
                {10, C.R("VAS_000229") },
                {20, C.R("VAS_000230") },
                {30, C.R("VAS_000231") },
            };
            if (order.PRODUCE_SCRAP_STATUS_SC != status)
            {
                throw new BusinessException(string.Format(C.R("VAS_000232"), order.PRODUCE_SCRAP_ID, statusName[status]));
            }
        }
        #endregion

        #region 专用界面保存
        /// <summary>
        /// Saves one loss line's edits while the order is New and recomputes REMAIN_QTY. It always
        /// returns an empty string; errors reach the caller as exceptions.
        /// </summary>
        public string SaveLossDetail(ProduceScrapLossDetailEditDTO lossDetailDto)
        {
            Commit(() =>
            {
                produce_scrap order = GetOrderById(lossDetailDto.PRODUCE_SCRAP_ID);
                CheckOrderStatus(order, ProduceScrapStatus.New);

                // The line must already exist; loss lines are only created by SaveProduceScrap.
                CheckLossDetail(lossDetailDto);
                produce_scrap_loss_detail detailModel = _repo.GetByID<produce_scrap_loss_detail>(lossDetailDto.PRODUCE_SCRAP_ID, lossDetailDto.LINE_ID);
                WmsAutoMapper.Mapper.Map(lossDetailDto, detailModel);
                // For example, PICKED_QTY 5 and LOSS_QTY 2 leave a REMAIN_QTY of 3.
                detailModel.REMAIN_QTY = detailModel.PICKED_QTY - detailModel.LOSS_QTY;
                CommonMethod.AutoFillModelData(detailModel, _unity);
                CommonMethod.ConvertNULL(detailModel);
                _repo.Update<produce_scrap_loss_detail>(detailModel);
                _invcommonMethod.InventoryOperation(lossDetailDto.PRODUCE_SCRAP_ID, OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000234"), C.R("VAS_000235"));

            });
            return string.Empty;
        }

        /// <summary>
        /// Adds or updates one reject line of a New order in a single transaction and logs the
        /// change; always returns an empty string.
        /// </summary>
        public string SaveRejectsDetail(ProduceScrapRejectsEditDTO rejectsDetailDto)
        {
            Commit(() =>
            {
                produce_scrap order = GetOrderById(rejectsDetailDto.PRODUCE_SCRAP_ID);
                CheckOrderStatus(order, ProduceScrapStatus.New);

                var detailList = _repo.GetByQuery<produce_scrap_rejects>(p => p.PRODUCE_SCRAP_ID == order.PRODUCE_SCRAP_ID);
                int maxLine = detailList == null || detailList.Count == 0 ? 0 : detailList.FirstOrDefault(x => x.LINE_ID == detailList.Max(xx => xx.LINE_ID)).LINE_ID;

                maxLine++;
                // A LINE_ID of 0 means a new line and takes the next number (6 in the example
                // above). A nonzero id updates that line, or inserts a line under that id if none
                // exists.
                rejectsDetailDto.LINE_ID = rejectsDetailDto.LINE_ID == 0 ? maxLine : rejectsDetailDto.LINE_ID;
                produce_scrap_rejects detailModel = _repo.GetByID<produce_scrap_rejects>(rejectsDetailDto.PRODUCE_SCRAP_ID, rejectsDetailDto.LINE_ID);
                if (detailModel == null)
                {
                    detailModel = new produce_scrap_rejects();
                    WmsAutoMapper.Mapper.Map(rejectsDetailDto, detailModel);
                    CommonMethod.AutoFillModelData(detailModel, _unity);
                    CommonMethod.ConvertNULL(detailModel);
                    _repo.Insert<produce_scrap_rejects>(detailModel);
                }
                else
                {
                    produce_scrap_rejects oldDetail = _repo.GetByID<produce_scrap_rejects>(rejectsDetailDto.PRODUCE_SCRAP_ID, rejectsDetailDto.LINE_ID);
                    if (oldDetail == null)
                    {
                        throw new BusinessException(string.Format(C.R("VAS_000236"), rejectsDetailDto.PRODUCE_SCRAP_ID, rejectsDetailDto.LINE_ID));
                    }

                    WmsAutoMapper.Mapper.Map(rejectsDetailDto, oldDetail);
                    CommonMethod.AutoFillModelData(oldDetail, _unity);
                    CommonMethod.ConvertNULL(oldDetail);
                    _repo.Update<produce_scrap_rejects>(oldDetail);
                }
                _invcommonMethod.InventoryOperation(rejectsDetailDto.PRODUCE_SCRAP_ID, OperationType.ProduceScrap, C.R("VAS_000002"), C.R("VAS_000237"), C.R("VAS_000238"));
            });
            return string.Empty;
        }
        /// <summary>
        /// 删除报损子单
        /// </summary>
        public List<SyncResult> DeleteRejectsDetail(string id, List<decimal> lineIds)
        {
            // Only a New order's reject lines can be deleted; each line is deleted and reported on
            // its own.
            List<SyncResult> result = new List<SyncResult>();
            // The order check is repeated for each line inside that line's own transaction.
            foreach (var lineId in lineIds)
            {
                try
                {
                    Commit(() =>
                    {
                        produce_scrap order = GetOrderById(id);
                        CheckOrderStatus(order, ProduceScrapStatus.New);
                        _repo.Delete<produce_scrap_rejects>(id, lineId);
                    });
                    // Each result carries the order id rather than the line id, so results line up
                    // with lineIds by position.
                    result.Add(new SyncResult() { DATA_ID = id, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        void CheckLossDetail(ProduceScrapLossDetailEditDTO lossDetailDto)
        {
            if (lossDetailDto == null)
            {
                // The DTO is null here, so both placeholders in the message are filled with
                // nothing.
                throw new BusinessException(string.Format(C.R("VAS_000239"), lossDetailDto?.PRODUCE_SCRAP_ID, lossDetailDto?.LINE_ID));
            }

            produce_scrap_loss_detail lossDetail = _repo.GetByID<produce_scrap_loss_detail>(lossDetailDto.PRODUCE_SCRAP_ID, lossDetailDto.LINE_ID);
            if (lossDetail == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000240"), lossDetailDto.PRODUCE_SCRAP_ID, lossDetailDto.LINE_ID));
            }
        }
        #endregion

        #region 提交
        /// <summary>
        /// Runs the action in a new transaction on the unit of work's context. The unit of work is
        /// committed before the transaction; on any exception the transaction is rolled back and
        /// the exception is rethrown to the caller.
        /// </summary>
        void Commit(Action action)
        {
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    action.Invoke();
                    // Tracked changes are saved while the transaction is still open, so the
                    // rollback below can still undo them.
                    _unitOfWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }

        /// <summary>
        /// Behaves like Commit, but returns the error as a message (empty on success) instead of
        /// throwing.
        /// </summary>
        void Commit(Action action, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                Commit(action);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }
        #endregion

        /// <summary>
        /// Saves imported scrap orders one at a time, each in its own SaveProduceScrap transaction,
        /// and returns the failures. Earlier successes stay saved when a later item fails.
        /// </summary>
        public List<object> SaveImportProduceScrapInfo(string id, string operation, List<object> productScrapList)
        {
            List<object> failList = new List<object>();
            foreach (var item in productScrapList)
            {
                try
                {
                    // An item that is not a ProduceScrapEditDTO becomes null and fails in
                    // CheckOrder, which puts it in the fail list.
                    ProduceScrapEditDTO newRecord = item as ProduceScrapEditDTO;

                    CheckOrder(newRecord);

                    production_line line = _repo.GetByID<production_line>(newRecord.PRODUCE_LINE_ID);
                    if (line == null)
                    {
                        throw new BusinessException(string.Format(C.R("VAS_000241"), line?.PRODUCTION_LINE_NAME));
                    }

                    // The order's production location is taken from its production line before
                    // saving.
                    newRecord.PRODUCE_LOC = line.PRODUCTION_LOC;

                    // SaveProduceScrap validates the record again and assigns a number to new
                    // orders.
                    SaveProduceScrap(newRecord);
                }
                catch (Exception ex)
                {
                    // Each failure is stored as a two-element list: the original item and the
                    // error message.
                    failList.Add(new List<object>() { item, ex.Message });
                }

            }

            return failList;
        }
    }
}
