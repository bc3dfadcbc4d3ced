/*
 * Places putaway details four LPNs to a location when their SKU has a size, and returns the
 * details it did not place. Exceute forms whole groups of four distinct LPNs. CreatePutawayTask
 * gets one suggested location per group for the location type in a system setting, has
 * PutawayProcessor create each detail's tasks, commits once and exposes the tasks through Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.TBrarito
{
    /// <summary>
    /// s四库生成上架任务处理器
    /// </summary>
    public class FourLpnGenreatePutawayTaskProcess : Common.Processor.GeneratePutawayTaskProcess.IPutawayGenerateTaskData, IDataProcessorAndFilter<putaway_detail>
    {
        private InboundFunction inboundFunction;
        private PutawayProcessor putawayProcessor;
        private CacheSysSetting sysSetting;
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Its automatic change detection is turned on during task creation and restored
        /// afterwards.
        /// </summary>
        private UnitOfWork<scmwmsContext> oldUnitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// 上架任务
        /// </summary>
        public List<putaway_task_detail> Data { get; private set; }

        /// <summary>
        /// 四库货位里lpn数量
        /// </summary>
        private readonly int lpnLocCount;

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="inboundFunction"></param>
        /// <param name="putawayProcessor"></param>
        public FourLpnGenreatePutawayTaskProcess(InboundFunction inboundFunction,
            PutawayProcessor putawayProcessor, CacheOwnerInfo ownerInfo, CacheSysSetting sysSetting, UnitOfWork<scmwmsContext> oldUnitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.inboundFunction = inboundFunction;
            this.putawayProcessor = putawayProcessor;
            this.ownerInfo = ownerInfo;
            this.sysSetting = sysSetting;
            this.oldUnitOfWork = oldUnitOfWork;
            this.unitOfWork = unitOfWork;
            lpnLocCount = 4;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="putawayDetails"></param>
        public List<putaway_detail> Exceute(List<putaway_detail> putawayDetails)
        {
            // Only the first detail's SKU is checked, so the whole batch is either handled here or
            // returned untouched.
            if (putawayDetails.Count == 0 || !IsSkuValid(putawayDetails.First()))
            {
                return putawayDetails;
            }
            var lpnIdList = putawayDetails.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(n => n.LPN_ID).Distinct().OrderBy(n => n).ToList();
            // Integer division keeps only full groups: 10 distinct LPNs give locCount 2, so the
            // first 8 in sorted order are grouped and the last 2 stay in the returned list.
            int locCount = lpnIdList.Count / lpnLocCount;
            var fourLpnIds = lpnIdList.Take(locCount * lpnLocCount).ToList();
            fourLpnIds = CreatePutawayTask(putawayDetails, fourLpnIds, locCount);
            // Nothing was placed, for example because the location type setting is empty or no
            // location was suggested.
            if (fourLpnIds.Count == 0)
            {
                return putawayDetails;
            }
            // Every distinct LPN was placed and no detail lacks an LPN, so nothing is left to pass on.
            if (lpnIdList.Count == fourLpnIds.Count && !putawayDetails.Any(n => string.IsNullOrEmpty(n.LPN_ID.GetRealString())))
            {
                return new List<putaway_detail>();
            }
            // Keeps details without an LPN and those whose LPN got no location, such as leftovers
            // outside full groups.
            return putawayDetails.Where(n => string.IsNullOrEmpty(n.LPN_ID) || !fourLpnIds.Contains(n.LPN_ID)).ToList();
        }

        /// <summary>
        /// 判断sku是否有效（4库订单需按照实际尺码创建任务）
        /// </summary>
        /// <param name="putaway_detail"></param>
        /// <returns></returns>
        private bool IsSkuValid(putaway_detail putaway_detail)
        {
            var skuModel = ownerInfo.GetSku(putaway_detail.SKU_OWNER_ID ?? putaway_detail.OWNER_ID, putaway_detail.SKU_ID);
            // Valid only when the SKU exists and has a non-empty size; it is looked up under
            // SKU_OWNER_ID, or under OWNER_ID when that is null.
            return skuModel != null && !string.IsNullOrEmpty(skuModel.SKU_SIZE) ? true : false;
        }

        /// <summary>
        /// 生成上架任务
        /// </summary>
        private List<string> CreatePutawayTask(List<putaway_detail> putawayDetails, List<string> fourLpnIds, int fourLpnLocCount)
        {
            var locType = sysSetting.GetSettingValue("SYS-Tbrarito-10007");
            // Without a location type no location is requested and Data keeps its previous value.
            if (string.IsNullOrEmpty(locType)) return new List<string>();
            List<string> contentLpnId = new List<string>();
            //计算上架库位
            var locNoList = inboundFunction.CalcPutawaySuggestLoc(putawayDetails.First(), fourLpnLocCount, locType);
            List<putaway_task_detail> tasks = new List<putaway_task_detail>();
            putawayProcessor.SetProcessData(putawayDetails.First().RECEIPT_ID);
            bool flag = false;
            // flag remembers that detection must be switched off again after the commit.
            if (!oldUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                flag = true;
                oldUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }
            for (int i = 0; i < locNoList.Count; i++)
            {
                var locNo = locNoList[i];
                // Location i takes sorted LPNs i*4 to i*4+3, so with 8 LPNs location 1 gets LPNs
                // 4–7; groups without a returned location are not placed or reported.
                var locLpnIds = fourLpnIds.Skip(i * lpnLocCount).Take(lpnLocCount).ToList();
                foreach (var item in putawayDetails.Where(n => locLpnIds.Contains(n.LPN_ID)))
                {
                    //循环生成上架任务
                    tasks.AddRange(putawayProcessor.CreateTask(item, locNo, false));
                }
                contentLpnId.AddRange(locLpnIds);
            }
            // A single commit covers the tasks of every location.
            unitOfWork.Commit();
            if (flag)
            {
                flag = true;
                oldUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            }
            Data = tasks;
            return contentLpnId;
        }
    }
}
