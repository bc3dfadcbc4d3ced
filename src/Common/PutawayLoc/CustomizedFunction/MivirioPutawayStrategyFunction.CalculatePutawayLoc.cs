/*
 * Picks one putaway location for an LPN that is going into one of two configured zones. BuildLoc
 * and ReceiptPutawayFunction first load the receipt history row, the LPN height and the putaway
 * port into fields. Init then resolves the helper services, reads the two zone settings, looks up
 * the port's zone and builds candidate location queries. CalculatePutawayLoc validates the data,
 * tries a free slot in a location group that already holds stock from the same receipt line, and
 * otherwise asks for empty or partly empty groups. The answer stays in putawayLoc, which GetLocs
 * and BuildLoc return.
 */
using System;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class MivirioPutawayStrategyFunction : PutawayStrategyBase, ICustomizedFunction
    {
        private IWorkContext _unity;
        /// <summary>
        /// Device tasks whose status is in this list (NEW, BLOCK) are ignored when
        /// InitDeviceExecuteLocs collects target locations. Tasks with any other status have their
        /// TO_LOC counted as taken.
        /// </summary>
        private List<int> statusList = new List<int> { EnumExtensions.Ordinal(DeviceExcuteStatus.NEW), EnumExtensions.Ordinal(DeviceExcuteStatus.BLOCK) };
        private CrudRepositoryBase repo;
        /// <summary>
        /// SetLocByReceiptDetailKey sets these two flags, and GetEmptyLocCount reads them to size
        /// the request for empty slots.
        /// </summary>
        private bool hasSameKeyInv = false;
        private bool sameLocGroupHasEmptyLoc = false;
        /// <summary>
        /// lpnCount comes from RDH_UDF2. invLpnCount counts the distinct LPNs of the same receipt
        /// line that are already in stock, so their difference is the number of pallets still to
        /// arrive.
        /// </summary>
        private int lpnCount = 0;
        private int invLpnCount = 0;
        /// <summary>
        /// Zone settings held as strings. Most checks test membership with Contains, which is a
        /// substring match, but CheckZoneIdValidate compares RDH_UDF1 by equality.
        /// </summary>
        private string zoneA01Str = "";
        private string zoneA02Str = "";
        private string putawayPort = "";
        private string putawayZoneId = "";
        private IQueryable<vinventory_location> invLocQuery;
        private List<string> invLocGroupList;
        private string putawayLoc = "";
        private string lpnId = "";
        private receipt_detail_history rdHistory;
        private List<decimal> badPassageIdList;
        private bool hasBasPassage = false;
        private IQueryable<location> locQuery;
        private string lpnHeight;
        private MivirioSuggestLocProcess suggestLocProcess;
        private MivirioCommonProcess mivirioCommonProcess;
        private List<string> executeLocs;

        public MivirioPutawayStrategyFunction() { }

        public MivirioPutawayStrategyFunction(IWmsWorkContext unity) : base(unity)//数据库实例，公用的方法会被所有的类调用，如果_unity不放在这里发生被回收的情况
        {
            statusList = new List<int> { EnumExtensions.Ordinal(DeviceExcuteStatus.NEW), EnumExtensions.Ordinal(DeviceExcuteStatus.BLOCK) };
            _unity = unity;
            repo = _unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Must run after putawayPort and lpnHeight are assigned, because it reads both to find the
        /// port zone and to build the location queries.
        /// </summary>
        public void Init(IWmsWorkContext unity)
        {
            if (_unity == null)
            {
                _unity = unity;
            }
            repo = _unity.Resolve<CrudRepositoryBase>();
            suggestLocProcess = _unity.Resolve<MivirioSuggestLocProcess>();
            mivirioCommonProcess = _unity.Resolve<MivirioCommonProcess>();
            zoneA01Str = mivirioCommonProcess.DuiDuoJiSettingValue;
            zoneA02Str = mivirioCommonProcess.MiJiSettingValue;
            // If the port is not a known location, putawayZoneId becomes null here.
            // CheckZoneIdValidate then rejects it.
            putawayZoneId = repo.GetByID<location>(putawayPort)?.ZONE_ID;
            badPassageIdList = repo.GetByQuery<passage>(x => x.STATUS != "OK").Select(x => x.PASSAGE_ID).ToList();
            // Candidate locations are limited to the port's zone and to locations with no passage
            // or with a passage whose status is "OK".
            suggestLocProcess.Init(string.Empty, string.Empty, false, lpnHeight, d => d.ZONE_ID == putawayZoneId && (d.PASSAGE == null || !badPassageIdList.Contains(d.PASSAGE.Value)));
            locQuery = suggestLocProcess.LocQuery;
            invLocQuery = suggestLocProcess.InvLocQuery;
        }

        /// <summary>
        /// 计算上架储位
        /// </summary>
        private void CalculatePutawayLoc()
        {
            // The order matters. CheckReceiptHsitoryLpnCount fills lpnCount, and
            // SetLocByReceiptDetailKey sets the flags and possibly putawayLoc; GetEmptyLocCount
            // then uses all of these.
            CheckZoneIdValidate();
            CheckReceiptHsitoryLpnCount();
            CheckLpnPutawayComplete();
            //推荐一个储位在该货位
            SetLocByReceiptDetailKey();//按ASN+料号+批号推荐
            if (string.IsNullOrEmpty(putawayLoc))
            {
                var emptyLocCount = GetEmptyLocCount();
                putawayLoc = (GetSuggestionsLoc(emptyLocCount.Item1, emptyLocCount.Item2).FirstOrDefault());
            }
            if (string.IsNullOrEmpty(putawayLoc))
            {
                throw new BusinessException("未匹配到满足上架条件的货位");
            }
        }

        /// <summary>
        /// 获取库位数量
        /// </summary>
        /// <returns></returns>
        private (int, bool) GetEmptyLocCount()
        {
            int count = 1;
            bool isEmptyLoc = true;
            if (hasSameKeyInv)
            {
                if (!sameLocGroupHasEmptyLoc)
                {
                    if (zoneA02Str.Contains(putawayZoneId))
                    {
                        // With 10 LPNs and 3 already stocked, 7 > 4, so 8 slots are requested.
                        // With 5 LPNs and 3 stocked, 4 slots are requested.
                        count = lpnCount - invLpnCount > 4 ? 8 : 4;//区域为迷你区且其他托盘还在路上
                    }
                    else
                    {

                        if (lpnCount - invLpnCount >= 2)//分组剩余货位大余两个时，推荐两个空货位
                        {
                            count = 2;
                        }
                        else if (lpnCount - invLpnCount == 1)
                        {
                            count = 1;
                        }
                        else
                        {
                            isEmptyLoc = false;
                        }
                    }
                }
            }
            else
            {
                // With no stock from the same line, the A02 zone always asks for 8. Elsewhere the
                // request is capped at 2, and an lpnCount of 0 keeps the default of 1.
                if (zoneA02Str.Contains(putawayZoneId))
                {
                    count = 8;//区域为迷你区
                }
                else if (lpnCount >= 2)
                {
                    count = 2;
                }
                else if (lpnCount == 1)
                {
                    count = 1;
                }
            }
            return (count, isEmptyLoc);
        }

        /// <summary>
        /// 获取推荐储位
        /// </summary>
        /// <returns></returns>
        private List<string> GetSuggestionsLoc(int count, bool isEmptyLoc = true)
        {
            List<string> pointLoc;
            if (isEmptyLoc)
            {
                pointLoc = suggestLocProcess.GetEmptyLocGroupLoc(count);
                // In the A01 zone, a failed search for a single empty slot is retried with a
                // request for two.
                if (count == 1 && pointLoc.IsEmpty() && zoneA01Str.Contains(putawayZoneId)) //单深&&没有空货位可上
                {
                    pointLoc = suggestLocProcess.GetEmptyLocGroupLoc(2);//获取两个空货位
                }
            }
            else
            {
                pointLoc = suggestLocProcess.GetPartEmtpyLocGroupLoc(count);//货位未满足条件,判断是否有货位容量大于等于需要扩容的容量
            }
            return pointLoc;
        }

        /// <summary>
        /// 推荐一个储位在该货位
        /// </summary>
        private void SetLocByReceiptDetailKey()
        {
            var invModels = repo.GetByQuery<vinventory>(x => x.RECEIPT_ID == rdHistory.RECEIPT_ID && x.RECEIPT_LINE_ID == rdHistory.RECEIPT_LINE_ID  && (zoneA01Str.Contains(x.ZONE_ID) || zoneA02Str.Contains(x.ZONE_ID)));
            if (invModels.IsEmpty()) return;
            // For an A02 port, stock from the same line but with a different lot makes this step
            // give up, leaving hasSameKeyInv false.
            if (zoneA02Str.Contains(putawayZoneId) && invModels.Any(x => x.LOT != rdHistory.LOT))//先筛选2+X，N肯定不满足，A02区域无跨批次（X暂时不考虑）
            {
                return;
            }
            hasSameKeyInv = true;
            invLpnCount = invModels.Select(x => x.LPN_ID).Distinct().Count();//该ASN+料号+批号的LPNID数量
            var filterInvLocs = invModels.Select(x => x.LOC).Distinct().ToList();//该ASN+料号+批号的LOC
            var locs = locQuery.ToList();//过滤完的货架货位
            var locInvs = invLocQuery.ToList();//已占用货位
            // Only groups that appear in the filtered candidate list count, so stock in
            // bad-passage or other-zone locations adds no group here.
            var locGroups = locs.Where(x => filterInvLocs.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList();//有该key的排、层、档
            var filterInvLocQuery = locInvs.Where(x => locGroups.Contains(x.LOC_GROUP));
            var filterLocQuery = locs.Where(x => locGroups.Contains(x.LOC_GROUP)).ToList();
            foreach (var item in locGroups)
            {
                var itemInvLocs = filterInvLocQuery.Where(x => x.LOC_GROUP == item).Select(c => c.LOC).Distinct().ToList();
                // executeLocs is queried again on each pass. The query does not depend on the
                // group, so every group subtracts the same task targets.
                InitDeviceExecuteLocs();
                itemInvLocs.AddRange(executeLocs);
                var filteredLocs = filterLocQuery.Where(x => x.LOC_GROUP == item && !itemInvLocs.Contains(x.LOC)).ToList();
                if (filteredLocs.Any())
                {
                    sameLocGroupHasEmptyLoc = true;
                    // mivirioCommonProcess orders the free locations in the group, and the first
                    // of them is used.
                    putawayLoc = mivirioCommonProcess.GetSuggestLoc(filteredLocs).FirstOrDefault();//返回同一货位组中第一个推荐的空货位
                    return;
                }
            }
        }

        /// <summary>
        /// Collects the distinct target locations of device tasks for this receipt whose status is
        /// not in statusList.
        /// </summary>
        private void InitDeviceExecuteLocs()
        {
            executeLocs = repo.GetQueryableByQuery<device_interactive_task>(x => x.ORDER_ID == rdHistory.RECEIPT_ID && !statusList.Contains(x.EXECUTE_STATUS), false).Select(c => c.TO_LOC).Distinct().ToList();
        }
        
        /// <summary>
        /// 检查LPN是否已全部收货并上架
        /// </summary>
        private void CheckLpnPutawayComplete()
        {
            if (rdHistory.RDH_UDF9 == "Y")
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(rdHistory, false) + "已上架完成");
            }
            if (!repo.GetByQuery<receipt_detail_history>(x => x.LPN_ID == lpnId && x.CREATED_DATE >= DateTime.Now.AddMonths(-3) && x.RDH_UDF9 != "Y").Any())
            {
                throw new BusinessException("LPN" + lpnId + "已上架完成");
            }
        }
        
        /// <summary>
        /// The receipt's zone must match one setting exactly, while the port's zone only has to be
        /// contained in one of them.
        /// </summary>
        private void CheckZoneIdValidate()
        {
            if (string.IsNullOrEmpty(rdHistory.RDH_UDF1))
            {
                throw new BusinessException("收货历史记录对应托盘号" + rdHistory.LPN_ID + "的储区为空");
            }
            if (zoneA01Str != rdHistory.RDH_UDF1 && zoneA02Str != rdHistory.RDH_UDF1)
            {
                throw new BusinessException("收货历史记录储区" + rdHistory.RDH_UDF1 + "非系统配置中的储区");
            }
            if (string.IsNullOrEmpty(putawayZoneId))
            {
                throw new BusinessException("上架口" + putawayPort + "对应储区为空");
            }
            if (!zoneA01Str.Contains(putawayZoneId) && !zoneA02Str.Contains(putawayZoneId))
            {
                throw new BusinessException("上架口" + putawayPort + "对应储区" + putawayZoneId + "非系统配置中的储区");
            }
        }

        private void CheckReceiptHsitoryLpnCount()
        {
            if (string.IsNullOrEmpty(rdHistory.RDH_UDF2))
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(rdHistory, false) + "中的LPN数量为空");
            }
            // A value that is not an integer, such as "2a", fails the parse and throws. A
            // successful parse stores the count straight into lpnCount.
            if (!int.TryParse(rdHistory.RDH_UDF2, out lpnCount))
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(rdHistory, false) + "中的LPN数量转换失败");
            }
        }
        
        /// <summary>
        /// Returns a single-item list. Before any calculation, the item is the initial empty
        /// string.
        /// </summary>
        public List<string> GetLocs()
        {
            return new List<string> { putawayLoc };
        }

        /// <summary>
        /// 用于上架挪出功能
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            lpnId = request.LpnId;
            var putawayDetail = repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == request.ReceiptId && x.LPN_ID == request.LpnId).FirstOrDefault();
            rdHistory = repo.GetByQuery<receipt_detail_history>(x=>x.RECEIPT_ID == request.ReceiptId && x.LPN_ID == request.LpnId && x.CREATED_DATE >= DateTime.Now.AddMonths(-3)).FirstOrDefault();
            lpnHeight = string.IsNullOrEmpty(putawayDetail.PAD_UDF10) ? string.Empty : putawayDetail.PAD_UDF10;
            putawayPort = putawayDetail.PAD_UDF9;
            Init(unity);
            CalculatePutawayLoc();
            return new List<string> { putawayLoc };
        }

        /// <summary>
        /// Follows the same flow as BuildLoc but takes the records from the caller. The chosen
        /// location is read afterwards through GetLocs.
        /// </summary>
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            lpnId = putawatyDetail.LPN_ID;
            rdHistory = rdhModel;
            lpnHeight = string.IsNullOrEmpty(putawatyDetail.PAD_UDF10) ? string.Empty : putawatyDetail.PAD_UDF10;
            putawayPort = putawatyDetail.PAD_UDF9;
            Init(unity);
            CalculatePutawayLoc();
        }
        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {

        }
        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {

        }
    }
}
