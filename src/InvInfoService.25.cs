/*
 * Fills stock-up and requisition quantities on SKU stock query rows and saves inventory adjustment
 * headers, with a few helpers for event logging and option setting. VInvSkuStock reads open
 * shipping and production stock-up lines for the rows' owners and SKUs, reduces shipping
 * quantities by matching pick allocations, then sums per row. SaveInvAdj either updates an
 * existing adjustment or creates one with a generated number and its status rows. It also writes
 * user-defined field data, an event log and an operation log, and finishes with one commit on the
 * chosen unit of work.
 */
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO;
using MySqlConnector;
using Nest;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Db;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Models.Options;
using Quantum.FrameWorkCore.EFEx.Models.Queries;
using Quantum.FrameWorkCore.EFEx.Models.Result;
using Quantum.FrameWorkCore.ElasticSearch;
using Quantum.FrameWorkCore.ElasticSearch.Models.DTO;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.ExeclEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Form;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.OMS;
using SCM.WMS7.DTO.UDF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Job;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.UDF;
using Quantum.Applications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Writes three quantities onto each row of the list in place and returns nothing. The
        /// rows' owner and SKU sets bound both database queries.
        /// </summary>
        public void VInvSkuStock(List<VInvSkuQueryDTO> list)
        {
            var ownerIds = list.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuids = list.Select(s => s.SKU_ID).Distinct().ToList();
            // Only lines in status New or Part, with some quantity not yet picked, count as open
            // demand.
            int[] status = { (int)ShippingStockupStatus.New, (int)ShippingStockupStatus.Part }; 
            var stockupdetail = _repo.GetByQuery<shipping_stockup_detail>(p => ownerIds.Contains(p.OWNER_ID) &&
            skuids.Contains(p.SKU_ID) &&
            status.Contains(p.STOCKUP_STATUS_SC) &&
            (p.STOCKUP_QTY - p.PICKED_QTY) > 0);
            var stockdetail = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(stockupdetail);
            // Picks are filtered by order ids and line ids as two separate sets, so a loaded pick
            // may pair one line's order with another's line id. The per-line filter below narrows
            // to the exact order, line and location.
            var osiids = stockdetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var osilineids = stockdetail.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var pickdetail = _repo.GetByQuery<shipping_pick_detail>(p => osiids.Contains(p.SHIPPING_ORDER_ID) && osilineids.Contains(p.ORDER_LINE_ID));
            var sopickdetail = WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(pickdetail);
            if (sopickdetail.Count > 0)
            {
                // This dictionary lives across the whole loop and is keyed by order, line and
                // location. Stock-up lines sharing a key therefore draw on the same pick total
                // instead of each starting afresh.
                var deducted = new Dictionary<string, decimal>();
                foreach (var osiitem in stockdetail)
                {
                    var temppickitem = sopickdetail.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID && w.LOC == osiitem.LOC);
                    // The count check skips stock-up lines with no matching pick, leaving their
                    // quantity as loaded.
                    if (temppickitem != null && temppickitem.ToList().Count > 0)
                    {
                        // Reserved quantity for a stock-up line is reduced by what is left of the total
                        // already allocated on picks for the same order, order line and location, so
                        // allocated stock is not counted twice.
                        osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID + "|" + osiitem.LOC, osiitem.STOCKUP_QTY, temppickitem.Sum(s => s.ALLOCATED_QTY));
                    }
                }
            }
            var productionStockups = _repo.GetByQuery<production_stockup_detail>(p => ownerIds.Contains(p.OWNER_ID) &&
                skuids.Contains(p.SKU_ID) &&
                status.Contains(p.STOCKUP_STATUS_SC) &&
                (p.STOCKUP_QTY - p.PICKED_QTY > 0));

            // 计算库存
            list.ForEach(ICS =>
            {
                // This sum filters on SKU and OWNER_ID, like the production sum below, so only
                // stock-up lines of the same owner are included.
                ICS.STOCKUP_QTY = stockdetail.Where(w => ICS.SKU_ID == w.SKU_ID && ICS.OWNER_ID == w.OWNER_ID).Sum(p => p.STOCKUP_QTY - p.PICKED_QTY);
                // Plan quantity sums the possibly reduced STOCKUP_QTY without subtracting
                // PICKED_QTY. For example, two lines with STOCKUP_QTY 5 and 7 and PICKED_QTY 2 and
                // 0 give STOCKUP_QTY 10 and SO_PLAN_QTY 12.
                ICS.SO_PLAN_QTY = stockdetail.Where(w => ICS.SKU_ID == w.SKU_ID && ICS.OWNER_ID == w.OWNER_ID).Sum(p => p.STOCKUP_QTY);
                // Production requisition uses the entities as loaded, with no deduction for picks.
                ICS.PRODUCTION_REQUISITION_QTY = productionStockups.Where(p=>p.SKU_ID==ICS.SKU_ID && p.OWNER_ID==ICS.OWNER_ID).Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
            });
        }
        /// <summary>
        /// Records an unhold event carrying the serialized DTO. The user and session are read here,
        /// outside the task body, and passed in, while the warehouse is taken from the task's own
        /// scope.
        /// </summary>
        private void SendUnHoldMessage(InvHoldEditDTO invHoldEditDTO)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            ScopedTask.Run(taskUnity => {
                MessageTool.SaveEventLog(nameof(WmsWorkContext.WMS), C.R("库存解冻"), JsonConvert.JsonSerializer(invHoldEditDTO), user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
            });
        }

        public bool isUpdateCountDetailLotByImportLot { get; set; }

        /// <summary>
        /// 是否允许盘点重复
        /// </summary>
        public bool IsAllowInvCountDuplcate { get; set; }

        /// <summary>
        /// Stores the options in a class field for use by other members of this class.
        /// </summary>
        public void SetInvAdjOptions(InvAdjOptions invAdjOptions)
        {
            this.invAdjOptions = invAdjOptions;
        }

        /// <summary>
        /// Updates the adjustment when ADJ_ID is set and creates it otherwise. When no unit of work
        /// is passed, the class's own _punitOfWork is used for the UDF save and the final commit.
        /// </summary>
        public void SaveInvAdj(InvAdjEditDTO invAdjDTO, UnitOfWork<scmwmsContext> _unitofWork = null, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            if (_unitofWork == null)
            {
                _unitofWork = _punitOfWork;
            }

            // A blank or whitespace SKU owner falls back to the order owner before mapping, so
            // both branches store it.
            invAdjDTO.SKU_OWNER_ID = string.IsNullOrWhiteSpace(invAdjDTO.SKU_OWNER_ID) ? invAdjDTO.OWNER_ID : invAdjDTO.SKU_OWNER_ID;

            if (!string.IsNullOrEmpty(invAdjDTO.ADJ_ID))
            {
                // DTO values are mapped onto the loaded entity, then the audit fields and the SKU
                // class count are refreshed from the adjustment's lines.
                var inv_adj = _inv_adjRepository.GetByID(invAdjDTO.ADJ_ID);

                WmsAutoMapper.Mapper.Map(invAdjDTO, inv_adj);
                inv_adj.UPDATED_BY = user.UserID;
                inv_adj.UPDATED_DATE = DateTime.Now;
                inv_adj.TOTAL_SKU_CLASS_COUNT = GetTOTAL_SKU_CLASS_COUNT(invAdjDTO.ADJ_ID);
                this._inv_adjRepository.Update(inv_adj);


                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog(nameof(WmsWorkContext.WMS), C.R("库存调整编辑"), JsonConvert.JsonSerializer(invAdjDTO), user, userssid, null, null, null, null, wh);

                });

                // UDF data receives the data context of the same unit of work that is committed at
                // the end of this method.
                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(inv_adj, invAdjDTO, pubunity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);

                operationLog.Log(new OperationInfo()
                {
                    BussnessId = invAdjDTO.ADJ_ID,
                    Operation = Operation.Edit,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success,
                });

            }
            else
            {
                invAdjDTO.ADJ_STATUS_SC = CommonStatus.New;
                var inv_adj = new inv_adj();
                // The number is generated before mapping so the new id reaches the entity, the
                // status rows and both logs.
                invAdjDTO.ADJ_ID = _nextNumberGenService.GenNextNumStr("INV_ADJ", wh);//自动生成号
                WmsAutoMapper.Mapper.Map(invAdjDTO, inv_adj);
                this.AutoFillModelData(inv_adj, true);
                this._inv_adjRepository.Insert(inv_adj);

                //插入状态明细

                foreach (var field in typeof(DTO.Enum.InvAdjStatus).GetFields())
                {
                    if (!field.Name.Contains("Part"))
                    {
                        var codeDetail = new sys_code_detail();
                        codeDetail = _sys_code_detailRepository.GetByID("AdjStatus", field.GetValue(field).ToString());
                        // STATUS parses SYS_CODE as an integer, so a non-numeric code throws here
                        // and stops the save before commit.
                        var model = new inv_adj_status
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            WH_ID = invAdjDTO.WH_ID,
                            ORDER_ID = invAdjDTO.ADJ_ID,
                            STATUS = int.Parse(codeDetail.SYS_CODE),
                            STATUS_NAME = codeDetail.SYS_CODE_DESCR_CH,
                            SEQ_NO = codeDetail.SEQ_NO,
                        };
                        // Status code "10" is recorded as already executed by the current user,
                        // with begin and end set to the same moment.
                        if (codeDetail.SYS_CODE == "10")
                        {
                            //如果是新建状态，默认已经执行该状态
                            model.EXECUTE_BY = user.UserID;
                            model.EXECUTE_B_DATE = DateTime.Now;
                            model.EXECUTE_E_DATE = DateTime.Now;
                        }
                        this.AutoFillModelData(model, true);
                        this._inv_adj_statusRepository.Insert(model);
                    }
                }
                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog(nameof(WmsWorkContext.WMS), C.R("库存调整新增"), JsonConvert.JsonSerializer(invAdjDTO), user, userssid, null, null, null, null, wh);
                });

                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(inv_adj, invAdjDTO, pubunity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);

                operationLog.Log(new OperationInfo()
                {
                    BussnessId = invAdjDTO.ADJ_ID,
                    Operation = Operation.New,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });
            }

            // Both branches reach this single commit on the chosen unit of work.
            _unitofWork.Commit();
        }
    }
}
