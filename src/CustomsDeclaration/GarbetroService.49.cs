/*
 * Handles several warehouse steps on one partial service: it recolours the palletizing step in a
 * receipt's operation flow, confirms putaway for every in-process task on a pallet, checks crates
 * before converge review or packing, narrows a location search, and writes or releases
 * converge-location data in the background. PutawayConfirm wraps the putaway processor in an
 * explicit database transaction around the unit of work. The carton checks share instance state:
 * SetCartonNo sets _cartonNo, which CheckCarton and the lookups then read, and
 * CheckContainerIsCanPacking also fills _toShippingContainer. The two background methods read the
 * login user and session on the caller's thread, start a ScopedTask, and do their work in a child
 * container with its own repository and unit of work.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http.Request;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BulkCopy;
using SCM.WMS7.Service.Common.BulkCopy.Entity;
using SCM.WMS7.Service.Common.CnOut;
using SCM.WMS7.Service.Common.CrateRules;
using SCM.WMS7.Service.Common.FileTemplate;
using SCM.WMS7.Service.Common.Process;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.PropertyTemplate;
using SCM.WMS7.Service.Common.Reports;
using SCM.WMS7.Service.Common.StocktakeCollect;
using SCM.WMS7.Service.Cost;
using SCM.WMS7.Service.Labor;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.RESTClient;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Converters;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Mobile;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService: BaseService, IGarbetroService, IAppService
    {
		/// <summary>
        /// 更新流程
        /// </summary>
        /// <param name="crud"></param>
        /// <param name="receiptId"></param>
        /// <param name="flowStr"></param>
        /// <param name="processStatus"></param>
        private void UpdateFlow(CrudRepositoryBase crud, string receiptId, string flowStr, int processStatus)
        {
            // Starts from the input so a flow with no matching change is still written back
            // unchanged; JSON flows are handed whole to the shared helper with the palletized step
            // and status.
            string newFlow = flowStr;
            if (flowStr.IsJson())
            {
                newFlow = CommonMethod.JsonGenerateOperationFlowStatus(flowStr, ReceiptStep.Palletized, processStatus);
            }
            else
            {
                // The text format is a chain of marked-up steps joined by "-->";
                // RemoveEmptyEntries drops blank pieces, so "A-->-->B" comes back from the join
                // below as "A-->B".
                var flowList = flowStr.Split("-->", StringSplitOptions.RemoveEmptyEntries).ToList();
                // Finds the first step whose label is either the palletized step name or the
                // literal label between '>' and '<'; its position is needed to put the recoloured
                // text back in place.
                var curentFlow = flowList.FirstOrDefault(f => f.Contains($">{ReceiptStep.Palletized}<") || f.Contains(">码盘<"));
                var index = flowList.IndexOf(curentFlow);
                // Processing turns red into yellow; Complete turns yellow or red into green; any
                // other status leaves the step text as it was.
                if (processStatus == ProcessStatus.Processing)
                {
                    curentFlow = curentFlow.Replace("color:#FF0000", "color:#EEC900");
                }
                else if (processStatus == ProcessStatus.Complete)
                {
                    curentFlow = curentFlow.Replace("color:#EEC900", "color:#47961A").Replace("color:#FF0000", "color:#47961A");
                }
                flowList[index] = curentFlow;
                newFlow = string.Join("-->", flowList.ToArray());
            }

            // The flow text and receipt id go in as separate arguments for the {0} and {1}
            // placeholders rather than being spliced into the statement text.
            var esb = "UPDATE RECEIPT_PROCESS SET RECEIPT_OPERATION_FLOW={0}  WHERE RECEIPT_ID ={1};";
            crud.ExecuteSqlCommand(esb, newFlow, receiptId);
        }

        /// <summary>
        /// ID上架确认
        ///  PC PDA 共用
        /// </summary>
        /// <param name="receiptId"></param>
        public void PutawayConfirm(string receiptId, string guid, string lpnNo)
        {
            // The GUID only finds the task's pallet; receiptId and lpnNo appear only in the error
            // messages.
            var taskModel = _repo.Get<putaway_task_detail>(p => p.GUID == guid);
            if (taskModel == null)
            {
                throw new BusinessException($"上架任务[{guid}]不存在或已删除");
            }
            // Collects every still-processing task on the same pallet, so one confirm covers all
            // of them, even across receipts.
            var taskDetails = _repo.GetByQuery<putaway_task_detail>(d => d.LPN_ID.Equals(taskModel.LPN_ID) && d.PT_STATUS_SC == PutawayStatus.Processing);
            if (taskDetails == null || !taskDetails.Any())
            {
                throw new BusinessException($"入库单号[{receiptId}],上架任务[{guid}],托盘号[{lpnNo}]已上架完成");
            }
            // Runs before the transaction opens, so an exception here leaves nothing to roll back.
            CheckSameLoc(taskDetails);
            
            var putProcessor = _unity.Resolve<PutawayProcessor>();
            // Grouped by receipt because the processor is bound to one receipt through
            // SetProcessData before each confirm; rows from R1, R1 and R2 give two passes: R1 with
            // two rows, then R2 with one.
            var putGroupDic = taskDetails.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in putGroupDic)
                {
                    putProcessor.SetProcessData(item.Key, false);
                    putProcessor.PutawayConfirm(item.Value);
                }
                // The unit of work is flushed first, inside the open transaction, and only then is
                // the transaction committed, so both receipts' changes land together.
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Tracked changes are discarded and flushed SQL is rolled back before the
                // exception goes back to the caller.
                _unitofWork.Reset();
                tran.Rollback();
                throw ex;
            }
        }
        /// <param name="shippingContainerIdList">周转箱</param>
        public void RecordConvergeReview(List<string> shippingContainerIdList,string locConvergeTaskId,string locConverge)
        {
            // A null or empty list returns at once, without starting a background task.
            if (shippingContainerIdList == null || !shippingContainerIdList.Any())
            {
                return;
            }
            // User and session are read here, on the calling thread, and passed into the task as
            // arguments; the TaskContext made here is applied inside the task.
            var user = LoginUser;
            var userssid = UserSSID;
            TaskContext task = new TaskContext();
            ScopedTask scopedTask = new ScopedTask(() =>
            {
                task.SetTaskContext();
                RecordConvergeReviewTask(shippingContainerIdList,user,userssid,locConverge);
                
            });
            // Start returns without waiting, so the caller never sees a failure;
            // RecordConvergeReviewTask logs its own errors instead.
            scopedTask.Start();            
        }

        /// <summary>
        /// 复核记录日志 异步处理
        /// </summary>
        /// <param name="shippingContainerIdList"></param>
        /// <param name="user"></param>
        /// <param name="userssid"></param>
        /// <param name="locConverge"></param>
        private void RecordConvergeReviewTask(List<string> shippingContainerIdList, DTO_LOGIN_USER_INFO user,string userssid,string locConverge)
        {
            // The child container gives this work its own repository and unit of work, apart from
            // the request's tracked context.
            using (var scopedb = UnityTool.GetCreateChildContainer(_whModel))
            {
                var workConetext = scopedb.WorkContext as IWmsWorkContext;
                var tempCrud = workConetext.Resolve<CrudRepositoryBase>();
                var tempUnitofWork = workConetext.Resolve<UnitOfWork<scmwmsContext>>();

                #region 查询
                // The crate-number match is limited to containers below PartLoad, while the
                // container-ID match takes any status.
                var boxList = tempCrud.GetByQuery<shipping_container>(q => shippingContainerIdList.Contains(q.SCONTAINER_UDF2) && q.STATUS < ShippingContainerStatus.PartLoad);
                var boxList2 = tempCrud.GetByQuery<shipping_container>(q => shippingContainerIdList.Contains(q.SHIPPING_CONTAINER_ID));
                #endregion
                #region 赋值
                List<converge_review_record> crlist = new List<converge_review_record>();
                foreach (var shippingContainerId in shippingContainerIdList)
                {
                    // A crate-number match is preferred, then a container-ID match; when neither
                    // exists, the scanned id fills both ID fields below.
                    shipping_container boxModel = boxList.FirstOrDefault(p => p.SCONTAINER_UDF2 == shippingContainerId);
                    if (boxModel == null)
                    {
                        boxModel = boxList2.FirstOrDefault(p => p.SHIPPING_CONTAINER_ID == shippingContainerId);
                    }

                    ConvergeReviewRecordEditDTO crr = new ConvergeReviewRecordEditDTO();
                    // The format-and-parse round trip drops seconds, so 14:37:52 is stored as
                    // 14:37:00.
                    crr.SCAN_DATE = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    crr.SHIPPING_CONTAINER_ID = string.IsNullOrWhiteSpace(boxModel?.SHIPPING_CONTAINER_ID) ? shippingContainerId : boxModel?.SHIPPING_CONTAINER_ID;
                    crr.LOC_CONVERGE = locConverge;
                    crr.USER_ID = user.UserID;
                    // For a scanned "X" matched to a container with ID "S1" and crate "X", the
                    // record stores SHIPPING_CONTAINER_ID "S1" and CRATE_ID "X".
                    crr.CRATE_ID = string.IsNullOrEmpty(boxModel?.SCONTAINER_UDF2) ? shippingContainerId : boxModel.SCONTAINER_UDF2;
                    crr.USER_NAME = user.UserName;
                    crr.RECORD_DATE = DateTime.Now.Date;

                    var model = new converge_review_record();
                    WmsAutoMapper.Mapper.Map(crr, model);
                    // The GUID is set after mapping, so the map cannot overwrite it.
                    model.GUID = CommonMethod.GenerateUUID();
                    CommonMethod.AutoFillModelData(model, workConetext);
                    crlist.Add(model);
                }
                #endregion
                // New records and the purge go out in one Commit, so either both apply or neither
                // does.
                try
                {
                    //添加 批量 
                    if (crlist.Any())
                    {
                        tempUnitofWork.DataContext.converge_review_record.AddRange(crlist);
                    }
                    
                    //删除早于7天的复核记录
                    var delDate = DateTime.Now.Date;
                    // The cutoff is today's midnight minus seven days and is inclusive: on the
                    // 10th, rows with RECORD_DATE up to the 3rd are removed, while today's new
                    // rows stay.
                    delDate = delDate.AddDays(-7);
                    tempCrud.Delete<converge_review_record>(p => p.RECORD_DATE <= delDate);
                    tempUnitofWork.Commit();
                }
                catch (Exception ex){
                    // The error is only logged, so the caller's scan still stands even when
                    // nothing was saved.
                    LogEx.LogInfo($"集货位[{locConverge}]容器[{ String.Join(",",shippingContainerIdList)}]复核异常[{ JsonConvert.SerializeObject(ex)}]");
                }

            }
        }

        /// <summary>
        /// 批量检测周转箱集货位可复核状态
        /// </summary>
        public void BatchCheckShippingContainerReview(List<string> shippingContainerIds, string locConvergeTaskId)
        {
            // Both dynamic conditions, awaiting converge review and status below PartLoad, apply
            // only to the crate-number lookup; the container-ID fallback has no status filter.
            var queryModel = new QueryModel()
            {
                Items = new List<ConditionItem>()
            };
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "LOC_CONVERGE_STATUS",
                Method = QueryMethod.Equal,
                Value = ShippngContainerLocConvergeStatus.TobeLocConvergeReview.Ordinal()
            });
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "STATUS",
                Method = QueryMethod.Less,
                Value = ShippingContainerStatus.PartLoad
            });
            var boxList = _repo.GetQueryableByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SCONTAINER_UDF2), false).Where(queryModel, "").ToList();
            var boxList2 = _repo.GetByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SHIPPING_CONTAINER_ID));

            // Each id passes through SetCartonNo and CheckCarton, and the lookups use the
            // resulting _cartonNo, not the raw id.
            foreach (var shippingContainerId in shippingContainerIds)
            {
                SetCartonNo(shippingContainerId);
                CheckCarton();
                shipping_container boxModel = boxList.FirstOrDefault(p => p.SCONTAINER_UDF2 == _cartonNo);

                if (boxModel == null)
                {
                    boxModel = boxList2.FirstOrDefault(p => p.SHIPPING_CONTAINER_ID == _cartonNo);
                }

                // The first failing container throws and ends the loop; nothing has been written,
                // so nothing needs undoing.
                if (boxModel == null)
                {
                    throw new BusinessException("周转箱" + _cartonNo + ",未使用或不满足当前需求状态");
                }

                // Every container must already belong to the given converge task; a container with
                // no task id fails against any non-null locConvergeTaskId.
                if (boxModel.LOC_CONVERGE_TASK_ID != locConvergeTaskId)
                {
                    throw new BusinessException($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]{C.R("LOC_CONVERGE_TASK_ID")}{boxModel.LOC_CONVERGE_TASK_ID}和{locConvergeTaskId}不一致");
                }

            }
        }

         /// <summary>
        /// 检测箱子是否可用
        /// </summary>
        public void CheckContainerIsCanPacking(string waveid, string customerId)
        {
            // Takes no carton argument, so _cartonNo must be set before the call.
            CheckCarton();

            //按波次时,周转箱可以退回状态
            _toShippingContainer = _repo.Get<shipping_container>(n => n.SCONTAINER_UDF2 == _cartonNo && n.STATUS < ShippingContainerStatus.PartLoad);
            CheckContainerStatus();
            // When no active container has this crate number, the usability and wave checks are
            // skipped.
            if (_toShippingContainer != null)
            {
                //检查是否可以使用
                CheckCartonIsUsable(_cartonNo, customerId);
                //验证当前周转箱中不同的波次
                var detail = _repo.GetQueryableByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == _toShippingContainer.SHIPPING_CONTAINER_ID).OrderBy(o => o.LINE_ID).FirstOrDefault();
                // The lowest LINE_ID detail stands for the container's wave; an empty container
                // passes.
                if (detail != null)
                {
                    var order = _repo.GetByID<shipping_order>(detail.SHIPPING_ORDER_ID);
                    // A container that already holds an order from wave W1 is refused when packing
                    // for W2.
                    if (waveid != order.WAVE_ID)
                    {
                        throw new BusinessException("不同波次的相同客户的拣货任务不能使用同一周转箱");
                    }
                }


            }
        }


        /// <summary>
        /// 获取储位列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<LocationQueryDTO> GetLocationList(SearchParameters searchParameters)
        {
            var baseIService = _unity.Resolve<BaseInfoService>();
            // Keeps locations whose validation text contains "10" and whose mixed-SKU flag is "N",
            // with an empty flag counted as "N"; this is a substring test, so "110" also matches.
            var vailationloc = _repo.GetQueryableByQuery<v_sku_replenishment>(w => !string.IsNullOrEmpty(w.LOC_VAILDATION) && w.LOC_VAILDATION.Contains("10") && (string.IsNullOrEmpty(w.IS_MIXSKU) ? "N" : w.IS_MIXSKU) == "N", false).Select(s=>s.LOC).ToList();  //绑定了品牌的整板辅料储位

            // With no such locations, no LOC condition is added and the search runs as given.
            if (vailationloc != null && vailationloc.Any())
            {
                // The condition is added to the caller's own QueryModel, so the caller's object is
                // changed too.
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC",
                    Method = QueryMethod.Include,
                    Value = vailationloc.ToArray()
                });
            }
            return baseIService.GetLocationList(searchParameters, _whModel);
        }
            
        /// <summary>
        /// 异步释放集货位
        /// </summary>
        /// <param name="shippingContainerIdList"></param>
        public void AsynFreeLocationConverge(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge)
        {
            // Same start-up as RecordConvergeReview: an empty list returns and the user and
            // session are read before the task starts.
            if (shippingContainerIdList == null || !shippingContainerIdList.Any())
            {
                return;
            }
            var user = LoginUser;
            var userssid = UserSSID;
            TaskContext task = new TaskContext();
            ScopedTask scopedTask = new ScopedTask(() =>
            {
                task.SetTaskContext();
                // _whModel goes in explicitly so the background method builds its container for
                // this warehouse.
                AsynFreeLocationConverge(shippingContainerIdList, user, userssid,locConverge,_whModel);

            });
            scopedTask.Start();
        }

        private void AsynFreeLocationConverge(List<string> shippingContainerIdList, DTO_LOGIN_USER_INFO user, string userssid, string locConverge, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(wh))
            {
                // This local _repo hides the field, so every read and write below uses the scoped
                // repository.
                var _repo = scope.Resolve<CrudRepositoryBase>();
                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    var locationConverge = _repo.Get<location_converge>(p => p.LOC_CONVERGE == locConverge, false);
                    if (locationConverge != null) locationConverge.LOC_CONVERGE_STATUS = 10;

                    // Only the first matching container is used; if none match, First throws and
                    // the catch logs it without committing.
                    var shippingContainerModel = _repo.GetByQuery<shipping_container>(p => shippingContainerIdList.Contains(p.SHIPPING_CONTAINER_ID), true)?.First();

                    //获取当前周转箱的任务Id
                    var waveId = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerModel.SHIPPING_CONTAINER_ID && !string.IsNullOrEmpty(n.WAVE_ID), false).Select(n => n.WAVE_ID).First();

                    //是该周转箱对应的波次下周转箱所在集货位的执行集货位作业进度毅然为0%,则视为集货作业完成
                    var locCg = _repo.Get<wave_pick_task_customer_loc_cg>(p => p.WAVE_ID == waveId && p.CUSTOMER_ID == shippingContainerModel.CUSTOMER_ID && p.LOC_CONVERGE == locConverge, false);
                    // Other locations are released only when this location's record for the wave
                    // and customer has STATUS 10 and VOLUME 0; those other locations must match
                    // the same wave, customer, status and volume.
                    if (locCg != null && locCg.STATUS == 10 && locCg.VOLUME == 0)
                    {
                        var locCgs = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(p => p.WAVE_ID == waveId && p.CUSTOMER_ID == shippingContainerModel.CUSTOMER_ID && p.LOC_CONVERGE != locConverge && p.STATUS == 10 && p.VOLUME == 0, true);
                        var locConvergeIdList = locCgs.Select(p => p.LOC_CONVERGE).Distinct().ToList();
                        foreach (var locConvergeItem in _repo.GetByQuery<location_converge>(p => locConvergeIdList.Contains(p.LOC_CONVERGE), true))
                        {
                            locConvergeItem.LOC_CONVERGE_STATUS = 10;
                        }
                    }

                    // One commit covers the status change on this location and on any other
                    // released locations.
                    uow.Commit(true);
                }
                catch (Exception e)
                {
                    // Failures are logged with the location and container ids and are not
                    // rethrown.
                    LogEx.LogInfo($"集货位[{locConverge}]容器[{string.Join(",", shippingContainerIdList)}]复核释放集货位异常[{JsonConvert.SerializeObject(e)}]");
                }
            }
        }
    }
}
