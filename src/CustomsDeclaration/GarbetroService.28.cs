/*
 * Cancels the picking behind a fully picked shipping container, and moves detail rows from one
 * picked container into another. Validators run first and store the located source container in
 * _shippingContainer and, for moves, the target in _toShippingContainer. Later steps read those
 * fields, so the checks must run before the work. Cancelling resolves the container's pick rows
 * and splits any pick shared with other containers. It then cancels picking and allocation per
 * order line, posts confirmed cancel-pick inventory moves per owner and deletes the container.
 * Each write operation runs in one database transaction that is rolled back, with the unit of work
 * reset, on any exception.
 */
using Autofac.Core;
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nest;
using Panda.DynamicWebApi;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Filter;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.CommonFilters;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Consts;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DataAccess.SqlServer;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FtpEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TxMsgEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FwApp.EntityMap.WMS;
using SCM.Contract.Common.Filters;
using SCM.Contract.Common.Master.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.DTO.QueryDTO;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile.ServiceDependence;
using SCM.Contract.Mobile.Transaction;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi.WMS;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.ServiceDependence;
using SCM.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.App;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryCustomObject;
using SCM.WMS7.EntityMap.WMS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ActionValidator;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Converter;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SQLGenerater;
using SCM.WMS7.Service.Common.Validator;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.TX;
using SCM.WMS7.Service.WaveNwcSummary;
using SCM.WMS7.Service.WMSOut;
using SCM.WMS7.Service.WMSOutDict;
using SCM.WMS7.Service.WMSRcv;
using SCM.Common.Filters;
using SCM.Contract.Course.IService;
using SCM.Contract.Course.Model;
using SCM.Contract.Express.DTO.QueryDTO;
using SCM.Contract.Express.IService;
using SCM.Contract.Infrastructure;
using SCM.Contract.Infrastructure.Config;
using SCM.Contract.Infrastructure.Filter;
using SCM.Contract.Infrastructure.Services;
using SCM.Contract.Log.SerivceDependence;
using SCM.Contract.Message.DTO;
using SCM.Contract.Message.DTO.QueryDTO;
using SCM.Contract.Message.IService;
using SCM.Contract.Message.WebSocket;
using SCM.Contract.Mobile.IService;
using SCM.Contract.RoleMange.DTO.QueryDTO;
using SCM.Contract.RoleMange.IService;
using SCM.Contract.TMS7.ServiceDependence;
using SCM.Contract.WebApi.DTO;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.ActionValidator;
using SCM.Contract.WMS7.ActionValidator.WMSBaseValidatorRule;
using SCM.Contract.WMS7.Config;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Component;
using SCM.Contract.WMS7.DTO.Edit;
using SCM.Contract.WMS7.DTO.Excel;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.QueryCustomObject;
using SCM.Contract.WMS7.Filter;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.PopForm;
using SCM.Contract.WMS7.ServiceDependence.Common;
using SCM.Contract.WMS7.ServiceDependence.Converter;
using SCM.Contract.WMS7.Transaction.RfHost;
using SCM.Contract.WMS7.TxModel.Outbound;
using SCM.WMS7.DTO.Edit.PopForm;
using SCM.WMS7.Service.IService.PopForm;
using SCM.WMS7.Service.Outbound.PopFormProvider;
using SCM.WMS7.Service.Outbound.PrintProvider;
using SCM.WMS7.Service.UDF;
using SCM.WebApi.Contract.WMS.Transaction;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using SCM.Contract.WMS7.EntityMap;
using SCM.WMS7.DTO.Edit.Move;
using SCM.WMS7.Service.Outbound.ATOProvider;
using static SCM.WMS7.Service.CustomsDeclaration.CustomsDeclarationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 整箱取消
        /// </summary>
        public void CancelShippingContainersByCartonNo()
        {
            // 基础校验
            CheckCarton();
            //集货库位不能取消
            CheckCancelContainerPickToLoc();
            // Only containers in Pick status qualify for cancelling. The search must return
            // exactly one container, otherwise the carton is ambiguous or not fully picked.
            var containers = GetShippingContainerSearch(new QueryModel
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem(){
                        Field="STATUS",
                        Method =QueryMethod.Equal,
                        Value = ShippingContainerStatus.Pick
                    }
                }
            }).ToList();
            // An empty result also fails the count check, so both conditions throw the same error.
            // The Any test is therefore covered by the count test.
            if (!containers.Any() || containers.Count != 1)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000098"));
            }
            _shippingContainer = containers.First();
            // The container's own detail rows decide which picks are cancelled and by how much.
            var details = _repo.GetByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == _shippingContainer.SHIPPING_CONTAINER_ID, true, false);
            if (details == null || !details.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000099"));
            }
            // Several detail rows can share one PICK_ID, so the ids are made distinct before they
            // are matched to pick rows.
            var pickIds = details.Select(s => s.PICK_ID).Distinct().ToList();

            // Only picks still in ALLOCATED or FULLPICKED status can be cancelled.
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID) && new int[] { OutboundConstText.OrderStatusSC.ALLOCATED, OutboundConstText.OrderStatusSC.FULLPICKED }.Contains(q.ORDER_STATUS_SC), true, false);
            // Each distinct pick id must match one cancellable pick row. For example, two pick ids
            // where one has already been cancelled give one row against two ids, and the whole
            // cancel is refused.
            if (pickDetails.Count != pickIds.Count)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000100"));
            }

            // These rows come from every container, not only this one. They show whether a pick's
            // quantity is spread over several containers.
            var pickcontainers = _repo.GetByQuery<shipping_container_detail>(p => pickIds.Contains(p.PICK_ID), true, false);
            // Splitting picks, cancelling, moving stock and deleting the container either all
            // commit or all roll back together.
            using (var tx = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var cancelOldPidPicks = new List<shipping_pick_detail>();
                    // Quantity to cancel per pick id. For example, rows P1×3 and P1×2 in this
                    // container give {P1: 5}.
                    var groPickDatas = details.GroupBy(g => g.PICK_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.SCONTAINER_QTY));
                    var _infoSer = _unity.Resolve<OutboundInfoService>();
                    Dictionary<string, decimal> needDelKv = new Dictionary<string, decimal>();
                    Dictionary<string, decimal> needAddKv = new Dictionary<string, decimal>();
                    foreach (var grpPickItem in groPickDatas)
                    {
                        // When a pick has more than one container detail row, only this
                        // container's share is split into a new pick detail. The new pick detail
                        // is then cancelled instead of the whole original pick.
                        if (pickcontainers.Where(p => p.PICK_ID == grpPickItem.Key).Count() > 1)//当前组装去取消多容器时 则产生新拣货单
                        {
                            _infoSer.SetOutboundInfoOptions(new OutboundInfoOptions { IsCheckSplitPickContainerQty = false });
                            // Split-quantity checking is switched off just before this call, so
                            // the split is not rejected against the container quantities.
                            var newPid = _infoSer.SaveSplitPickDetail(_unity, grpPickItem.Key, grpPickItem.Value.Value);
                            // The original pick row is replaced in the working list by the split
                            // one. The later cancel loop then only sees the new pick.
                            pickDetails.RemoveAll(p => p.PICK_ID == grpPickItem.Key);
                            pickDetails.Add(newPid);
                            needDelKv.Add(grpPickItem.Key, grpPickItem.Value.Value);
                            needAddKv.Add(newPid.PICK_ID, grpPickItem.Value.Value);
                        }
                    }
                    //移除旧pickid数据
                    foreach (var rItem in needDelKv)
                    {
                        // The quantity dictionary is re-keyed from the old pick id to the new one.
                        // Continuing the example, {P1: 5} becomes {N1: 5}, so the lookup by
                        // PICK_ID below finds every pick in the list.
                        if (groPickDatas.ContainsKey(rItem.Key))
                        {
                            groPickDatas.Remove(rItem.Key);
                        }
                    }
                    //加入新pickid
                    foreach (var rItem in needAddKv)
                    {
                        if (!groPickDatas.ContainsKey(rItem.Key))
                        {
                            groPickDatas.Add(rItem.Key, rItem.Value);
                        }
                    }
                    // Picks are cancelled per order line, because the pick and allocation
                    // processors are loaded with one order and line at a time.
                    var groDatas = pickDetails.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }).ToList();
                    foreach (var item in groDatas)
                    {
                        // Each pick row is paired with the quantity to cancel, which may be only
                        // part of its picked quantity.
                        var pickDicData = item.ToDictionary(n => n, n => groPickDatas[n.PICK_ID].GetValueOrDefault());
                        // The two true flags and the call order matter here. The pick processor
                        // must be loaded and cancelled before the allocation processor reads its
                        // Detail, Order and PickDetails.
                        _pickProc.SetProcessData(item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true);
                        _pickProc.SetPickDetails(pickDicData);
                        _pickProc.Cancel(item.ToList());
                        _allocationProc.SetProcessData(_pickProc.Detail, true, true, _pickProc.Order, true);
                        _allocationProc.Cancel(_pickProc.PickDetails);
                        // The cancelled pick rows are gathered so that their stock can be moved
                        // back afterwards.
                        cancelOldPidPicks.AddRange(_pickProc.PickDetails);
                    }

                    //如果存在集货区货位，取消后库存移动需要
                    var ownerGroup = cancelOldPidPicks.GroupBy(g => g.OWNER_ID).ToList();
                    // One confirmed inventory move of type CancelPicked is built per owner. It
                    // carries that owner's cancelled picks as detail lines.
                    foreach (var owner in ownerGroup)
                    {
                        SetOwnerSku(owner.Key);
                        InvMoveEditDTO invMove = BulkShortageBuildInvMoveInfo();
                        invMove.MOVE_TYPE_SC = InvMoveType.CancelPicked;
                        // The distinct shipping order ids are joined with commas and cut to their
                        // first 100 characters. For example, a 130-character list keeps only its
                        // first 100 characters.
                        invMove.EXTERNAL_MOVE_ID2 = string.Join(",", owner.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray());
                        if (invMove.EXTERNAL_MOVE_ID2.Length > 100)
                        {
                            invMove.EXTERNAL_MOVE_ID2 = invMove.EXTERNAL_MOVE_ID2.Substring(0, 100);
                        }
                        invMove.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                        // The move header must be set on the service before the details are built
                        // from _invMoveService.Order.
                        _invMoveService.SetData(invMove, true);

                        List<InvMoveDetailEditDTO> invMoveDetail = BulkShortageBuildInvMoveDetailInfo(_invMoveService.Order, owner.ToList());
                        invMoveDetail.ForEach(f => { f.MOVE_STATUS_SC = InvMoveStatus.Confirmed; });
                        List<SyncResult> syncResults = _invMoveService.AddDetails(invMoveDetail);

                        //实体处理结果
                        if (syncResults.Any(a => a.IS_OK == "N"))
                        {
                            // The first failed detail result aborts the whole operation, and the
                            // catch below rolls back the transaction.
                            throw new BusinessException(syncResults.First(f => f.IS_OK == "N").ERROR_MSG);
                        }

                        // The detail lines are completed only after every line has been added
                        // successfully.
                        _invMoveService.AddComplatedDetails(false);
                    }
                    //删除容器
                    _containerService.DeleteMain(new List<string>() { _shippingContainer.SHIPPING_CONTAINER_ID }, new int[]
                    {
                        ShippingContainerStatus.Pick
                    });
                    // The container is deleted only while it is still in Pick status, and only
                    // after all moves succeed.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // A failure during reset or rollback is only logged, so the original exception
                    // is still the one raised to the caller.
                    try
                    {
                        _unitofWork.Reset();
                        tx.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }

                    throw ex;
                }
            }
        }

        /// <summary>
        /// These SKUs are stored for the next ShippingContainerSplitMerge call. A null or empty
        /// list means that call moves the whole container.
        /// </summary>
        public void SetSplitMergeSkus(List<ShippingContainerMoveSkuDTO> Skus)
        {
            _splitMergeSkus = Skus;
        }

        /// <summary>
        /// Returns true for a whole-container move. For a by-SKU move it first checks that every
        /// entry has a SKU id and a positive quantity, and returns false when they pass.
        /// </summary>
        private bool CheckSplitMergeSkus()
        {
            //如果为空则是整箱分拣
            if (_splitMergeSkus == null || !_splitMergeSkus.Any())
                return true;
            if (_splitMergeSkus.Any(a => string.IsNullOrEmpty(a.SkuId)))
            {
                throw new Exception(C.R("CustomsDeclaration_000101"));
            }
            // The quantity is converted with GetDecValue before the check. A zero or negative
            // value, such as 0 or -1, rejects the whole list.
            if (_splitMergeSkus.Any(a => CommonMethod.GetDecValue(a.Qty) <= 0))
            {
                throw new Exception(C.R("CustomsDeclaration_000102"));
            }
            return false;
        }

        /// <summary>
        /// 选择商品分拣（生成新的容器）
        /// </summary>
        /// <param name="newCartonNo"></param>
        public void ShippingContainerSplitMerge(string newCartonNo)
        {
            // The order of these checks matters. The source and target lookups fill
            // _shippingContainer and _toShippingContainer, which CheckFromToContainerInfo then
            // compares.
            CheckCarton();
            CheckNewCarton(newCartonNo);
            CheckSetFromContainer();
            // This returns the existing target container's id, or a generated id when no container
            // exists for the new carton number yet.
            var newContainerid = CheckSetToContainer(newCartonNo);
            CheckFromToContainerInfo();
            bool isMoveAll = CheckSplitMergeSkus();
            // Two separate service instances keep the source and target containers' state apart
            // within the same unit of work.
            var fromContainerSer = new ShippingContainerService(_unity);
            var toContainerSer = new ShippingContainerService(_unity);

            using (var tx = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //选出数据
                    fromContainerSer.SetShippingContainer(_shippingContainer);
                    fromContainerSer.SetIsMove(isMoveAll);
                    toContainerSer.SetShippingContainer(_toShippingContainer);
                    // The moved detail rows are removed from the source and returned, either all
                    // of them or only the chosen SKU quantities.
                    var details = isMoveAll ? fromContainerSer.DeleteAllDetails() : fromContainerSer.DeleteDetailsBySku(_splitMergeSkus);
                    foreach (var detail in details)
                    {
                        // Each moved row records the container it came from.
                        detail.SHIPPING_FROM_CONTAINER_ID = fromContainerSer.Order.SHIPPING_CONTAINER_ID;
                    }
                    // A target that does not exist yet is created as a copy of the source
                    // container's header.
                    if (!toContainerSer.IsExist)
                    {
                        var containerDto = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(fromContainerSer.Order);
                        // Totals, audit fields, dimensions, convergence data, print record and
                        // transaction id are cleared, so the new container does not inherit the
                        // source's values.
                        containerDto.ClearProperties("TOTAL_QTY", "TOTAL_CASE_QTY", "WHOLE_CASE_QTY", "MIXED_CASE_QTY", "TOTAL_NET_WGT", "TOTAL_GROSS_WGT",
                            "TOTAL_VOLUME", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "PRINT_RECORD", "TRANSACTION_ID",
                            "LENGTH", "WIDTH", "HEIGHT", "LOC_CONVERGE", "LOC_CONVERGE_STATUS", "CONVERGE_BY", "CONVERGE_DATE", "SORTING_PORT");//去掉
                        containerDto.SHIPPING_CONTAINER_ID = newContainerid;
                        containerDto.SCONTAINER_UDF2 = newCartonNo;
                        containerDto.IS_EDI_SYNC = "N";

                        containerDto.STATUS = ShippingContainerStatus.New;
                        containerDto.LOC_CONVERGE_STATUS = ShippngContainerLocConvergeStatus.NotAssignedConvergeLoc.Ordinal();
                        // The new container starts in New status with no convergence location.
                        // PartPick then moves it on from New.
                        toContainerSer.Create(containerDto, true, false);
                        toContainerSer.PartPick();
                    }

                    // The moved rows are attached to the target, whether it was just created or
                    // already existed.
                    toContainerSer.UpdateDetails(details);

                    // The source counts as emptied when everything was moved, or when moving by
                    // SKU left it with no details.
                    bool isOverSource = isMoveAll || fromContainerSer.Details.Count == 0;

                    fromContainerSer.Order.SCONTAINER_UDF3 = C.R("CustomsDeclaration_000103");
                    // The target id is appended to the source's comma-separated UDF4 list, which
                    // is limited to 500 characters by ConcatStr.
                    fromContainerSer.Order.SCONTAINER_UDF4 = CommonMethod.ConcatStr(fromContainerSer.Order.SCONTAINER_UDF4, ',', 500, true, toContainerSer.Order.SHIPPING_CONTAINER_ID);
                    if (isOverSource)
                    {
                        fromContainerSer.Close();
                    }

                    // Pending unit-of-work changes are saved before the database transaction
                    // commits.
                    _unitofWork.Commit(true);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        tx.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }

                    throw ex;
                }
            }
        }

        /// <summary>
        /// Finds the single source container below PartLoad status and rejects it unless it is
        /// PartPick or Pick and not yet reviewed. A Pick container must also not be converged, and
        /// every container must still have detail rows. The result is stored in _shippingContainer.
        /// </summary>
        private void CheckSetFromContainer()
        {
            var containers = GetShippingContainerSearch(new QueryModel
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem(){
                        Field="STATUS",
                        Method =QueryMethod.LessThan,
                        Value = ShippingContainerStatus.PartLoad
                    }
                }
            }).ToList();
            // No match and several matches are reported with different errors.
            if (!containers.Any())
            {
                throw new BusinessException(C.R("未查询到请扫描录入正确的容器号"));
            }
            if (containers.Count != 1)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000105"));
            }
            _shippingContainer = containers.First();
            if (_shippingContainer.STATUS >= ShippingContainerStatus.Review)
            {
                throw new BusinessException(C.R("当前容器已复核"));
            }
            // Status must be exactly PartPick or Pick. A null status counts as 0 here.
            if (!(new int[] { ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick }.Contains(_shippingContainer.STATUS.GetValueOrDefault())))
            {
                throw new BusinessException("当前容器还未拣货");
            }

            // Only a fully picked container can already be converged, so the convergence check
            // applies to Pick status alone.
            if (_shippingContainer.STATUS == ShippingContainerStatus.Pick)
            {
                if (_shippingContainer.LOC_CONVERGE_STATUS == ShippngContainerLocConvergeStatus.ConvergeComplete.Ordinal())
                {
                    throw new BusinessException("当前容器已集货");
                }
            }

            // The count runs in the database through the queryable, without loading the rows.
            if (_repo.GetQueryableByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == _shippingContainer.SHIPPING_CONTAINER_ID, false)
                .Count() == 0)
            {
                throw new BusinessException(C.R("来源容器明细不能为空"));
            }
        }

        /// <summary>
        /// Looks up containers for the new carton number that are below PartLoad status, and stores
        /// the first match in _toShippingContainer. The flag picks between two modes: validating an
        /// existing target, or returning an id for the move.
        /// </summary>
        private string CheckSetToContainer(string newCartonNo, bool isBuildnewCartonNo = true)
        {
            var containers = GetShippingContainerSearch(new QueryModel
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem(){
                        Field="STATUS",
                        Method =QueryMethod.LessThan,
                        Value = ShippingContainerStatus.PartLoad
                    }
                }
            }, newCartonNo).ToList();
            // Validation mode, used by GetToShippingContainer. No match is allowed, meaning the
            // carton will become a new container. Several matches, or a match that is reviewed or
            // not yet picked, are rejected.
            if (!isBuildnewCartonNo)
            {
                if (containers.Any() && containers.Count != 1)
                {
                    throw new BusinessException(C.R("请扫描录入正确的容器号"));
                }
                _toShippingContainer = containers.FirstOrDefault();
                if (_toShippingContainer != null && _toShippingContainer.STATUS >= ShippingContainerStatus.Review)
                {
                    throw new BusinessException(C.R("当前容器已复核"));
                }
                if (_toShippingContainer != null && !(new int[] { ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick }.Contains(_toShippingContainer.STATUS.GetValueOrDefault())))
                {
                    throw new BusinessException("当前容器还未拣货");
                }
            }
            else
            {
                // Id mode, used by the move. The target itself is not status-checked here, and an
                // existing target's id wins over generating a new one.
                _toShippingContainer = containers.FirstOrDefault();
                if (_toShippingContainer != null)
                {
                    return _toShippingContainer.SHIPPING_CONTAINER_ID;
                }
                if (isBuildnewCartonNo)
                {
                    return GetShippingContainerId(newCartonNo);
                }
            }
            // Only the validation mode reaches this line, because the other branch always returns.
            // The carton number itself is returned as is.
            return newCartonNo;
        }

        /// <summary>
        /// Besides returning the source container, this call leaves it stored in
        /// _shippingContainer.
        /// </summary>
        public ShippingContainerQueryDTO GetFromShippingContainer()
        {
            CheckCarton();
            CheckSetFromContainer();
            return WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerQueryDTO>(_shippingContainer);
        }

        /// <summary>
        /// 获取新容器
        /// </summary>
        /// <returns></returns>
        public ShippingContainerQueryDTO GetToShippingContainer(string newCartonNo)
        {
            // No container id is generated here. _toShippingContainer stays null when the carton
            // number matches no container.
            CheckNewCarton(newCartonNo);
            CheckSetToContainer(newCartonNo, false);
            return WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerQueryDTO>(_toShippingContainer);
        }

        /// <summary>
        /// Skips all checks when no source is set, or when the target is new. Otherwise source and
        /// target must be different containers of the same customer.
        /// </summary>
        private void CheckFromToContainerInfo()
        {
            if (_shippingContainer == null)
                return;
            if (_toShippingContainer != null)
            {
                if (_shippingContainer.SHIPPING_CONTAINER_ID == _toShippingContainer.SHIPPING_CONTAINER_ID)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000107"));
                }
                if (_shippingContainer.CUSTOMER_ID != _toShippingContainer.CUSTOMER_ID)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000108"));
                }

                // The wave compatibility check runs only after the identity and customer checks
                // pass.
                CheckFromToContainerWaveInfo();
            }
        }
    }
}
