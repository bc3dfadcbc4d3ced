/*
 * Picks the next batch of pending inventory count details to send to one putdown port. Init loads
 * the count, finds the zone of the port and queries the pending details of that zone and detail
 * type. It then drops details in location groups that hold a non-OK location, or on locations in
 * non-OK passages. The location group of the first remaining detail becomes the batch. The
 * properties expose that batch from fields Init fills, so Init must run first; the check methods
 * throw a BusinessException when the count, the port zone or any pending detail is missing.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Mivirio.CustomizedTasklinkedDB.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvCount
{
    public class MivirioInvCountProcess
    {
        IWorkContext unity;
        CrudRepositoryBase repo;

        /// <summary>
        /// Ids of passages whose STATUS is not "OK"; locations in them are excluded from the
        /// candidate list.
        /// </summary>
        List<decimal> badPassageIdList;
        /// <summary>
        /// 所有货位
        /// </summary>
        private List<location> locations;
        string putdownPort;
        inv_count invCount;
        /// <summary>
        /// Location groups of every location whose STATUS is not "OK"; details in these groups are
        /// never launched.
        /// </summary>
        List<string> expectionLocGroupList;
        location launchLocation;
        List<location> launchLocations;
        /// <summary>
        /// 盘点单
        /// </summary>
        public inv_count InvCount
        {
            get
            {
                return invCount;
            }
        }
        /// <summary>
        /// 实际下发的货位对象（注意Model.Pick中实际下发是取任务的目标库位，而这个是取源库位，当前项目下发库位==任务源库位）
        /// 下发库位
        /// </summary>
        public location LaunchLocation
        {
            get
            {
                return launchLocation;
            }
        }
        /// <summary>
        /// 下发库位列表
        /// </summary>
        public List<location> LaunchLocations
        {
            get
            {
                return launchLocations;
            }
        }
        /// <summary>
        /// 下发储区
        /// </summary>
        public string LaunchZoneId
        {
            get
            {
                return launchZoneId;
            }
        }
        /// <summary>
        /// 下发明细
        /// </summary>
        public List<v_inv_count_detail> LaunchInvCountDetail
        {
            get
            {
                return launchDetails;
            }
        }
        /// <summary>
        /// Number of distinct LPN ids in the batch; for example, details on LPNs A, A and B give 2.
        /// </summary>
        public int CurrentLaunchCount
        {
            get
            {
                return launcLpnIds.Count;
            }
        }
        /// <summary>
        /// 剩余需要下发的货位组
        /// </summary>
        public List<string> NoLaunchLocGroups
        {
            get
            {
                // Reads the unfiltered pending list, so groups removed by FilterInvCountDetail
                // still count as remaining.
                List<string> locs = allNoLaunchDetails.Select(x => x.LOC).ToList();
                return mivirioCommonProcess.AllLocations.Where(x => locs.Contains(x.LOC)).Select(c => c.LOC_GROUP).Distinct().ToList();
            }
        }
        public bool IsNeedMove
        {
            get
            {
                // Passes the launch zone to mivirioCommonProcess, which makes the decision.
                return mivirioCommonProcess.IsMiJiZoneId(launchZoneId);
            }
        }
        /// <summary>
        /// Every pending detail from the query. FilterInvCountDetail builds new lists, so this one
        /// stays unfiltered.
        /// </summary>
        List<v_inv_count_detail> allNoLaunchDetails;
        /// <summary>
        /// Starts as the same list as allNoLaunchDetails and is replaced by filtered copies.
        /// </summary>
        List<v_inv_count_detail> invCountDetails;
        List<v_inv_count_detail> launchDetails;
        string launchZoneId;
        List<string> launcLpnIds;
        private MivirioSuggestLocProcess suggestLocProcess;
        private MivirioCommonProcess mivirioCommonProcess;

        /// <summary>
        /// Resolves the repository and the two Mivirio helpers from the given work context.
        /// </summary>
        public MivirioInvCountProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.suggestLocProcess = unity.Resolve<MivirioSuggestLocProcess>();
            this.mivirioCommonProcess = unity.Resolve<MivirioCommonProcess>();
        }
        /// <summary>
        ///  数据初始化
        /// </summary>
        /// <param name="_invCountId"></param>
        /// <param name="_detailType"></param>
        /// <param name="_putdownPort"></param>
        public void Init(string _invCountId, string _detailType, string _putdownPort)
        {
            this.putdownPort = _putdownPort;
            // 获取盘点单
            invCount = repo.GetByID<inv_count>(_invCountId);
            CheckInvCount();
            // 获取下架口所在储区
            launchZoneId = mivirioCommonProcess.AllLocations.FirstOrDefault(x => x.LOC == putdownPort)?.ZONE_ID;
            // An unknown port leaves launchZoneId null after the lookup above, so this throws.
            CheckPutdownLoc();
            // 查询所有待下发明细
            allNoLaunchDetails = repo.GetByQuery<v_inv_count_detail>(p => p.INVCOUNT_ID == _invCountId && p.ZONE_ID == launchZoneId && p.IC_DUDF2 != "Y" && p.INVCOUNT_DETAIL_TYPE == _detailType && !string.IsNullOrEmpty(p.LPN_ID) && p.LPN_ID != "N/A" && p.INVCOUNT_STATUS_SC == CommonStatus.New);
            // Only details still New, of the requested type, not flagged "Y" in IC_DUDF2 and with
            // a real LPN (not empty and not "N/A") reach this point.
            invCountDetails = allNoLaunchDetails;
            CheckInvCountDetails();
            // 筛选下发货位
            badPassageIdList = repo.GetByQuery<passage>(x => x.STATUS != "OK").Select(x => x.PASSAGE_ID).ToList();
            //巷道问题导致货位不能使用
            locations = mivirioCommonProcess.AllLocations.Where(x => x.IS_ACTIVE == "Y" && x.STATUS == "OK" && !string.IsNullOrEmpty(x.LOC_GROUP) && launchZoneId == x.ZONE_ID && (x.PASSAGE == null || !badPassageIdList.Contains(x.PASSAGE.Value))).ToList();
            // 筛选下发明细

            expectionLocGroupList = mivirioCommonProcess.AllLocations.Where(x => x.STATUS != "OK").Select(x => x.LOC_GROUP).Distinct().ToList();

            // Must run after locations and expectionLocGroupList are set, because filtering and
            // batch selection read them.
            InitLaunchData();
        }
        /// <summary>
        /// 初始化明细数据
        /// </summary>
        private void InitLaunchData()
        {
            // 过滤数据
            FilterInvCountDetail();
            // 获取储区盘点明细
            var firstDetail = invCountDetails.FirstOrDefault();
            // When filtering leaves nothing, the launch fields stay unset.
            if (firstDetail == null)
            {
                return;
            }
            // 重置是否下发
            mivirioCommonProcess.ResetIsPutdown();
            // Runs only when there is a detail to launch, and before the batch fields are set.
            mivirioCommonProcess.SetIsPutdown(true);
            var allLocationGroup = locations.Where(p => p.LOC_GROUP == firstDetail.LOC_GROUP).ToList();
            // 设置下发数据
            launchLocation = allLocationGroup.FirstOrDefault(p => p.LOC == firstDetail.LOC);
            // The group's locations in the order returned by mivirioCommonProcess.SortLoc.
            launchLocations = mivirioCommonProcess.SortLoc(allLocationGroup);
            // The batch is every remaining detail in the same location group as the first one.
            launchDetails = invCountDetails.Where(p => p.LOC_GROUP == firstDetail.LOC_GROUP).ToList();
            launcLpnIds = launchDetails.Select(p => p.LPN_ID).Distinct().ToList();
        }
        /// <summary>
        /// 过滤盘点明细
        /// </summary>
        private void FilterInvCountDetail()
        {
            // 如果有该组货位存在异常，则取消下发
            if (!StringHelper.IsEmpty(expectionLocGroupList))
            {
                LogEx.LogInfo($"盘点货位组{string.Join(",", expectionLocGroupList)}内存在异常货位,不能进行盘点");
                // Removes whole location groups, not just the non-OK locations.
                invCountDetails = invCountDetails.Where(p => !expectionLocGroupList.Contains(p.LOC_GROUP)).ToList();
            }
            // 查询异常巷道
            var badPassageIdList = repo.GetByQuery<passage>(x => x.STATUS != "OK").Select(x => x.PASSAGE_ID).ToList();
            //巷道问题导致货位不能使用

            if (!StringHelper.IsEmpty(badPassageIdList))
            {
                LogEx.LogInfo($"异常巷道{string.Join(",", badPassageIdList)}");
                // Only locations with a positive PASSAGE id can match; this query reads the
                // passages again instead of using the field.
                List<string> locations = mivirioCommonProcess.AllLocations.Where(x => x.PASSAGE != null && x.PASSAGE > 0 && badPassageIdList.Contains(x.PASSAGE.Value)).Select(c => c.LOC).ToList();
                // 移除巷道异常数据
                var allNoUseLocInvCountDetails = invCountDetails.Where(x => locations.Contains(x.LOC)).ToList();
                invCountDetails = invCountDetails.Except(allNoUseLocInvCountDetails).ToList();
            }

            // 移除非目标储区数据
            invCountDetails = invCountDetails.Where(x => x.ZONE_ID == launchZoneId).ToList();

        }
        private void CheckInvCount()
        {
            if (invCount == null)
            {
                throw new BusinessException("未查找到盘点单");
            }
        }
        private void CheckPutdownLoc()
        {
            if (string.IsNullOrEmpty(launchZoneId))
            {
                throw new BusinessException($"未找到下架口{putdownPort}对应储区");
            }
        }
        private void CheckInvCountDetails()
        {
            // Runs on the unfiltered list, so a count whose pending details are all removed later
            // still passes here and ends up with an empty batch.
            if (StringHelper.IsEmpty(invCountDetails))
            {
                throw new BusinessException($"盘点单{invCount.INVCOUNT_ID}对应明细储区{launchZoneId}的托盘已经全部下发完成");
            }
        }
    }
}
