/*
 * Handles the review and release of shipping containers at converge locations inside a partial
 * service class. UpdateFlow recolours the palletizing step of a receipt's operation flow and
 * writes it to RECEIPT_PROCESS. BatchCheckShippingContainerReview and CheckContainerIsCanPacking
 * validate containers through the shared _cartonNo and _toShippingContainer fields, and throw
 * BusinessException on a mismatch. The public asynchronous methods capture the login user and
 * start a ScopedTask. The private AsynFreeLocationConverge then sets converge-location statuses to
 * 10 in its own child scope and commits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.CustomsDeclaration.DJ;
using SCM.WMS7.Service.CustomOutbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 复核容器-集货位释放


        /// <summary>
        /// Updates the palletizing step of a receipt's operation flow to match processStatus, then
        /// saves the whole flow string back for that receipt.
        /// </summary>
        private void UpdateFlow(CrudRepositoryBase crud, string receiptId, string flowStr, int processStatus)
        {
            var sqlParam = flowStr;
            if (flowStr.IsJson())
            { //json格式
                // JSON-shaped flows are rewritten entirely by CommonMethod, which takes the
                // palletizing step and the new status.
                sqlParam = CommonMethod.JsonGenerateOperationFlowStatus(flowStr, ReceiptStep.Palletized, processStatus);
            }
            else
            {//10-->30-->50-->70-->90
                // Non-JSON flows are "-->"-joined HTML segments; splitting keeps their order, so
                // the Join below rebuilds the same shape.
                List<string> flow = flowStr.Split("-->", StringSplitOptions.RemoveEmptyEntries).ToList();
                // Step names sit between '>' and '<' in each segment, so the match accepts either
                // the palletizing step's text or the literal 码盘 label.
                var operateList = flow.FirstOrDefault(f => f.Contains($">{ReceiptStep.Palletized}<") || f.Contains($">码盘<"));
                int setindex = flow.IndexOf(operateList);
                // Processing turns red into yellow; Complete turns red or yellow into green, e.g.
                // a segment with color:#FF0000 becomes color:#47961A; any other status leaves the
                // segment unchanged.
                if (processStatus == ProcessStatus.Processing)
                {
                    operateList = operateList?.Replace("color:#FF0000", "color:#EEC900");//黄
                }
                else if (processStatus == ProcessStatus.Complete)
                {
                    operateList = operateList?.Replace("color:#EEC900", "color:#47961A").Replace("color:#FF0000", "color:#47961A");//绿
                }
                // When no segment matches, operateList is null and IndexOf returns -1, so the flow
                // is written back unchanged.
                if (setindex >= 0) flow[setindex] = operateList;
                sqlParam = string.Join("-->", flow.ToArray());// fm = "10</font><br/>已新建-->30</font><br/>入库完成";
            }
            // The doubled braces produce literal {0} and {1} placeholders, which ExecuteSqlCommand
            // fills with sqlParam and receiptId.
            string upRePsql = $"UPDATE RECEIPT_PROCESS SET RECEIPT_OPERATION_FLOW={{0}}  WHERE RECEIPT_ID ={{1}};";
            crud.ExecuteSqlCommand(upRePsql, sqlParam, receiptId);
        }


        #region 复核-容器集货位释放
        /// <summary>
        /// 复核-容器集货位释放(异步)
        /// </summary>
        /// <param name="shippingContainerIdList">shippingContainerId列表</param>
        /// <param name="locConvergeTaskId">集货位任务Id</param>
        /// <param name="locConverge">集货位Id</param>
        public void RecordConvergeReview(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge)
        {
            // A null or empty list returns without starting any background work.
            if (shippingContainerIdList == null || !shippingContainerIdList.Any())
            {
                return;
            }
            // User and SSID are read here on the calling thread and passed in, so the background
            // work uses the caller's identity.
            DTO_LOGIN_USER_INFO user = LoginUser;
            var userssid = UserSSID;
            TaskContext task = new TaskContext();
            new ScopedTask(() =>
            {
                // The task context captured above is applied inside the scoped task before the
                // review work runs.
                task.SetTaskContext();

                RecordConvergeReviewTask(shippingContainerIdList, user, userssid, locConverge);
            }).Start();
        }


        /// <summary>
        /// 批量检查周转箱是否用于复核任务
        /// </summary>
        /// <param name="shippingContainerIds">周转箱列表</param>
        /// <param name="locConvergeTaskId">复核任务Id</param>
        public void BatchCheckShippingContainerReview(List<string> shippingContainerIds, string locConvergeTaskId)
        {
            #region 装车且分配复核完成的周转箱

            // Reviewed containers must have the Reviewed converge status and a STATUS below
            // PartLoad; they are matched by SCONTAINER_UDF2 rather than by id.
            var wheres = new QueryModel();
            wheres.Items = new List<ConditionItem>();
            wheres.Items.Add(new ConditionItem()
            { Field = "LOC_CONVERGE_STATUS", Method = QueryMethod.Equal, Value = ShippngContainerLocConvergeStatus.Reviewed.Ordinal() });
            wheres.Items.Add(new ConditionItem()
            { Field = "STATUS", Method = QueryMethod.LessThan, Value = ShippingContainerStatus.PartLoad });

            var loadShippingContainers = _repo.GetQueryableByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SCONTAINER_UDF2), false).Where(wheres).ToList();
            #endregion

            #region 分配复核的周转箱

            // This second set is matched by SHIPPING_CONTAINER_ID and is used only when the
            // reviewed set has no match.
            var shippingContainers = _repo.GetByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SHIPPING_CONTAINER_ID), true).ToList();
            #endregion

            // Each id must resolve to a container on the given converge task; the first failure
            // throws, so later ids are not checked.
            foreach (var sid in shippingContainerIds)
            {
                SetCartonNo(sid);
                CheckCarton();

                //1.查看复核完成的容器
                var toShippingContainer = loadShippingContainers.FirstOrDefault(q => q.SCONTAINER_UDF2 == _cartonNo);
                if (toShippingContainer == null)
                {
                    //2.查看分配复核的容器
                    toShippingContainer = shippingContainers.FirstOrDefault(q => q.SHIPPING_CONTAINER_ID == _cartonNo);
                }

                if (toShippingContainer == null)
                {
                    throw new BusinessException("周转箱" + _cartonNo + ",未使用或不满足当前需求状态");
                }

                // A container that was found still fails if it belongs to a different converge
                // task.
                if (toShippingContainer.LOC_CONVERGE_TASK_ID != locConvergeTaskId)
                {
                    throw new BusinessException($"{C.R("SHIPPING_CONTAINER_ID")}[{sid}]{C.R("LOC_CONVERGE_TASK_ID")}{toShippingContainer.LOC_CONVERGE_TASK_ID}和{locConvergeTaskId}不一致");
                }
            }
        }
        #endregion
        /// <summary>
        ///     判断容器是否可以装包使用
        /// </summary>
        /// <param name="waveid"></param>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public void CheckContainerIsCanPacking(string waveid, string customerId)
        {
            // Relies on _cartonNo set earlier; the container found here is stored in the shared
            // _toShippingContainer for CheckContainerStatus.
            CheckCarton();

            // Only containers below PartLoad count, so loaded containers are treated as not found.
            _toShippingContainer = _repo.Get<shipping_container>(n => n.SCONTAINER_UDF2 == _cartonNo && n.STATUS < ShippingContainerStatus.PartLoad, false);

            CheckContainerStatus();

            if (_toShippingContainer != null)
            {
                CheckCartonIsUsable(_cartonNo, customerId);

                /*
                    预装箱在原来的业务基础上,新增条件,不同波次的相同客户的拣货任务即便分配到用一个集货位,但不能使用同一周转箱。
                    比如当前集货位110090401=>A01-01-06(配置周转箱A0100630301041,A0100630301009) 客户分组2出库任务

                        WH1230601-01W0008	径拣	    TM0023312	2023/6/1 07:19:19	已作业	    1	
                        WH1230601-01W0008	径拣	    TM0023313	2023/6/1 07:19:19	已作业

                        客户分组2			WH1230601-01W0008-0001
                        客户分组2			WH1230601-01W0008-0003
                        客户分组2			WH1230601-01W0008-0004
                    当前人员自动打印拣货标签时,警告如下提示
                */
                var locInspect = _repo.GetQueryableByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == _toShippingContainer.SHIPPING_CONTAINER_ID, false).OrderBy(o => o.LINE_ID).FirstOrDefault();
                // The wave of the earliest detail line by LINE_ID decides ownership; a container
                // with no detail lines passes this check.
                if (locInspect != null)
                {
                    var sho = _repo.GetByID<shipping_order>(locInspect.SHIPPING_ORDER_ID);
                    if (waveid != sho.WAVE_ID)
                    {
                        throw new BusinessException("不同波次的相同客户的拣货任务不能使用同一周转箱");
                    }
                }
            }
        }
        #endregion

        #region 集货位释放（异步任务）

        /// <summary>
        /// 集货位释放（异步任务）
        /// </summary>
        /// <param name="shippingContainerIdList">shippingContainerId列表</param>
        public void AsynFreeLocationConverge(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge)
        {
            // A null or empty list returns without starting the release task.
            if (shippingContainerIdList == null || !shippingContainerIdList.Any())
            {
                return;
            }

            DTO_LOGIN_USER_INFO user = LoginUser;
            var userssid = UserSSID;
            TaskContext task = new TaskContext();
            new ScopedTask(() =>
            {
                task.SetTaskContext();

                // _whModel is passed so the child scope resolves repositories for the current
                // warehouse.
                AsynFreeLocationConverge(shippingContainerIdList, user, userssid, locConverge, _whModel);
            }).Start();
        }

        private void AsynFreeLocationConverge(List<string> shippingContainerIdList, DTO_LOGIN_USER_INFO user, string userssid, string locConverge, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // The child container supplies its own repository and unit of work, separate from the
            // caller's request.
            using (var scope = UnityTool.GetCreateChildContainer(wh))
            {
                var _repo = scope.Resolve<CrudRepositoryBase>();
                var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    var locationConverge = _repo.Get<location_converge>(p => p.LOC_CONVERGE == locConverge, false);
                    // The status change takes effect only through the Commit below.
                    if (locationConverge != null) locationConverge.LOC_CONVERGE_STATUS = 10;

                    // Only the first matching container is used to find the wave and customer.
                    var shippingContainerModel = _repo.GetByQuery<shipping_container>(p => shippingContainerIdList.Contains(p.SHIPPING_CONTAINER_ID), true)?.First();

                    //获取当前周转箱的任务Id
                    var waveId = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerModel.SHIPPING_CONTAINER_ID && !string.IsNullOrEmpty(n.WAVE_ID), false).Select(n => n.WAVE_ID).First();

                    //是该周转箱对应的波次下周转箱所在集货位的执行集货位作业进度毅然为0%,则视为集货作业完成
                    var locCg = _repo.Get<wave_pick_task_customer_loc_cg>(p => p.WAVE_ID == waveId && p.CUSTOMER_ID == shippingContainerModel.CUSTOMER_ID && p.LOC_CONVERGE == locConverge, false);
                    // If this location's record for the wave and customer has STATUS 10 and VOLUME
                    // 0, every other location of that wave and customer in the same state is also
                    // set to 10.
                    if (locCg != null && locCg.STATUS == 10 && locCg.VOLUME == 0)
                    {
                        var locCgs = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(p => p.WAVE_ID == waveId && p.CUSTOMER_ID == shippingContainerModel.CUSTOMER_ID && p.LOC_CONVERGE != locConverge && p.STATUS == 10 && p.VOLUME == 0, true);
                        var locConvergeIdList = locCgs.Select(p => p.LOC_CONVERGE).Distinct().ToList();
                        foreach (var locConvergeItem in _repo.GetByQuery<location_converge>(p => locConvergeIdList.Contains(p.LOC_CONVERGE), true))
                        {
                            locConvergeItem.LOC_CONVERGE_STATUS = 10;
                        }
                    }

                    // All status changes made in this scope are saved together by this single
                    // commit.
                    uow.Commit(true);
                }
                catch (Exception e)
                {
                    // Exceptions are logged with the location and container ids and are not
                    // rethrown, since the caller has already returned.
                    LogEx.LogInfo($"集货位[{locConverge}]容器[{string.Join(",", shippingContainerIdList)}]复核释放集货位异常[{JsonConvert.SerializeObject(e)}]");
                }
            }
        }
    }
        #endregion
}
