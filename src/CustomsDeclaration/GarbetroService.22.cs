using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.Common.UserAuthority;
using QueryModel = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Interface;



namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 私有方法
        /// <summary>
        /// 校验是否是新包裹
        /// </summary>
        private void CheckCartonIsUsable(string cartonNo, string customerId) {
            List<shipping_container> cartons = GetShippingContainerSearch(new QueryModel(), cartonNo).ToList();
            // Any carton whose status lies strictly between PartPick and Load is in use, and the
            // message names its status from the shipping-container status code list.
            shipping_container usedCarton = cartons.FirstOrDefault(f => f.STATUS.GetValueOrDefault() > ShippingContainerStatus.PartPick && f.STATUS.GetValueOrDefault() < ShippingContainerStatus.Load);
            if (usedCarton != null) {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);
                throw new Exception(string.Format(C.R("CustomsDeclaration_000087"), cartonNo, setting.GetDetailName(usedCarton.STATUS.ToString())));
            }
            // Only records below PartLoad count for ownership, so cartons already partly loaded or
            // further on do not block reuse by another customer.
            List<shipping_container> loadedCartons = cartons.Where(w => w.STATUS.GetValueOrDefault() < ShippingContainerStatus.PartLoad).ToList();
            if (loadedCartons.Any() && loadedCartons.Any(a => a.CUSTOMER_ID != customerId)) {
                // The message names the first other customer found holding the carton.
                throw new Exception(string.Format(C.R("CustomsDeclaration_000088"), cartonNo, loadedCartons.Where(a => a.CUSTOMER_ID != customerId).First().CUSTOMER_ID));
            }
            // Pack-confirm pick tasks skip the customer prefix check; the status and ownership
            // checks above still apply to them.
            if (_canPickTaskData != null) {
                if (_canPickTaskData.PICK_TASK_TYPE == WavePickTaskMode.PackConfirm.Ordinal().ToString()) {
                    return;
                }
            }
            CheckCustomerMatchContainer(customerId, cartonNo);
        }

        /// <summary>
        /// The customer's comma-separated prefix list in CUSTOMER_UDF19 limits which carton numbers
        /// it may use; a missing customer or an empty list allows any number.
        /// </summary>
        private void CheckCustomerMatchContainer(string customerId, string cartonNo) {
            customer customer = _repo.Get<customer>(q => q.CUSTOMER_ID == customerId, false);
            if (customer != null && !string.IsNullOrEmpty(customer.CUSTOMER_UDF19)) {
                // Matching is a case-sensitive prefix test, e.g. list "AB,CD" accepts "AB123" and
                // rejects "ab123" or "XY1".
                if (!customer.CUSTOMER_UDF19.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList().Any(a => cartonNo.StartsWith(a))) {
                    throw new Exception(C.R("CustomsDeclaration_000089"));
                }
            }
        }
        /// <summary>
        /// 生成新的 containerId
        /// </summary>
        private string GetShippingContainerId(string cartonNo)
        {
            // The carton number is not used; every call draws the next number from the
            // SHIPPING_CONTAINER sequence of the current warehouse.
            return _nextNumberGenService.GenNextNumStr("SHIPPING_CONTAINER", _whModel);
        }
        /// <summary>
        /// 搜索库存数据
        /// </summary>
        /// <returns></returns>
        private List<VInventoryQueryDTO> GetInventoryData(VInventoryQueryDTO SearchDto)
        {
            var parameters = new SearchParameters();
            // Builds the filter from the filled fields of the search object.
            parameters.GetSqlWhereByModel<VInventoryQueryDTO, vinventory>(SearchDto, "");
            // With no search condition at all, nothing is returned instead of reading every
            // inventory row.
            if (!parameters.QueryModel.Items.Any())
            {
                return new List<VInventoryQueryDTO>();
            }
            // Rows with zero or negative available quantity are always excluded.
            parameters.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));
            var dbDats = _unitofWork.DataContext.vinventory.Where(parameters.QueryModel).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<VInventoryQueryDTO>>(dbDats);
        }
        #endregion
        #region IOutbound 的实现
        /// <summary>
        /// 出库-搜索库存
        /// </summary>
        /// <returns></returns>
        public List<InvGrpDataDTO> SearchInventoryDataGrpLpn(VInventoryQueryDTO SearchDto)
        {
            // One row per pallet, owner, item and dates, summing available quantity; LOC starts as
            // the first row's location and is replaced below by the suggested location.
            var dbData = GetInventoryData(SearchDto).GroupBy(g => new { g.LPN_ID, g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID, g.SKU_NAME, g.PRODUCE_DATE, g.EXPIRE_DATE }).Select(s => new InvGrpDataDTO()
            {
                LPN_ID = s.Key.LPN_ID,
                EXPIRE_DATE = s.Key.EXPIRE_DATE,
                LOC = s.First().LOC,
                OWNER_ID = s.Key.OWNER_ID,
                SKU_OWNER_ID = s.Key.SKU_OWNER_ID,
                SKU_ID = s.Key.SKU_ID,
                SKU_NAME = s.Key.SKU_NAME,
                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                AVAILABLE_QTY = s.Sum(s1=>s1.AVAILABLE_QTY),
            }).ToList();
            // Suggestions are computed per owner and item-owner pair, because the move header
            // carries only that pair.
            var dbGrp = dbData.GroupBy(g => new { g.OWNER_ID, g.SKU_OWNER_ID });
            // Line numbers keep rising across groups rather than restarting, so no two move
            // details in one call share a LINE_ID.
            int Idx = 1;
            foreach (var grp in dbGrp)
            {
                var moveDetails = grp.Select(s => new inv_move_detail()
                {
                    LPN_ID = s.LPN_ID,
                    OWNER_ID = s.OWNER_ID,
                    SKU_OWNER_ID = s.SKU_OWNER_ID,
                    SKU_ID = s.SKU_ID,
                    MOVE_QTY = s.AVAILABLE_QTY
                }).ToList();
                moveDetails.ForEach(f => { f.LINE_ID = Idx++; });
                // The move service holds one header and detail set at a time, so it is reset for
                // each group before advising locations.
                _invMoveService.SetData(new inv_move() { OWNER_ID = grp.Key.OWNER_ID, SKU_OWNER_ID = grp.Key.SKU_OWNER_ID }, 0);
                _invMoveService.SetDetails(moveDetails);
                // This fills TO_LOC on the move details passed in; the next line reads the
                // suggestion back from them.
                _invMoveService.CalculationAdviseLoc();
                // Matching uses pallet, owner, item owner and item only, so two grouped rows that
                // differ just in name or dates get the suggestion of the first detail found.
                grp.ForEach(e => { e.LOC = moveDetails.First(f1 => f1.LPN_ID == e.LPN_ID && f1.OWNER_ID == e.OWNER_ID && f1.SKU_OWNER_ID == e.SKU_OWNER_ID && f1.SKU_ID == e.SKU_ID).TO_LOC; });
            }
            return dbData;
        }

        /// <summary>
        /// 出库-搜索库存
        /// </summary>
        /// <returns></returns>
        public List<InvGrpDataDTO> SearchInventoryDataGrpLoc(VInventoryQueryDTO SearchDto)
        {
            // One row per location, owner, item and dates; LPN_ID is only the first pallet found
            // there, so a location holding several pallets shows just one.
            return GetInventoryData(SearchDto).GroupBy(g => new { g.LOC, g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID, g.SKU_NAME, g.PRODUCE_DATE, g.EXPIRE_DATE }).Select(s => new InvGrpDataDTO()
            {
                LPN_ID = s.First().LPN_ID,
                EXPIRE_DATE = s.Key.EXPIRE_DATE,
                LOC = s.Key.LOC,
                OWNER_ID = s.Key.OWNER_ID,
                SKU_OWNER_ID = s.Key.SKU_OWNER_ID,
                SKU_ID = s.Key.SKU_ID,
                SKU_NAME = s.Key.SKU_NAME,
                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                AVAILABLE_QTY = s.Sum(s1 => s1.AVAILABLE_QTY),
            }).ToList();
        }

        #endregion

#if CANNOT_COMPILE // never called; it runs CheckInvCountTaskDatas, left out below
        /// <summary>
        /// RF-盘点-登入-查可以盘点的数据并分派给用户
        /// </summary>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> AssignInvCountTaskByUser()
        {
            // Outside an active task, the task data is loaded first by CheckInvCountTaskDatas.
            if (!_isTasking)
            {
                CheckInvCountTaskDatas();
            }
            var taskIds = _canInvCountTaskDatas.Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList();
            // Reloads every detail of the chosen tasks of the current count type, not just those
            // found earlier.
            _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(n => taskIds.Contains(n.INVCOUNT_TASK_ID) && n.INVCOUNT_DETAIL_TYPE == _invcountDetailType);
            var queryDat = InvcountDetailGroupTaskId(_canInvCountTaskDatas);
            return SortInvCountQueryDtoEx(queryDat);
        }
#endif
#if CANNOT_COMPILE // never called; FillDeviceInteractiveTaskStatus is written nowhere (InvCountQueryDTOEX has no status field it could fill)
        /// <summary>
        /// RF-盘点-登入-获取分派的数据
        /// </summary>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> GetInvCountTaskByUser(QueryModel query = null)
        {
            // 初盘 特点 : 所有未完成的初盘-盘点状态[新建,已发布,盘点中,已盘,已发布重盘,重盘中的,已重盘]
            // 重盘 特点 : 已发布重盘,重盘中的,已盘状态的盘点.
            List<int> invCountStatusNo = new List<int>() { InvCountStatus.Confirmed, InvCountStatus.Closed };
            var invCountStatus = new List<int>();
            // A first count ("FST") sees every unfinished status; any other type sees only the
            // recount statuses.
            if (_invcountDetailType == "FST")
            {
                 invCountStatus.AddRange(new List<int> { InvCountStatus.New, InvCountStatus.CReleased, InvCountStatus.InCounting, InvCountStatus.Counted, InvCountStatus.RCReleased, InvCountStatus.InRecounting, InvCountStatus.Recounted });
            }
            else
            {
                 invCountStatus.AddRange(new List<int> { InvCountStatus.RCReleased, InvCountStatus.InRecounting, InvCountStatus.Recounted });
            }
            var invCounts = _repo.GetQueryableByQuery<inv_count>(n => !invCountStatusNo.Contains(n.INVCOUNT_STATUS_SC) && invCountStatus.Contains(n.INVCOUNT_STATUS_SC)).AsNoTracking();
            // Random counts are never handed out here.
            invCounts = invCounts.Where(p => p.INVCOUNT_TYPE_SC != "RandomCount");
            if (!string.IsNullOrEmpty(_invcountId))
            {
                // A partial count number is enough, since the filter is a contains test.
                invCounts = invCounts.Where(p => p.INVCOUNT_ID.Contains(_invcountId));
            }
            if(query!=null && !query.Items.IsEmpty())
            {
                invCounts = invCounts.Where(query);
            }
            var invCountsL = invCounts.ToList();
            var invcountIds = invCountsL.Select(n => n.INVCOUNT_ID).ToList();
            var userTaskModels = _repo.GetQueryableByQuery<v_inv_count_detail_by_user>(q => invcountIds.Contains(q.INVCOUNT_ID) && !invCountStatusNo.Contains(q.INVCOUNT_STATUS_SC) && q.INVCOUNT_DETAIL_TYPE==_invcountDetailType && !string.IsNullOrEmpty(q.INVCOUNT_TASK_ID));
            var queryList = new List<IQueryable<v_inv_count_detail_by_user>>();
            var  userLisenseManager = _unity.Resolve<UserLisenseManager>();
            // With user licensing off, no tasks are returned at all.
            if (!userLisenseManager.IsTurnOn)
            {
                return new List<InvCountQueryDTOEX>();
            }
            if (IsUseUserAuth)
            {
                var userAuthorityManager = _unity.Resolve<UserAuthorityManager>();
                userAuthorityManager.AddOwnerAuthority();
                userTaskModels = userAuthorityManager.Append(userTaskModels);
            }

            // Without licence options all matching tasks form one query; with them the manager
            // splits them into several queries with their own assignment rules.
            if (UserLisenseOption != null)
            {
                userLisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                userLisenseManager.Init("COUNT","AREA", "ZONE");
                userLisenseManager.CheckUserLisence();
                userLisenseManager.SetCheckUserAreaAuth();
                queryList.AddRange(userLisenseManager.AppendByQuery(userTaskModels));
            }
            else
            {
                queryList.Add(userTaskModels);
            }
            var taskIds = new List<string>();
            var dataDic = new Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>>();
            foreach (var query1 in queryList)
            {
                var invDetails = query1.ToList();
                if (!invDetails.Any())
                    continue;
                var assignRule = userLisenseManager.GetAssignRule(query1);
                // A task already taken by an earlier query is skipped, so each task keeps the
                // first rule that matched it and the dictionary never gets a duplicate key.
                var taskIds1 = invDetails.Select(s => s.INVCOUNT_TASK_ID).Distinct().Except(taskIds).ToList();
                foreach (var tid in taskIds1)
                {
                    dataDic.Add(tid, new Tuple<v_inv_count_detail_by_user, LisenceRuleData>(invDetails.First(n => n.INVCOUNT_TASK_ID == tid), assignRule));
                }
                taskIds.AddRange(taskIds1);
            }
            // All details of the chosen tasks are loaded here, of every count type.
            _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(q => taskIds.Contains(q.INVCOUNT_TASK_ID));
            
            var queryDats = InvcountDetailGroupTaskId2(invCountsL, _canInvCountTaskDatas, dataDic);
            FillDeviceInteractiveTaskStatus(queryDats);
            return SortInvCountQueryDtoEx2(queryDats);
            
        }
#endif
    }
}
