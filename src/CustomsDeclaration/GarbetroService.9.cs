/*
 * Binds picked wave-pick task details to shipping containers, builds container detail rows with
 * quantities, volume and weights, and runs the pick for a task in the background with retries.
 * PrintBindContainer groups unbound picked details by FCL_LOGO, gets a container and status per
 * group, writes each container id back onto its details and inserts the containers inside one
 * database transaction. BindContainerAsyncPick runs that binding, commits the task as Picked, then
 * starts AsyncPick, which resolves a fresh GarbetroService, copies this instance's task settings
 * into it and calls Pick, retrying after a random delay. The methods share instance state such as
 * _canPickTaskData, the task detail lists, _cartonNo and _shippingContainerId, so setters like
 * SetCartonNo must run before BuildShippingContainerId reads their values.
 * GenerateShippingContainerDetails works on caller-supplied containers and pick details and flags
 * those pick details as bound and loaded in the database.
 */
using Autofac;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Core.Ultitity;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DataService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.IBusiness;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.OutboundProcess;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Configuration;
using SCM.WMS7.Common.Log;
using SCM.WMS7.Service.Customer;
using SCM.WMS7.Service.ECommerce;
using SCM.WMS7.Service.IService;
using System.Data.SqlClient;
using System.Data;
using SCM.WMS7.Service.BusinessService.Outbound;
using SCM.WMS7.Service.AutomaticService.Outbound;
using SCM.WMS7.Service.ShipConfirm;
using SCM.WMS7.Service.Queue;
using SCM.WMS7.Service.Counter;
using SCM.WMS7.Service.WmsPickService;
using SCM.WMS7.Service.Business.Outbound;
using System.Linq.Expressions;
using System.CodeDom;
// using SCM.WMS7.Service.ShippingService.Outbound; - no such namespace (SCM.WMS7.Service.ShippingService is a class)
using SCM.TMS7.DTO.Query;
using SCM.TMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.ModelEx;
using SCM.WMS7.Service.Log.Automatic;
using Org.BouncyCastle.Utilities;
using SCM.WMS7.Service.Log.APILog;
using SCM.WMS7.Service.WebApi;
using System.Linq.Dynamic.Core;
using Panda.DynamicWebApi;
using System.ComponentModel.Design;
using SCM.WMS7.Service.WebWork;
using AutoMapper;
using SCM.WMS7.DTO.Interface;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.DataService;
using SCM.WMS7.DTO.TaskHandler;
using SCM.WMS7.Service.NoticeOrder;
using SCM.WMS7.Service.NoticeOrder.Aspnet;
using SCM.WMS7.Service.Outbound;
using GuardNet;
using System.Threading;
using SCM.WMS7.Service.OutboundSign;
using SCM.WMS7.DTO.Enum.PririliaEnum;
using SCM.WMS7.Service.IService.ICommon;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService
    {
        /// <summary>
        /// 创建拣货容器
        /// </summary>
        /// <param name="containerDic">key=拣货容器，value=pickId</param>
        /// <param name="pickDetails"></param>
        /// <param name="orders">出货主表</param>
        /// <param name="orderDetails">出货明细表</param>
        /// <returns></returns>
        List<shipping_container_detail> GenerateShippingContainerDetails(Dictionary<shipping_container, List<string>> containerDic, List<shipping_pick_detail> pickDetails, List<shipping_order> orders, List<shipping_order_detail> orderDetails)
        {
            // Maps each container's CONTAINER_CREATION_MODE to the CARTON_TYPE written back to
            // shipping_pick_detail below; a mode missing from this map makes the indexer throw
            // KeyNotFoundException when that update is built.
            var containerTypes = new Dictionary<string, string>()
            {
                { ShippingContainerCreateMode.RFPick, "PICK" },
                { ShippingContainerCreateMode.RFReview, "REVIEW" },
                { ShippingContainerCreateMode.Manual, "PICK" }//需求再加
            };

            var detailsAll = new List<shipping_container_detail>();

            // Registers the distinct SKU ids of all pick details with the pack service once,
            // before the per-pick Init calls in the loop.
            _skuPackService.Register(pickDetails.Select(x => x.SKU_ID).Distinct().ToList());


            string userId = this.LoginUser.UserID;

            // Setting SYS-10042 switches volume and weights from per-unit order-detail values to
            // pack-based values; only the exact value "Y" enables it.
            var syssetting = CacheMethod.GetSysSetting("SYS-10042", _unity);
            var isEnableSPP = "Y".Equals(syssetting.VALUE);
            //每个拣货容器
            foreach (var item in containerDic)
            {
                // Line numbers restart at 1 for each container, so LINE_ID is unique only within
                // one SHIPPING_CONTAINER_ID.
                int lineId = 1;
                var shippingContainerDetails = new List<shipping_container_detail>();
                // Takes every pick detail whose PICK_ID is listed for this container; a pick
                // detail listed under two containers yields a row in each.
                foreach (var pickdetail in pickDetails.Where(x => item.Value.Contains(x.PICK_ID)).ToList())
                {
                    // First throws if the pick detail's order is not in orders, so callers must
                    // pass every order referenced by the pick details.
                    var order = orders.First(o => o.SHIPPING_ORDER_ID == pickdetail.SHIPPING_ORDER_ID);
                    // This takes the order's detail line matching the SKU, or the first detail
                    // line of the order if none matches. Per-unit volume and weights therefore
                    // come from that line. Null values count as 0.
                    var orderdetail = orderDetails.FirstOrDefault(d => d.SHIPPING_ORDER_ID == pickdetail.SHIPPING_ORDER_ID && d.SKU_ID == pickdetail.SKU_ID)
                        ?? orderDetails.First(d => d.SHIPPING_ORDER_ID == pickdetail.SHIPPING_ORDER_ID);

                    // The quantity built here by CommonMethod.GetDecPlus from the allocated,
                    // picked and shipped quantities drives every volume and weight below.
                    var detailQty = CommonMethod.GetDecPlus(pickdetail.ALLOCATED_QTY, pickdetail.PICKED_QTY, pickdetail.SHIPPED_QTY);

                    // Default totals are quantity times per-unit values; e.g. quantity 10 with
                    // VOLUME 0.02 and GROSS_WGT 1.5 gives TOTAL_VOLUME 0.2 and TOTAL_GROSS_WGT 15.
                    var detailM = new shipping_container_detail()
                    {
                        SHIPPING_CONTAINER_ID = item.Key.SHIPPING_CONTAINER_ID,
                        LOT = pickdetail.LOT,
                        LINE_ID = lineId,
                        OWNER_ID = pickdetail.OWNER_ID,
                        SKU_ID = pickdetail.SKU_ID,
                        SKU_NAME = pickdetail.SKU_NAME,
                        SHIPPING_ORDER_ID = pickdetail.SHIPPING_ORDER_ID,
                        SCONTAINER_QTY = detailQty,
                        PICK_ID = pickdetail.PICK_ID,
                        EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                        WAVE_ID = order.WAVE_ID,
                        TOTAL_VOLUME = detailQty * orderdetail.VOLUME.GetValueOrDefault(),
                        TOTAL_GROSS_WGT = detailQty * orderdetail.GROSS_WGT.GetValueOrDefault(),
                        TOTAL_NET_WGT = detailQty * orderdetail.NET_WGT.GetValueOrDefault(),
                        CREATED_BY = userId,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = userId,
                        UPDATED_DATE = DateTime.Now,
                    };

                    // Marks only the in-memory pick detail as bound; the database rows are flagged
                    // by the SQL update after the container's rows are built.
                    pickdetail.IS_BIND_CONTAINER = BooleanExtensions.STRING_Y;


                    if (isEnableSPP)
                    {
                        _skuPackService.Init(pickdetail.PICK_ID);

                        // Pack-based totals replace the defaults only when a case pack is found
                        // for this pick. Volume is cases times case dimensions divided by 1000000;
                        // e.g. 24 units in cases of 12 measuring 40 x 30 x 20 gives 2 x 24000 /
                        // 1000000 = 0.048.
                        if (_skuPackService.CasePack != null)
                        {
                            //体积计算：数量/前前箱定义的箱规*周箱转换率(立方米)
                            detailM.TOTAL_VOLUME = (detailM.SCONTAINER_QTY ?? 0) / _skuPackService.CasePack.PACK_QTY.Value * (_skuPackService.CasePack.LENGTH.GetValueOrDefault() * _skuPackService.CasePack.WIDTH.GetValueOrDefault() * _skuPackService.CasePack.HEIGHT.GetValueOrDefault() / 1000000);
                            // Gross weight is the number of cases times GrossPack.PACK_QTY; e.g.
                            // 24 units, case of 12 and GrossPack.PACK_QTY 5 gives 10. Without a
                            // gross pack the per-unit default stays.
                            if (_skuPackService.GrossPack != null)
                            {
                                //重量：数量/前前箱定义的箱规*毛重
                                detailM.TOTAL_GROSS_WGT = (detailM.SCONTAINER_QTY ?? 0) / _skuPackService.CasePack.PACK_QTY.Value * _skuPackService.GrossPack.PACK_QTY.Value;
                            }
                            // Net weight is zeroed whenever a case pack applies, even if the order
                            // detail had a net weight.
                            detailM.TOTAL_NET_WGT = 0;//刊箱包装不用显示净重
                        }
                    }

                    AutoFillModelData(detailM);
                    shippingContainerDetails.Add(detailM);
                    lineId++;
                }
                // Header totals are sums of this container's rows, so they include any pack-based
                // override; a container with no matching pick details gets sums of zero.
                item.Key.TOTAL_QTY = shippingContainerDetails.Sum(x => x.SCONTAINER_QTY);
                item.Key.TOTAL_NET_WGT = shippingContainerDetails.Sum(x => x.TOTAL_NET_WGT);
                item.Key.TOTAL_GROSS_WGT = shippingContainerDetails.Sum(x => x.TOTAL_GROSS_WGT);
                item.Key.TOTAL_VOLUME = shippingContainerDetails.Sum(x => x.TOTAL_VOLUME);

                var pickids = shippingContainerDetails.Select(x => x.PICK_ID).ToList();//更新出货和拣货单

                // Skipped for containers without rows, so no update runs with an empty PICK_ID
                // list.
                if (pickids.Count > 0)
                {
                    // Filters by PICK_ID in the database, so all rows carrying a listed PICK_ID
                    // are flagged, not only the objects bound in this loop.
                    CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail", new Dictionary<string, string>()
                        {
                            { "IS_LOAD",BooleanExtensions.STRING_Y},
                            { "CARTON_TYPE",containerTypes[item.Key.CONTAINER_CREATION_MODE]},
                            { "IS_BIND_CONTAINER",BooleanExtensions.STRING_Y}
                        }, new Dictionary<string, List<string>> { { "PICK_ID", pickids } }, null);
                }


                detailsAll.AddRange(shippingContainerDetails);
            }

            return detailsAll;
        }

        /// <summary>
        /// 创建出货容器
        /// </summary>
        /// <param name="customers">key=绑定生成的容器号</param>
        /// <param name="statusInt">容器状态</param>
        List<shipping_container> OnlyBingdingGenerateShippingContainer(Dictionary<string, CustomerEditDTO> customers, int statusInt, ref bool isExist)
        {
            // Holds freshly generated container numbers, handed out one per customers entry in
            // dictionary order.
            Queue<string> cIds = new Queue<string>();
            string userid = this.LoginUser.UserID;

            //平台拣货任务明细拆分为按托拆分，需要校验该批次是否是单托
            var grid = CanBindingTaskDetails.Where(w => string.IsNullOrEmpty(w.WAVE_PICK_TASK_DETAIL_UDF10));
            // Any task detail without WAVE_PICK_TASK_DETAIL_UDF10 means binding has not happened
            // yet, so new containers are built; otherwise the existing containers named in UDF10
            // are reused.
            if (grid.Any())
            {
                // Generates one number per distinct FCL_LOGO among the unbound details; customers
                // must have no more entries than that, or Dequeue throws
                // InvalidOperationException.
                var num = _nextNumberGenService.GenNextNumStr("SHIPPING_CONTAINER", grid.GroupBy(g => g.FCL_LOGO).Count(), null, _whModel);

                num.ForEach(f => cIds.Enqueue(f));

                // isExist is false here because these containers are built in memory, not loaded
                // from the repository.
                isExist = false;
                // SCONTAINER_UDF10 holds the customers key so each new container can be matched
                // back to its group.
                return customers.Select(s => new shipping_container()
                {
                    SHIPPING_CONTAINER_ID = cIds.Dequeue(),
                    CUSTOMER_ID = s.Value.CUSTOMER_ID,
                    CUSTOMER_NAME = s.Value.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = "20",
                    PICK_MODE = ShippingContainerCreateMode.RFPick,
                    STATUS = statusInt,
                    SCONTAINER_UDF1 = _canPickTaskData.TASK_ID,
                    SCONTAINER_UDF10 = s.Key,

                    CREATED_BY = userid,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_BY = userid,
                    UPDATED_DATE = DateTime.Now,
                }).ToList();
            }

            isExist = true;

            // In this branch UDF10 holds a container id; the map goes from that id to the FCL_LOGO
            // of the first detail carrying it. The customers argument is not used here.
            var groupKeys = CanBindingTaskDetails.GroupBy(g => g.WAVE_PICK_TASK_DETAIL_UDF10).ToDictionary(k => k.Key, v => v.First().FCL_LOGO);
            var containerIds = groupKeys.Keys.ToList();

            // Only containers found in the repository are returned; an id in UDF10 with no stored
            // container is dropped without error.
            var downData = _repo.GetByQuery<shipping_container>(q => containerIds.Contains(q.SHIPPING_CONTAINER_ID));
            downData.ForEach(f =>
            {
                f.STATUS = statusInt;
                // UDF10 gets the FCL_LOGO, the same matching key the new-container branch stores
                // from the customers key.
                f.SCONTAINER_UDF10 = groupKeys[f.SHIPPING_CONTAINER_ID];

                _repo.Update(f);
            });

            return downData;
        }


        #region 拣货任务
        /// <summary>
        /// 更新单次拣货任务状态
        /// </summary>
        void UpdateTaskStatus()
        {
            // Cancelled details are ignored; e.g. statuses {Picked, Cancelled} leave only Picked
            // and give Picked, {Picked, any other} give Picking, and all Cancelled gives
            // Cancelled.
            var canPicks = AllPickTaskDetails.Where(w => w.PICK_STATUS != (decimal)CommonStatus.Cancelled).Select(s => s.PICK_STATUS).Distinct().ToList();

            if (canPicks.Count == 0)
            {
                _canPickTaskData.TASK_STATUS = WaveTaskStatus.Cancelled;
            }
            else if (canPicks.Count == 1 && canPicks.First() == (decimal)OrderStatus.Picked)
            {
                _canPickTaskData.TASK_STATUS = WaveTaskStatus.Picked;
            }
            else
            {
                _canPickTaskData.TASK_STATUS = WaveTaskStatus.Picking;
            }

            _repo.Update(_canPickTaskData);
        }
        #endregion

        public bool BindContainerAsyncPick()
        {
            // The async flag is set before binding so PrintBindContainer and later calls on this
            // instance see it.
            SetAsyncPick(true);

            var res = PrintBindContainer();
            // The task is marked Picked and committed as soon as binding succeeds, before the
            // background pick has run.
            if (res)
            {
                _canPickTaskData.TASK_STATUS = WaveTaskStatus.Picked;
                _repo.Update(_canPickTaskData);

                _unitofWork.Commit(true);
            }

            // User and SSID are read on the request thread and passed in, since the background
            // task runs after this call returns.
            var user = this.LoginUser;
            var userssid = UserSSID;

            // The TaskContext is built on the calling thread and applied inside the task before
            // picking starts.
            var task = new TaskContext();

            new ScopedTask(() =>
            {
                task.SetTaskContext();

                AsyncPick(user, userssid);
            }).Start();

            // Returns the binding result without waiting for the background pick; pick failures
            // are reported by AsyncPick, not to this caller.
            return res;
        }

        void AsyncPick(DTO_LOGIN_USER_INFO user, string userssid)
        {
            // Each attempt resolves a fresh service from a child container and copies this
            // instance's task id, filter, pick quantity and flags into it before calling Pick.
            using (var container = UnityTool.GetCreateChildContainer(_whModel))
            {
                var unity = container.Resolve<GarbetroService>();
                unity.SetTask(_canPickTaskData.TASK_ID);
                unity.SetFilterTaskDetails(_query);
                unity.SetPickQty(_pickQty);
                unity.SetAutoConverge(_isAutoConverge);
                
                unity.SetScanType(true);
                unity.SetAsyncPick(true);
                unity.SetCheckNowUser(_isCheckNowUser);
                try
                {
                    unity.Pick();
                }
                catch (Exception e)
                {
                    // RetryCounter lives on this instance, not the child, so it counts across
                    // retries; starting from 0, the third failure makes it 3 and ends retrying
                    // with alerts.
                    RetryCounter++;
                    if(RetryCounter > 2)
                    {
                        // Only the final failure is logged; earlier ones are retried without
                        // logging.
                        LogEx.LogError(e);

                        var outerLogSetting = CacheMethod.GetSetting("SYS-Garbetro-10099", null, this._unity);

                        // The email alert is sent only when setting SYS-Garbetro-10099 has a value,
                        // and that value is used as the recipient. The in-app message below is
                        // always sent.
                        if (outerLogSetting != null && !string.IsNullOrEmpty(outerLogSetting.VALUE))
                        {
                            new ScopedTask(() => {
                                    MessageTool.SendEmail(
                                        C.R("CustomsDeclaration_000018"),
                                        outerLogSetting.VALUE,
                                        string.Format(C.R("CustomsDeclaration_000019"), _canPickTaskData.TASK_ID, string.IsNullOrEmpty(user.UserName) ? user.UserID : user.UserName, e.Message, LogEx.GetTransactionId()));
                            }).Start();

                        }

                        new ScopedTask(() =>
                        {
                            MessageTool.SendMessage(
                                string.Format(
                                    C.R("CustomsDeclaration_000020"),
                                    string.IsNullOrEmpty(user.UserName) ? user.UserID : user.UserName, _canPickTaskData.TASK_ID, e.Message, LogEx.GetTransactionId()), null, null,
                                    user, userssid, false, user.UserID,
                                    C.R("CustomsDeclaration_000021"));
                        }).Start();
                        return;
                    }
                    // Waits 1 to 9 whole seconds, since the upper bound of Next is exclusive. The
                    // retry is a recursive call inside this using block, so the failed attempt's
                    // child container stays open until the retry finishes.
                    Thread.Sleep(new Random().Next(1, 10) * 1000);
                    AsyncPick(user, userssid);
                }
            }
        }

        public WavePickTaskQueryDTO GetNowTaskData()
        {
            // Maps the current task entity to its query DTO with the shared AutoMapper
            // configuration.
            return WmsAutoMapper.Mapper.Map<wave_pick_task, WavePickTaskQueryDTO>(_canPickTaskData);
        }

        public bool PrintBindContainer()
        {
            // These checks run before any write or transaction, so a failure here leaves nothing
            // to roll back.
            TaskExist();
            CheckTaskByUser();

            CheckCanPickStatus();
            CheckTaskDetailsExist();

            // Binding happens only for picked details not yet bound; a detail counts as bound once
            // UDF10 holds a container id, so a repeated call returns false.
            var CanScanBindingContainer = CanPickTaskDetails.Any(a => a.PICK_STATUS == (int)PickDetailStatus.Picked && string.IsNullOrEmpty(a.WAVE_PICK_TASK_DETAIL_UDF10));

            if(CanScanBindingContainer)
            {
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Groups unbound picked details by FCL_LOGO, one container per group;
                        // customer id and name come from the first detail of each group.
                        var grid = CanPickTaskDetails.Where(w => w.PICK_STATUS == (int)PickDetailStatus.Picked && string.IsNullOrEmpty(w.WAVE_PICK_TASK_DETAIL_UDF10)).GroupBy(g => g.FCL_LOGO);
                        var group = grid.ToDictionary(k => k.Key, v => new CustomerEditDTO
                        {
                            CUSTOMER_ID = v.First().CUSTOMER_ID,
                            CUSTOMER_NAME = v.First().CUSTOMER_NAME
                        });

                        //如果是按托拆分容器的 情况 则需要拆分rf出口

                        var isShipMkPoolUpdated = false;
                        var containerDatas = GenerateShippingContainer(group, ShippingContainerStatus.New, ref isShipMkPoolUpdated);
                        var statuss = GenerateShippingContainerStatus(containerDatas, ShippingContainerStatus.New);

                        // Pairs each group with the container whose SCONTAINER_UDF10 equals its
                        // FCL_LOGO; First throws if a group got no container. This must run before
                        // the loop writes UDF10, because grid is re-evaluated on each enumeration
                        // and bound details would drop out.
                        var collection = grid.ToDictionary(k => containerDatas.First(f => f.SCONTAINER_UDF10 == k.Key), v => v.ToList());
                        _ = this.LoginUser.UserID;

                        #region Do Update

                        foreach (var item in containerDatas)
                        {
                            collection[item].ForEach(f =>
                            {
                                // Writing the container id into UDF10 is what marks the detail as
                                // bound for later calls.
                                f.WAVE_PICK_TASK_DETAIL_UDF10 = item.SHIPPING_CONTAINER_ID;
                                _repo.Update(f);
                            });

                            SplitGridPort(item);

                            this.SetPickLocConverge(item, collection[item].Select(s => new shipping_container_detail
                            {
                                OWNER_ID = s.OWNER_ID,
                                SKU_ID = s.SKU_ID,
                                LOT = s.LOT
                            }).ToList());
                            // Converge status is set to Complete right after SetPickLocConverge
                            // runs for this container.
                            item.LOC_CONVERGE_STATUS = ShippngContainerLocConvergeStatus.Complete.Ordinal();
                            // UDF10 served only to pair containers with groups, so it is cleared
                            // before the insert.
                            item.SCONTAINER_UDF10 = null;
                            AutoFillModelData(item);
                        }


                        // Containers and statuses are inserted only after every container is
                        // processed; the unit of work is then committed before the transaction.
                        _repo.BatchInsert(containerDatas.ToArray());
                        _repo.BatchInsert(statuss.ToArray());
                        #endregion
                        _unitofWork.Commit(true);


                        trans.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A rollback error is logged at debug level and swallowed so the
                            // original exception is the one rethrown.
                            trans.Rollback();
                        }
                        catch (Exception rollEx)
                        {
                            LogEx.LogDebug(rollEx.Message);
                        }

                        throw ex;
                    }

                }
            }

            // False means nothing was waiting to be bound; no transaction was opened.
            return false;
        }

        public void SetCartonNo(string cartonNo)
        {
            _cartonNo = cartonNo;
        }

        void CheckCarton()
        {
            // The carton number must be exactly 14 characters; null or empty fails the same check.
            if (string.IsNullOrEmpty(_cartonNo) || _cartonNo.Length != 14)
            {
                throw new Exception(C.R("当前录入条码非14位，请检查后再次录入"));
            }
        }

        /// <summary>
        /// 查询已经扫描的容器状态
        /// </summary>
        void BuildShippingContainerId()
        {
            // The carton number from SetCartonNo is validated before any query, so SetCartonNo
            // must be called first.
            CheckCarton();

            //查询出货容器
            _toShippingContainer = _repo.Get<shipping_container>(n => n.SCONTAINER_UDF2 == _cartonNo && n.STATUS < ShippingContainerStatus.PartLoad);

            // _toShippingContainer is the container whose SCONTAINER_UDF2 equals the carton and
            // whose status is below PartLoad, or null; CheckContainerStatus checks that result
            // before an id is chosen.
            CheckContainerStatus();


            // A carton with no open container gets a newly generated id; otherwise its existing
            // container id is reused.
            if (_toShippingContainer == null)
            {
                _shippingContainerId = _nextNumberGenService.GenNextNumStr("SHIPPING_CONTAINER", _whModel);
            }
            else
            {
                _shippingContainerId = _toShippingContainer.SHIPPING_CONTAINER_ID;
            }
        }

    }

}
