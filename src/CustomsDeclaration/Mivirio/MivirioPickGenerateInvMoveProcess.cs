/*
 * Builds inventory-move detail lines so that stock blocking a pick location can be moved out
 * first. SetShippingAllcateDetails must supply the pick details before GetProcessData runs. For
 * each location group, the pick locations are sorted and the last one marks a cut-off in the
 * sorted inventory. Every inventory entry before that cut-off goes to BuildInvMoveDetail. That
 * method gives each entry a suggested target location in another group. It records each chosen
 * target in filterLocs, so later groups in the same run are never offered it again.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 拣货库生成移位单实现类
    /// </summary>
    public class MivirioPickGenerateInvMoveProcess : MivirioDefaultGenerateInvMoveProcess
    {
        /// <summary>
        /// 待分配明细列表
        /// </summary>
        List<shipping_pick_detail> shippingAllcateDetails;

        /// <summary>
        /// 货位排序处理 (its own instance, since the putdown flag is set for picking)
        /// </summary>
        private MivirioCommonProcess aijiProcess;
        /// <summary>
        /// Resolved lazily on first use and then cached in aijiProcess.
        /// </summary>
        private MivirioCommonProcess aiji => aijiProcess ??= unity.Resolve<MivirioCommonProcess>();

        public MivirioPickGenerateInvMoveProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 基本方法

        /// <summary>
        /// 设置待分配明细列表
        /// </summary>
        /// <param name="data"></param>
        public void SetShippingAllcateDetails(List<shipping_pick_detail> data)
        {
            // The list is stored by reference. GetProcessData reads its LOC values for every
            // group.
            shippingAllcateDetails = data;
        }

        /// <summary>
        /// 获取处理逻辑
        /// </summary>
        /// <returns></returns>
        public override List<InvMoveDetailEditDTO> GetProcessData()
        {
            var detailList = new List<InvMoveDetailEditDTO>();

            // Any exception is logged and then passed on to the caller, so no partial list is
            // returned.
            try
            {
                // The putdown flag is cleared and then set to true before any SortLoc call in the
                // loop below.
                aiji.ResetIsPutdown();
                aiji.SetIsPutdown(true);

                foreach (var locGroup in invLocGroupIdList)
                {
                    var _locList = locList.Where(x => x.LOC_GROUP == locGroup).ToList();//获取货位明细
                    var allocateLocIds = shippingAllcateDetails.Select(c => c.LOC).Distinct().ToList();//获取拣货货位

                    var _allocateLocList = _locList.Where(x => allocateLocIds.Contains(x.LOC)).ToList();//拣货明细对应的货位

                    var sortLocList = aiji.SortLoc(_allocateLocList);//货位排序

                    #region 组装可用库存列表(未拣库存)

                    var _invLocList = invLocList.Where(x => x.LOC_GROUP == locGroup).ToList();
                    var sortInvLocList = SortLocInv(_locList, _invLocList);

                    #endregion

                    //货位排序列表最后位置
                    var lastLoc = sortLocList.LastOrDefault()?.LOC;
                    //库存排序列表中截取最后位置
                    var skipIndex = sortInvLocList.FindIndex(x => x.LOC == lastLoc);//截取后续库存(拣货之后库存)

                    // An index of 0 means the last pick location is first in the inventory order,
                    // so nothing sits in front of it.
                    if (skipIndex != 0)
                    {
                        var _locInvList = sortInvLocList.Take(skipIndex).ToList();//截取前续必须移位的库存
                        // The number of entries to move is also the number of empty target
                        // locations requested.
                        detailList.AddRange(BuildInvMoveDetail(locGroup, _locInvList, _locInvList.Count(), true));
                    }
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw;
            }

            return detailList;
        }

        /// <summary>
        /// 重写组装移位单明细
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locInvList"></param>
        /// <param name="emptyCount"></param>
        /// <param name="isSingleLoc">单个货位分配推荐货位</param>
        /// <returns></returns>
        public override List<InvMoveDetailEditDTO> BuildInvMoveDetail(string locGroup, List<vinventory_location> locInvList, int emptyCount, bool isSingleLoc)
        {
            var detailList = new List<InvMoveDetailEditDTO>();

            //基本检查
            suggestLocProcess.Init(string.Empty, toZoneId, isSingleLoc, string.Empty, d => !filterLocs.Contains(d.LOC) && d.LOC_GROUP != locGroup);

            //根据占用库存数量获取空闲货位
            var locGroupLoc = suggestLocProcess.GetEmptyLocGroupLoc(emptyCount);
            // The fallback order is: a group with emptyCount free locations, then a group with 2
            // free, then a partly empty group with 1.
            if (locGroupLoc.IsEmpty())//没有空间的货位组，则获取2连位的空托货位
                locGroupLoc = suggestLocProcess.GetEmptyLocGroupLoc(2);

            if (locGroupLoc.IsEmpty())//仍没有，则获取部分空闲货位组的货位
                locGroupLoc = suggestLocProcess.GetPartEmtpyLocGroupLoc(1);

            // If no target is found at all, the group gets no move lines and no exception is
            // raised.
            if (locGroupLoc.IsEmpty())
                return detailList;
            LogEx.LogInfo("获取推荐货位:" + string.Join(",", locGroupLoc));

            foreach (var model in locInvList)
            {
                // With fewer targets than entries, the remaining entries get no move line. For
                // example, 3 entries and 2 targets produce 2 lines.
                if (locGroupLoc.Count < 1)
                    break;

                var dto = new InvMoveDetailEditDTO();
                dto.Extend(model);
                // The whole inventory quantity at the location is moved.
                dto.MOVE_QTY = model.INV_QTY;
                dto.TO_LOC = locGroupLoc.FirstOrDefault();

                // Reserving the target here feeds the exclusion filter passed to Init on later
                // calls.
                filterLocs.Add(locGroupLoc.FirstOrDefault());

                detailList.Add(dto);
                // Removing the used target makes the next entry take the next suggested location.
                locGroupLoc.RemoveAt(0);
            }

            return detailList;
        }

        #endregion
    }
}
