/*
 * Maintains outbound order settings. It saves lot-attribute constraint rows for a shipping order
 * detail line, adds or updates equipment rows for a shipping order, and pushes a zone change down
 * to every detail line of an order. It also stores process-flow settings for a comma-separated
 * list of shipping orders. Most methods get their repositories and services from the
 * IWmsWorkContext passed in. SaveShippingProcess hands a private copy of the settings for each
 * order to SaveFlowInfo through a thread-limited task helper, then folds the returned SyncResult
 * rows into one message string. It writes operation log entries only when no row failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using System.ServiceModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ExpressionOperation;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CommonModels;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Request.Other;
using SCM.WMS7.DTO.Request;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库配置管理
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 保存 货物属性 约束条件到数据库表里
        /// </summary>
        /// <param name="detail"></param>
       public void SaveLotAttrConstraint(ShippingOrderDetailEditDTO detail, IWmsWorkContext unity)
        {
            // The constraint service both builds the constraint id and owns deleting and creating
            // its detail rows.
            IConstraintService _consSvr = unity.Resolve<IConstraintService>();

            // The id is built from the "OUT-LOT" prefix, the order id and the detail line id, so
            // each detail line has its own constraint set and saving again targets the same id.
            var constraintId = _consSvr.GenerateConstraintId("OUT-LOT", detail.SHIPPING_ORDER_ID, detail.LINE_ID);

            //清空之前的数据库中的约束条件
            _consSvr.DeleteDetails(constraintId);

            // Old rows are deleted before this check, so a null or empty list clears the line's
            // constraints and leaves LOTATTR_CONSTRAINT_ID unset.
            if (detail.LotAttrConstraintDetails == null || !detail.LotAttrConstraintDetails.Any())
            {
                return;
            }

            //新增约束条件
            var crud = unity.Resolve<CrudRepositoryBase>();

            // Only the in-memory detail gets the link here; the caller must persist the detail for
            // it to be stored.
            detail.LOTATTR_CONSTRAINT_ID = constraintId;

            List<constraints_detail> constdetail = crud.GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == constraintId);

            // If rows still exist under this id, numbering continues after their highest LINE_ID.
            // With none, three incoming rows get 1, 2 and 3.
            decimal lineId = constdetail.Any() ? constdetail.Max(n => n.LINE_ID) : decimal.Zero;

            detail.LotAttrConstraintDetails.ForEach(d =>
            {
                    // The counter is raised before it is assigned, so the first new row gets max +
                    // 1 and never reuses an existing number.
                    lineId = lineId + decimal.One;

                    d.CONSTRAINT_ID = constraintId;
                    // These fixed values overwrite whatever the caller put on each row, so every
                    // stored lot constraint has the same entity, mask, combiner and sign.
                    d.CONSTRAINT_ENTITY = "SHIPPING_ORDER_DETAIL";
                    d.CONSTRAINT_INFO_ENTITY = "LOT";
                    d.CONSTRAINT_ATTR_MASK = "0001";
                    d.CONSTRAINT_ATTR_OR = "AND";
                    d.CONSTRAINT_ATTR_SIGN = ">";
                    d.LINE_ID = lineId;
            });

            // Rows are created with the line numbers and ids assigned above.
            _consSvr.CreateDetails(detail.LotAttrConstraintDetails);
        }

        /// <summary>
        /// If any stockup detail row exists for the order, a BusinessException is raised. A count
        /// of zero lets the caller continue.
        /// </summary>
        private void CheckOrderStockupStatus(shipping_order shippingOrdermodel, IWmsWorkContext unity)
        {
            int count = unity.Resolve<CrudRepository<shipping_stockup_detail>>().GetQueryableByQuery(n => n.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID)
            .Count();
            if (count > 0)
            {
                throw new BusinessException(C.R("OutboundInfoService_000048"));
            }
        }

        /// <summary>
        /// Upserts equipment rows by EQUIPMENT_NO and returns a list of [dto, message] pairs for
        /// rejected items. New rows are not saved here: they go into the given unit of work's DbSet
        /// unless isBatch is set, and are copied into equipmentdetails when that list is supplied.
        /// Committing is left to the caller.
        /// </summary>
        public List<object> SaveEquipmentDetail(string operation, List<object> objectList, shipping_order shippingOrdermodel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, List<shipping_equipment_detail> equipmentdetails = null, bool isBatch = false)
        {
            var _sOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();

            var _sEquipmentRepository = unity.Resolve<CrudRepository<shipping_equipment_detail>>();

            var cache = CacheManager.GetCache();

            var user = UserContext.GetLoginUser();

            List<object> list = new List<object>();

            // When no order model is passed, the order id comes from the first object, so
            // objectList must then have a ShippingEquipmentDetailEditDTO at index 0.
            string shippingorderid = shippingOrdermodel == null ? (objectList[0] as ShippingEquipmentDetailEditDTO).SHIPPING_ORDER_ID : shippingOrdermodel.SHIPPING_ORDER_ID;
            decimal maxLineId = decimal.Zero;

            if (shippingOrdermodel == null)
            {
                shippingOrdermodel = _sOrderRepository.GetByID(shippingorderid);
            }

            List<shipping_equipment_detail> Querylist = _sEquipmentRepository.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingorderid);
            // This is the highest existing LINE_ID for the order, or zero when it has no equipment
            // rows yet.
            maxLineId = (Querylist == null || Querylist.Count == 0) ? decimal.Zero : Querylist.FirstOrDefault(x => x.LINE_ID == Querylist.Max(xx => xx.LINE_ID)).LINE_ID;

            var shippingequipmentdetailList = new List<shipping_equipment_detail>();


            for (int i = 0; i < objectList.Count; i++)
            {
                var model = objectList[i] as ShippingEquipmentDetailEditDTO;

                // Every item takes the order's warehouse and is reset to New, whether it is
                // inserted or updated.
                model.WH_ID = shippingOrdermodel.WH_ID;
                model.EQIPMENT_STATUS = ReceiptStatus.New.ToString();

                // Matching is against the rows loaded before the loop, by equipment number only.
                var querysingle = Querylist.FirstOrDefault(f => f.EQUIPMENT_NO == model.EQUIPMENT_NO);

                //判断是否存在设备号
                if (querysingle == null)
                {
                    // The counter rises for each new item even when the DTO brings its own
                    // LINE_ID. With an existing max of 3, two new items with LINE_ID 0 get 4 and
                    // 5.
                    maxLineId += decimal.One;

                    model.LINE_ID = model.LINE_ID == decimal.Zero ? maxLineId : model.LINE_ID;

                    querysingle = new shipping_equipment_detail();
                    WmsAutoMapper.Mapper.Map(model, querysingle);

                    this.AutoFillModelData(querysingle);

                    CommonMethod.ConvertNULL(querysingle);

                    // Format "N" yields 32 hex digits without hyphens.
                    querysingle.GUID = Guid.NewGuid().ToString("N");
                    shippingequipmentdetailList.Add(querysingle);
                }
                else
                {
                    // Only rows still in New status may be overwritten. Others are reported back
                    // with a message and skipped.
                    if (querysingle.EQIPMENT_STATUS != ReceiptStatus.New.ToString())
                    {
                        list.Add(new List<object>() { model, C.R("OutboundInfoService_000049") });
                        continue;
                    }

                    WmsAutoMapper.Mapper.Map(model, querysingle);

                    this.AutoFillModelData(querysingle);

                    CommonMethod.ConvertNULL(querysingle);

                    // Existing rows are updated through the repository, while new ones are only
                    // collected in the list.
                    _sEquipmentRepository.Update(querysingle);
                }
            }

            // One operation log entry is written per call, for the first item's order, even when
            // some items were rejected. It is skipped if the first item is not the DTO type.
            var firstObj = objectList.FirstOrDefault() as ShippingEquipmentDetailEditDTO;

            OutboundCommonMethod outmethod = new OutboundCommonMethod(unity);
            if (firstObj != null)
            {
                outmethod.ShippingOrderOperationNew(firstObj.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000032", string.Empty, "OutboundInfoService_000050", unity, _unitofWork);
            }

            if (shippingequipmentdetailList.Count > 0)
            {
                // With isBatch true the new rows are not added to the context, so they reach the
                // caller only through equipmentdetails.
                if (!isBatch)
                {
                    _unitofWork.DataContext.shipping_equipment_detail.AddRange(shippingequipmentdetailList);
                }

                if (equipmentdetails != null)
                {
                    equipmentdetails.AddRange(shippingequipmentdetailList);
                }
            }

            // An empty list means every item was inserted or updated.
            return list;
        }

        /// <summary>
        /// 当修改主单表头库区时，对明细表头做出相应的变更
        /// </summary>
        /// <param name="ShippingOrderId"></param>
        /// <param name="zoneid"></param>
        /// <param name="unity"></param>
        public void UpdateShippingOrderDetailQueryDTO(string ShippingOrderId, string zoneid, IWmsWorkContext unity)
        {
            // The unit of work is resolved from the context, so it matches the repository used
            // below.
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var sOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();


            // Every detail line of the order gets the new zone, whatever zone it had before.
            var listDetail = sOrderDetailRepository.GetByQuery(x => x.SHIPPING_ORDER_ID == ShippingOrderId).ToList();

            // Each line is committed through the unit of work inside one database transaction. If
            // an exception escapes the loop, the transaction is disposed without Commit and EF
            // Core rolls all lines back.
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                foreach (var detail in listDetail)
                {
                    detail.ZONE_ID = zoneid;

                    sOrderDetailRepository.Update(detail);

                    CommonMethod.AutoFillModelData(detail, unity);

                    _unitofWork.Commit(true);
                }
                // Only this commit makes the per-line saves final.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns an empty string on full success, otherwise a message that joins the error texts.
        /// </summary>
        public string SaveShippingProcess(ShippingProcessEditDTO SpDto, string shippingorderids)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            var loginInfo = UserContext.GetLoginUser();
            var sessionID = UserContext.GetUserSessionID();

            //没有并发配置项;
            var datalistArr = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            try
            {
                List<SaveDelegate> saveDelegatelist = new List<SaveDelegate>();
                List<object> datalistObj = new List<object>();
                List<IAsyncResult> asyncResultList = new List<IAsyncResult>();

                foreach (var d in datalistArr)
                {
                    var saveDelegate = new SaveDelegate(SaveFlowInfo);

                    // Each order gets its own mapped copy of SpDto so parallel workers never share
                    // one DTO instance.
                    datalistObj.Add(new Dictionary<string, ShippingProcessEditDTO>() {
                        {  d, WmsAutoMapper.Mapper.Map<ShippingProcessEditDTO,ShippingProcessEditDTO>(SpDto) }
                    });
                    saveDelegatelist.Add(saveDelegate);
                }

                // SaveFlowInfo receives a list of single-entry dictionaries per call. The login
                // user and session id are passed so it can set them on the thread that runs it.
                syncResult = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<Dictionary<string, ShippingProcessEditDTO>>(datalistObj, false, 0), (item, index) => {
                    return SaveFlowInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }
            catch (Exception e1)
            {
                // A failure of the dispatch itself becomes one row with an empty DATA_LINE_ID,
                // unlike the per-order rows.
                syncResult.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000051") + ":" + e1.Message
                });
            }

            // SaveFlowInfo always sets DATA_LINE_ID to "1", so an empty value marks a whole-call
            // failure rather than one order's failure.
            var errSync = syncResult.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var errSyncAll = syncResult.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

            //为空表示没错误
            if (errSync.Count > 0)
            {
                //获取成功的行数
                var successScanned = syncResult.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();

                // For example, with 5 order rows of which 2 failed and no whole-call failure, the
                // values are 5, 3 and 2, followed by the joined messages.
                return string.Format(C.R("BaseInfoService_000125"), syncResult.Count - errSyncAll.Count, successScanned.Count, errSync.Count, string.Join(";", errSync.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", errSyncAll.Select(s => s.ERROR_MSG).ToArray()));
            }
            if (errSyncAll.Count > 0)
            {
                // Reached only when no single order failed but the whole call did.
                return $"{string.Join(";", errSyncAll.Select(s => s.ERROR_MSG).ToArray())}";
            }

            #region     加入单据操作记录
            // Operation logs are written only when there were no failures of either kind.
            var successList = syncResult.Where(w => w.IS_OK == "Y" && !string.IsNullOrEmpty(w.DATA_ID)).ToList();
            foreach (var item in successList)
            {
                ShippingOrderOperationNew(item.DATA_ID, "Outbound_000112", "{1} {2}", "OutboundInfoService_000053,OutboundInfoService_000054", "SHIPPING_ORDER");
            }
            #endregion

            return "";
        }

        /// <summary>
        /// 并发调用方法：保存单据流程节点信息到订单状态操作流程表里
        /// </summary>
        public List<SyncResult> SaveFlowInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // The caller's user and session are set on the current logical context first, so later
            // user and session lookups in this worker see them.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            List<SyncResult> syncResult = new List<SyncResult>();
            // wh is passed by reference and selects the container. When it is null, WH_ID below
            // falls back to the session warehouse.
            var unity = UnityTool.GetUnityContainer(ref wh);

            CrudRepository<shipping_process> itfNodeRep = unity.Resolve<CrudRepository<shipping_process>>();
            CrudRepository<shipping_process_list> itfNodeRepDetail = unity.Resolve<CrudRepository<shipping_process_list>>();
            UnitOfWork<scmwmsContext> _unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            OutboundFunction itnfNodeFunction = unity.Resolve<OutboundFunction>();
            OutboundCommonMethod OutboundCommonMethod = unity.Resolve<OutboundCommonMethod>();

            // Each dictionary holds one entry: the key is the order id and the value is that
            // order's settings.
            var itfNodes = obj as List<Dictionary<string, ShippingProcessEditDTO>>;

            var cache = CacheManager.GetCache();

            var loginInfoWarehouse = CommonHelper.GetWarehouseFromSession();

            foreach (var itf in itfNodes)
            {
                var sorderRep = unity.Resolve<CrudRepository<shipping_order>>();

                // Mapping onto a fresh DTO keeps changes below from reaching the dictionary's
                // copy.
                var itfNode = CommonMethod.MapData(itf.FirstOrDefault().Value, new ShippingProcessEditDTO());

                var shippingorderid = itf.FirstOrDefault().Key;

                // Errors are caught per order, so one bad order yields an "N" row while the rest
                // of the batch still runs.
                try
                {
                    var shippingOrdermodel = sorderRep.GetByID(shippingorderid);

                    // Closed or cancelled orders may no longer have their flow changed.
                    if (OrderOptionStep.Closed == shippingOrdermodel.ORDER_STATUS_SC || OrderOptionStep.Cancelled == shippingOrdermodel.ORDER_STATUS_SC)
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000055"));
                    }

                    // ORDER_ID is set from the key because the process row is looked up by it
                    // below.
                    itfNode.ORDER_ID = shippingorderid;
                    //当前步骤

                    var shippingprocesslist = itnfNodeFunction.GetOutWhFlowInfo(unity, shippingorderid, itfNode, shippingOrdermodel.ORDER_STATUS_SC);

                    //将当前节点和未执行节点进行拼装
                    itfNode.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingorderid, itfNode.ORDER_OPERATION_FLOW, shippingprocesslist, "OT", true);

                    #region     保存业务步骤操作

                    //先删除已执行的步骤
                    itfNodeRepDetail.Delete(d => d.ORDER_ID == shippingorderid && d.EXECUTE_OPSTEP_SC != OrderOptionStep.New);

                    // The existing process row for the order is loaded and overwritten by the
                    // mapped settings.
                    var itfNodeModel = itfNodeRep.GetByID(itfNode.ORDER_ID);

                    WmsAutoMapper.Mapper.Map(itfNode, itfNodeModel);

                    // Empty or null flags are stored as "N" so each step flag always holds a
                    // value.
                    itfNodeModel.IS_ORDER_HANDOVER = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_HANDOVER) ? "N" : itfNodeModel.IS_ORDER_HANDOVER;
                    itfNodeModel.IS_ORDER_LOADING = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_LOADING) ? "N" : itfNodeModel.IS_ORDER_LOADING;
                    itfNodeModel.IS_ORDER_REVIEW = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_REVIEW) ? "N" : itfNodeModel.IS_ORDER_REVIEW;
                    itfNodeModel.IS_ORDER_STOCKUP = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_STOCKUP) ? "N" : itfNodeModel.IS_ORDER_STOCKUP;
                    itfNodeModel.IS_ORDER_WAVE = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_WAVE) ? "N" : itfNodeModel.IS_ORDER_WAVE;
                    itfNodeModel.IS_ORDER_WEIGHT = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_WEIGHT) ? "N" : itfNodeModel.IS_ORDER_WEIGHT;
                    itfNodeModel.IS_ORDER_WAVE_AFTER_ALLOCATE = string.IsNullOrEmpty(itfNodeModel.IS_ORDER_WAVE_AFTER_ALLOCATE) ? "N" : itfNodeModel.IS_ORDER_WAVE_AFTER_ALLOCATE;
                    this.AutoFillModelData(itfNodeModel);
                    itfNodeRep.Update(itfNodeModel);

                    foreach (var d in shippingprocesslist)
                    {
                        // Only non-New steps are inserted, mirroring the delete above: New rows
                        // stay in place and executed ones are replaced.
                        if (d.EXECUTE_OPSTEP_SC != OrderOptionStep.New)
                        {
                            this.AutoFillModelData(d);
                            itfNodeRepDetail.Insert(d);
                        }
                    }

                    #endregion
                    // Each order is committed on its own, so earlier orders stay saved if a later
                    // one fails.
                    _unitofwork.Commit(true);

                    // WH_ID uses the passed warehouse, then the session warehouse, else an empty
                    // string.
                    syncResult.Add(new SyncResult()
                    {
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "1",
                        IS_OK = "Y",
                        ERROR_MSG = "",
                        WH_ID = wh!=null?wh.WH_GID: loginInfoWarehouse==null?string.Empty: loginInfoWarehouse.WH_GID
                    });
                }
                catch (Exception e1)
                {
                    // The message carries the order id so the caller's joined error text shows
                    // which order failed.
                    syncResult.Add(new SyncResult()
                    {
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "1",
                        IS_OK = "N",
                        ERROR_MSG = string.Format("{0},"+ C.R("OutboundInfoService_000051") + ":{1}!", shippingorderid, e1.Message),
                        WH_ID = wh != null ? wh.WH_GID : loginInfoWarehouse == null ? string.Empty : loginInfoWarehouse.WH_GID
                    });
                }
            }

            // One row per dictionary processed, each marked Y or N.
            return syncResult;
        }
    }
}
