/*
 * Picks one putaway location for a pallet (LPN) from its receipt history record and the zone of
 * its putaway port, and exposes it through GetLocs. BuildLoc and ReceiptPutawayFunction both load
 * the LPN id, history record, height and port into instance fields, call Init, then
 * CalculatePutawayLoc, so the methods share state through fields rather than parameters.
 * CalculatePutawayLoc validates the zones, parses the LPN count and rejects finished LPNs before
 * any lookup. Only if SetLocByReceiptDetailKey leaves putawayLoc empty does GetEmptyLocCount
 * choose how many locations to ask for, and GetSuggestionsLoc supplies them; the first one is
 * taken. An empty result ends in a BusinessException.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.IService.RedisKeyStructure;
using SCM.WMS7.Model.Extentions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class MivirioPutawayStrategyFunction : PutawayStrategyBase, ICustomizedFunction
    {
        /// <summary>
        /// Ordinals of two DeviceExcuteStatus values; InitDeviceExecuteLocs keeps only tasks whose
        /// EXECUTE_STATUS is outside this list.
        /// </summary>
        private List<int> statusList = new List<int>() { DeviceExcuteStatus.生成指令.Ordinal(), DeviceExcuteStatus.已下发.Ordinal() };
        private IWorkContext _unity;
        private CrudRepositoryBase repo;
        private bool hasSameKeyInv;
        private bool sameLocGroupHasEmptyLoc;
        /// <summary>
        /// lpnCount is written by CheckReceiptHsitoryLpnCount from RDH_UDF2, and GetEmptyLocCount
        /// compares it with invLpnCount.
        /// </summary>
        private int lpnCount;
        private int invLpnCount;
        /// <summary>
        /// The history's zone must equal one of these two strings exactly, while the port zone
        /// putawayZoneId only has to be contained in one of them as a substring.
        /// </summary>
        private string zoneA01Str;
        private string zoneA02Str;
        private string putawayPort;
        private string putawayZoneId;
        private IQueryable<vinventory_location> invLocQuery;
        private List<string> invLocGroupList;
        private string putawayLoc;
        private string lpnId;
        private receipt_detail_history rdHistory;
        private List<decimal> badPassageIdList;
        private bool hasBasPassage;
        private IQueryable<location> locQuery;
        private string lpnHeight;
        private MivirioSuggestLocProcess suggestLocProcess;
        private MivirioCommonProcess mivirioCommonProcess;
        private List<string> executeLocs;
        public MivirioPutawayStrategyFunction()
        {
        }

        private void CalculatePutawayLoc()
        {
            // The checks run before any location lookup. CheckReceiptHsitoryLpnCount must come
            // before GetEmptyLocCount because it sets lpnCount, which the count choice reads.
            this.CheckZoneIdValidate();
            this.CheckReceiptHsitoryLpnCount();
            this.CheckLpnPutawayComplete();
            this.SetLocByReceiptDetailKey();
            // The count-based search is used only when the earlier step left no location.
            // FirstOrDefault gives null on an empty list, and the next check turns that into an
            // exception.
            if (string.IsNullOrEmpty(putawayLoc))
            {
                (int count, bool isEmptyLoc) = this.GetEmptyLocCount();
                putawayLoc = GetSuggestionsLoc(count, isEmptyLoc).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(putawayLoc))
            {
                throw new BusinessException("未匹配到满足上架条件的货位");
            }
        }

        /// <summary>
        /// 获取空货位数量
        /// </summary>
        private (int count, bool isEmptyLoc) GetEmptyLocCount()
        {
            // The defaults apply when same-key inventory exists and its location group still has
            // an empty location; in that case one empty location is requested. Worked cases when
            // zoneA02Str contains the port zone: 10 pallets against 3 in stock leave a gap of 7,
            // which exceeds 4, so 8 are requested; a gap of 4 requests only 4. Outside that zone,
            // a gap of 2 or more asks for 2 and a gap of 1 asks for 1. A gap of 0 or less switches
            // to partly filled locations.
            int count = 1;
            bool isEmptyLoc = true;//true:匹配空货位  false:匹配非空货位
            if (hasSameKeyInv)
            {
                if (!sameLocGroupHasEmptyLoc)
                {
                    if (zoneA02Str.Contains(putawayZoneId))//在A02区
                    {
                        count = (lpnCount - invLpnCount > 4) ? 8 : 4;
                    }
                    else
                    {
                        if ((lpnCount - invLpnCount) >= 2)
                        {
                            count = 2;
                        }
                        else if ((lpnCount - invLpnCount) == 1)
                        {
                            count = 1;
                        }
                        else
                        {
                            //托盘数量小于相同属性的托盘数量
                            isEmptyLoc = false;
                        }
                    }
                }
            }
            else//没有相同属性的货位
            {
                // Without same-key inventory, the count depends only on the total LPN count. A
                // count of 0 or less keeps the default of one empty location.
                if (zoneA02Str.Contains(putawayZoneId))
                {
                    count = 8;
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
        /// 获取推荐1个以上的货位
        /// </summary>
        private List<string> GetSuggestionsLoc(int count, bool isEmptyLoc = true)
        {
            if (isEmptyLoc)
            {
                // If exactly one empty location was requested, none was found, and zoneA01Str
                // contains the port zone, the search is retried for a pair.
                List<string> locNames = suggestLocProcess.GetEmptyLocGroupLoc(count);
                if (count == 1 && StringHelper.IsEmpty(locNames) && zoneA01Str.Contains(putawayZoneId))
                {
                    locNames = suggestLocProcess.GetEmptyLocGroupLoc(2);
                }
                return locNames;
            }
            else
            {
                return suggestLocProcess.GetPartEmtpyLocGroupLoc(count);
            }
        }

        /// <summary>
        /// 设置指令变量
        /// </summary>
        private void InitDeviceExecuteLocs()
        {
            // Collects the distinct target locations of this receipt's device tasks whose status
            // is not in statusList. It reads rdHistory, so it can only run after that field is
            // set.
            this.executeLocs = this.repo.GetQueryableByQuery<device_interactive_task>(x => x.ORDER_ID == this.rdHistory.RECEIPT_ID && !this.statusList.Contains(x.EXECUTE_STATUS))
                .Select(c => c.TO_LOC).Distinct().ToList();
        }

        /// <summary>
        /// 检查lpn是否已经上架完成
        /// 在过去3个月查询是否还有未上架完成的记录
        /// </summary>
        private void CheckLpnPutawayComplete()
        {
            // RDH_UDF9 equal to "Y" marks this history record as already put away.
            if (this.rdHistory.RDH_UDF9 == "Y")
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(this.rdHistory, false) + "已上架完成");
            }
            // Also rejects the LPN when the query finds no history row for it from the last three
            // months whose RDH_UDF9 differs from "Y".
            if (!this.repo.GetByQuery<receipt_detail_history>(x => x.LPN_ID == this.lpnId && x.CREATED_DATE >= DateTime.Now.AddMonths(-3) && x.RDH_UDF9 != "Y").Any())
            {
                throw new BusinessException("LPN" + this.lpnId + "已上架完成");
            }
        }

        /// <summary>
        /// 校验储区是否正确
        /// </summary>
        private void CheckZoneIdValidate()
        {
            // RDH_UDF1 holds the history's zone. It must be non-empty and exactly equal to one of
            // the two configured zone strings.
            if (String.IsNullOrEmpty(this.rdHistory.RDH_UDF1))
            {
                throw new BusinessException("收货历史记录对应托盘号" + this.rdHistory.LPN_ID + "的储区为空");
            }
            if (zoneA01Str != this.rdHistory.RDH_UDF1 && zoneA02Str != this.rdHistory.RDH_UDF1)
            {
                throw new BusinessException("收货历史记录储区" + this.rdHistory.RDH_UDF1 + "非系统配置中的储区");
            }
            // The port's zone must be set and contained in one of the configured strings, because
            // GetEmptyLocCount and GetSuggestionsLoc branch on that containment.
            if (String.IsNullOrEmpty(putawayZoneId))
            {
                throw new BusinessException("上架口" + putawayPort + "对应储区为空");
            }
            if (!zoneA01Str.Contains(putawayZoneId) && !zoneA02Str.Contains(putawayZoneId))
            {
                throw new BusinessException("上架口" + putawayPort + "对应储区" + putawayZoneId + "非系统配置中的储区");
            }
        }

        /// <summary>
        ///  校验是否正确设置LPN数量
        /// </summary>
        private void CheckReceiptHsitoryLpnCount()
        {
            if (String.IsNullOrEmpty(this.rdHistory.RDH_UDF2))
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(this.rdHistory, false) + "中的LPN数量为空");
            }
            // TryParse writes straight into the lpnCount field. On failure the field becomes 0,
            // but the exception stops the calculation before anything reads it.
            if (!int.TryParse(this.rdHistory.RDH_UDF2, out this.lpnCount))
            {
                throw new BusinessException("收货历史记录" + JsonConvert.JsonSerializer(this.rdHistory, false) + "中的LPN数量转换失败");
            }
        }

        /// <summary>
        /// Returns the single location chosen by the last calculation. If no calculation has run,
        /// the list holds null.
        /// </summary>
        public List<string> GetLocs()
        {
            return new List<string>() { this.putawayLoc };
        }

        /// <summary>
        /// 默认实现的推荐货位功能
        /// </summary>
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            this.lpnId = request.LpnId;
            // Both lookups filter on the request's receipt and LPN. The history row is limited to
            // the last three months, the same window CheckLpnPutawayComplete uses.
            putaway_detail putawayDetail = this.repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == request.ReceiptId && x.LPN_ID == request.LpnId).FirstOrDefault();
            this.rdHistory = this.repo.GetByQuery<receipt_detail_history>(x => x.RECEIPT_ID == request.ReceiptId && x.LPN_ID == request.LpnId && x.CREATED_DATE >= DateTime.Now.AddMonths(-3)).FirstOrDefault();
            // A null or empty PAD_UDF10 is normalised to string.Empty; PAD_UDF9 names the putaway
            // port.
            this.lpnHeight = String.IsNullOrEmpty(putawayDetail.PAD_UDF10)
                ? string.Empty : putawayDetail.PAD_UDF10;
            this.putawayPort = putawayDetail.PAD_UDF9;
            // Init is called only after lpnId, rdHistory, lpnHeight and putawayPort have been
            // assigned, and before the calculation.
            Init(unity);
            this.CalculatePutawayLoc();
            return new List<string>() { this.putawayLoc };
        }

        /// <summary>
        /// 上架
        /// </summary>
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            // Same flow as BuildLoc, but the detail and history are passed in. The result is not
            // returned; callers read it afterwards through GetLocs.
            this.lpnId = putawatyDetail.LPN_ID;
            this.rdHistory = rdhModel;
            this.lpnHeight = String.IsNullOrEmpty(putawatyDetail.PAD_UDF10)
                ? string.Empty : putawatyDetail.PAD_UDF10;
            this.putawayPort = putawatyDetail.PAD_UDF9;
            Init(unity);
            this.CalculatePutawayLoc();
        }

        /// <summary>
        /// 移位
        /// </summary>
        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
        }

        /// <summary>
        /// 补货
        /// </summary>
        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
        }

    }
}
