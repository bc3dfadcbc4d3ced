/*
 * Handles stock-take (inventory count) work in the base-info service. It fills progress figures on
 * count-sheet DTOs, pages count-detail and count-serial queries narrowed by login user and
 * warehouse area or location rights, and submits or resets counted lines. Submission and reset
 * pass the per-line work to InvInfoService, which returns messages; the first message with IS_OK
 * "N" becomes a BusinessException. Around that work each method turns off EF automatic change
 * detection, calls DetectChanges once at the end, then commits. ExecInvCountByLocSku first
 * preloads the sheet, its details, count rules and SKU caches into a cache object, hands it to
 * InvInfoService, then submits through BatchExecInvCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
        : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 补充盘点单数据
        /// </summary>
        /// <param name="invCountList"></param>
        /// <param name="detailSearch"></param>
        private void FillInvCountData(IList<InvCountEditDTO> invCountList, QueryModel detailSearch = null)
        {
            // A null or empty list returns at once and nothing is queried or changed.
            if (invCountList == null || !invCountList.Any())
            {
                return;
            }
            var dataContext = unity.Resolve<CrudRepositoryBase>();
            // First-count phase: a sheet in one of these statuses gets its figures from FST detail
            // rows.
            var realingCountStatus = new List<int>()
            {
                InvCountStatus.CReleased, InvCountStatus.InCounting, InvCountStatus.Counted
            };
            // Recount phase: a sheet in one of these statuses gets its figures from REC detail
            // rows.
            var recingCountStatus = new List<int>()
            {
                InvCountStatus.RCReleased, InvCountStatus.InRecounting, InvCountStatus.Recounted
            };
            // Detail statuses that count as unfinished; Counted and Recounted are left out, so
            // finished rows only add to TASK_COUNT.
            var unCompleteStatus = new List<int>()
            {
                InvCountStatus.New, InvCountStatus.CReleased, InvCountStatus.InCounting, InvCountStatus.RCReleased, InvCountStatus.InRecounting,
            };
            // Details for every sheet are loaded in one query, and the per-sheet figures below are
            // then computed in memory.
            var invCountIds = invCountList.Select(p => p.INVCOUNT_ID).Distinct().ToList();
            var q = dataContext.GetQueryableByQuery<inv_count_detail>(p => invCountIds.Contains(p.INVCOUNT_ID));
            if (detailSearch != null)
            {
                // Any INVCOUNT_STATUS_SC condition is removed from the caller's QueryModel, which
                // changes that object, so the status filter never narrows the detail rows being
                // counted.
                detailSearch.Items.RemoveAll(x => x.Field == "INVCOUNT_STATUS_SC");
                q = q.Where(detailSearch);
            }
            var detailList = q.ToList();
            // Unfinished rows are picked out in memory from the already loaded list, not by a
            // second query.
            var detailSTList = detailList.Where(p => unCompleteStatus.Contains(p.INVCOUNT_STATUS_SC)).ToList();
            foreach (var invCount in invCountList)
            {
                // Example: a sheet in InCounting with 5 FST details, 2 New and 3 Counted, gets
                // UN_COMPLETE_COUNT 2 and TASK_COUNT 5; its REC rows are ignored.
                if (realingCountStatus.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    invCount.UN_COMPLETE_COUNT = detailSTList.Where(p => p.INVCOUNT_DETAIL_TYPE == InvCountType.FST && p.INVCOUNT_ID == invCount.INVCOUNT_ID).Count();
                    invCount.TASK_COUNT = detailList.Where(p => p.INVCOUNT_DETAIL_TYPE == InvCountType.FST && p.INVCOUNT_ID == invCount.INVCOUNT_ID).Count();
                }
                else if (recingCountStatus.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    invCount.UN_COMPLETE_COUNT = detailSTList.Where(p => p.INVCOUNT_DETAIL_TYPE == InvCountType.REC && p.INVCOUNT_ID == invCount.INVCOUNT_ID).Count();
                    invCount.TASK_COUNT = detailList.Where(p => p.INVCOUNT_DETAIL_TYPE == InvCountType.REC && p.INVCOUNT_ID == invCount.INVCOUNT_ID).Count();
                }
                else
                {
                    // Sheets in any other status, such as New, get zero unfinished, but TASK_COUNT
                    // keeps whatever value the DTO already had.
                    invCount.UN_COMPLETE_COUNT = decimal.Zero;
                }
            }
        }

        /// <summary>
        /// 查询所有盘点明细，包括盘点调整记录，格式化后返回给客户端。
        /// </summary>
        /// <returns>格式化后的盘点明细记录。</returns>
        public IList<InvCountDetailQueryDTO> GetInvCountDetailList(SearchParameters queryParameters)
        {
            //增加查询员工条件
            this.AddLoggerUserSearchParameter(queryParameters, this.unity, true);
            CrudRepository<v_inv_count_detail> search = unity.CR<CrudRepository<v_inv_count_detail>>();
            var wh = CommonMethod.GetWh(unity);
            // Area or location rights for the current warehouse are added to queryParameters
            // before paging, so only rows the user may see come back.
            CommonMethod.SearchAddAuthAreaOrLoc<v_inv_count_detail>(queryParameters, wh);
            var resultlist = search.GetByPage(queryParameters).ToList();
            return SCM.WMS7.DTO.AutoMapper.Map<v_inv_count_detail, InvCountDetailQueryDTO>(resultlist, true);
        }

        /// <summary>
        /// 查询盘点序列号列表
        /// </summary>
        /// <param name="queryParameters">查询条件</param>
        /// <returns></returns>
        public IList<InvCountSerialQueryDTO> SearchInvCountSerials(SearchParameters queryParameters)
        {
            // The same user condition and warehouse rights are applied as for the detail list,
            // here against the serial table.
            this.AddLoggerUserSearchParameter(queryParameters, this.unity, true);
            var lotSearch = unity.Resolve<CrudRepository<inv_count_serial>>();
            var wh = CommonMethod.GetWh(unity);
            CommonMethod.SearchAddAuthAreaOrLoc<inv_count_serial>(queryParameters, wh);
            return AutoMapperTool.Map<List<inv_count_serial>, List<InvCountSerialQueryDTO>>(lotSearch.GetByPage(queryParameters).ToList());
        }


        /// <summary>
        /// 允许任意时候提交盘点数据
        /// </summary>
        public void AllowInvCountAfterREC()
        {
            // The flag stays set on this service instance; only ExecInvCount passes it on to
            // InvInfoService, and BatchExecInvCount does not.
            isAllowInvCountAfterREC = true;
        }

        /// <summary>
        /// 执行盘点
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="type"></param>
        /// <param name="loc"></param>
        /// <param name="qty"></param>
        /// <param name="scanInfo"></param>
        /// <param name="invCountTaskId"></param>
        /// <param name="additionalProcessor"></param>
        /// <param name="nowSaveDetails"></param>
        /// <exception cref="BusinessException"></exception>
        public void ExecInvCount(string invCountId, string type, string loc, decimal qty, InvCountScanPara scanInfo, 
            string invCountTaskId = null,
            ICommandProcessor additionalProcessor = null, List<inv_count_detail> nowSaveDetails = null)
        {
            var invInfoService = unity.Resolve<InvInfoService>();
            var uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // Only FST or REC is accepted; any other value, null included, throws
            // ArgumentNullException before anything is tracked.
            if (type != InvCountType.FST && type != InvCountType.REC)
            {
                throw new ArgumentNullException("type", type);
            }

            //批量提交模式下，禁止自动检测，在最后一次性完成后才做AutoDetectChanges，不启用似乎也不耗性能，因为调用了DetectChanges
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            if (this.isAllowInvCountAfterREC)
            {
                // The flag is forwarded before the call below, so InvInfoService already has it
                // when the line is processed.
                invInfoService.AllowInvCountAfterREC();
            }

            // nowSaveDetails is passed straight through, so a caller can give the same list to
            // several calls.
            var msgs = invInfoService.ExecInvCount(invCountId, type, loc, qty, scanInfo, invCountTaskId: invCountTaskId, nowSaveDetails:nowSaveDetails);
            // Any failed message stops the method before DetectChanges and commit; only the first
            // failure's text is reported.
            var res = msgs.Any(n => n.IS_OK == "N");
            if (res == true)
            {
                throw new BusinessException((msgs.First(s => s.IS_OK == "N")).ERROR_MSG);
            }

            //强制更新改变，提高性能
            _unitofWork.DataContext.ChangeTracker.DetectChanges();

            // The extra processor runs after DetectChanges and before commit, so its changes are
            // saved in the same commit.
            if (additionalProcessor != null)
            {
                additionalProcessor.Exceute();
            }
            //适配批量提交，防止读取之前的单号
            uowWrap.Commit();
        }

        /// <summary>
        /// 执行盘点
        /// </summary>
        /// <param name="invCountId">盘点单号</param>
        /// <param name="loc">盘点货位</param>
        /// <param name="scanInfos">一批扫描明细</param>
        /// <param name="isParseBarcode">扫描明细码是否需要解析</param>
        public void ExecInvCountByLocSku(string invCountId, string loc, List<InvCountScanPara> scanInfos, bool isParseBarcode = false)
        {
            var invInfoService = unity.Resolve<InvInfoService>();

            var cacheInvCountRelatedData = unity.Resolve<CacheInvCountRelatedData>();
            // Preloading must finish before the cache is handed to InvInfoService, because the
            // submission below reads from it.
            this.InvCountPreLoadByLocSku(invCountId, loc, scanInfos, cacheInvCountRelatedData);

            invInfoService.SetCacheInvCountRelatedData(cacheInvCountRelatedData);
            invInfoService.SetIsParseBarcode(isParseBarcode);

            // Submission goes through the batch path, so the isAllowInvCountAfterREC flag is not
            // forwarded here.
            this.BatchExecInvCount(invCountId, scanInfos);
        }

        /// <summary>
        /// 提交盘点
        /// </summary>
        /// <param name="invCountId">盘点单号</param>
        /// <param name="scanInfos">一批盘点提交信息</param>
        public void BatchExecInvCount(string invCountId, List<InvCountScanPara> scanInfos)
        {
            var invInfoService = unity.Resolve<InvInfoService>();
            var uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            //批量提交模式下，禁止自动检测，在最后一次性完成后才做AutoDetectChanges，不启用似乎也不耗性能，因为调用了DetectChanges
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // One list instance is given to every line's call in this batch, not a new list per
            // line.
            List<inv_count_detail> nowSaveDetails = new List<inv_count_detail>();
            foreach (var scanInfo in scanInfos)
            {
                // Negative quantities are rejected, while zero is allowed, so a line can record
                // that nothing was found.
                if (scanInfo.qty < decimal.Zero)
                {
                    throw new ArgumentNullException("qty", C.R("WMSGarbetroController_000081"));
                }

                if (scanInfo.type != InvCountType.FST && scanInfo.type != InvCountType.REC)
                {
                    throw new ArgumentNullException("type", scanInfo.type);
                }

                // A lineId of zero or less is passed on as null, meaning no specific line was
                // given.
                decimal? lineId = null;
                if (scanInfo.lineId > 0)
                {
                    lineId = scanInfo.lineId;
                }

                var result = invInfoService.ExecInvCount(invCountId, scanInfo.type, scanInfo.loc, scanInfo.qty, scanInfo, nowSaveDetails: nowSaveDetails, lineId:lineId);
                // One failing line throws at once; later lines are not processed and the commit
                // below is never reached.
                if ((result.Any(n => n.IS_OK == "N")) == true)
                {
                    throw new BusinessException((result.First(s => s.IS_OK == "N")).ERROR_MSG);
                }
            }

            //强制更新改变，提高性能
            _unitofWork.DataContext.ChangeTracker.DetectChanges();
            //适配批量提交，防止读取之前的单号
            uowWrap.ResetCommit();

            uowWrap.Commit();
        }

        /// <summary>
        /// 预加载盘点数据
        /// </summary>
        /// <param name="invCountId">盘点单号</param>
        /// <param name="loc">盘点货位</param>
        /// <param name="scanInfos">盘点明细列表</param>
        /// <param name="invCountRelatedData">盘点数据缓存实例</param>
        /// <exception cref="BusinessException"></exception>
        private void InvCountPreLoadByLocSku(string invCountId, string loc, List<InvCountScanPara> scanInfos,
            CacheInvCountRelatedData invCountRelatedData)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var cacheRuleInfo = unity.Resolve<CacheRuleInfo>();

            //预加载盘点单与盘点明细
            List<inv_count> invCountList = new List<inv_count>();
            List<inv_count_detail> invCountDetailList = new List<inv_count_detail>();
            // Fill loads the sheet and the detail rows that match the sheet, location and scanned
            // SKUs into the two lists passed in.
            invCountRelatedData.Fill(new List<string>() { invCountId }, invCountList, invCountDetailList,
                this.GenerateInvCountDetailFilter(invCountId, loc, scanInfos));

            // More than 1000 matching detail rows aborts before count rules and SKU data are
            // loaded.
            if (invCountDetailList.Count > 1000)
            {
                throw new BusinessException(C.R("货位货品提交行数不能大于1000"));
            }

            //预加载盘点更新规则
            cacheRuleInfo.AddCountRule(new[] { invCountId });

            //预加载货品缓存
            foreach (var scanInfo in scanInfos)
            {
                // SKU and barcode data are cached per owner, one call per scan line, so repeated
                // SKUs are passed again.
                cacheOwnerInfo.AddSkus(scanInfo.ownerid, new[] { scanInfo.skuid });
                cacheOwnerInfo.AddSkuBarcodes(scanInfo.ownerid, new[] { scanInfo.skuid });
            }
        }

        /// <summary>
        /// 批量解析条码
        /// </summary>
        /// <param name="scanInfos">明细列表</param>
        private void SkuBarcodeConvert(List<InvCountScanPara> scanInfos)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            foreach (var scanInfo in scanInfos)
            {
                // Lines with no SKU or owner are skipped and left unchanged.
                if (string.IsNullOrEmpty(scanInfo.skuid) || string.IsNullOrEmpty(scanInfo.ownerid))
                {
                    continue;
                }

                // The scanned skuid value is looked up as a barcode for that owner, and the first
                // matching SKU id is taken.
                var newSkuid = CommonMethod.GetSkuIDBySkuBarcode(scanInfo.ownerid, scanInfo.skuid, unity).FirstOrDefault();
                cacheOwnerInfo.AddSkus(scanInfo.ownerid, new[] { scanInfo.skuid });

                // The scan line is changed in place; when no barcode matches, FirstOrDefault
                // yields null and skuid becomes null.
                scanInfo.skuid = newSkuid;
            }
        }

        /// <summary>
        /// 生成库存查询条件
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="loc"></param>
        /// <param name="scanInfos"></param>
        /// <returns></returns>
        private QueryModel GenerateInvCountDetailFilter(string invCountId, string loc, List<InvCountScanPara> scanInfos)
        {
            // Three conditions are joined: sheet equal, location equal, and SKU in the distinct
            // scanned SKU ids; for example, scans A, A, B give In [A, B].
            return new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem(){ Field = "INVCOUNT_ID", Method = QueryMethod.Equal, Value = invCountId },
                    new ConditionItem(){ Field = "LOC", Method = QueryMethod.Equal, Value = loc },
                    new ConditionItem(){ Field = "SKU_ID", Method = QueryMethod.In, Value = scanInfos.Select(s => s.skuid).Distinct().ToArray() }
                }
            };
        }

        /// <summary>
        /// 重置货位的盘点记录
        /// </summary>
        /// <param name="invCountId">盘点单的ID</param>
        /// <param name="type">盘点单的类型</param>
        /// <param name="loc">需要重置的盘点记录的货位</param>
        /// <param name="invCountTaskId">需要重置的盘点任务号</param>
        /// <param name="InvCountTypeStr">重置的盘点类型</param>
        /// <param name="skuId">需要重置的盘点记录的货品ID</param>
        /// <param name="lpnId">需要重置的盘点记录的容器号</param>
        /// <exception cref="BusinessException">重置失败。</exception>
        public void InvCountLocReset(string invCountId, string type, string loc, string invCountTaskId = null, string InvCountTypeStr = "", string skuId = "", string lpnId = "")
        {
            var invInfoService = unity.Resolve<InvInfoService>();

            // Type is checked before any query is built; any other value throws
            // ArgumentNullException.
            if (type != InvCountType.FST && type != InvCountType.REC)
            {
                throw new ArgumentNullException("type", type);
            }

            //批量提交模式下，禁止自动检测，在最后一次性完成后才做AutoDetectChanges，不启用似乎也不耗性能，因为调用了DetectChanges
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // Two forms of the same filter are built: a lambda for selecting rows and a
            // QueryModel; InvInfoService receives both.
            DefaultLambdaExpression<inv_count_detail> defaultWhere = null;
            var querymodel = new QueryModel();
            querymodel.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Method = QueryMethod.Equal, Value = invCountId });
            querymodel.Items.Add(new ConditionItem { Field = "INVCOUNT_DETAIL_TYPE", Method = QueryMethod.Equal, Value = type });
            querymodel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.Equal, Value = loc });
            // For a first-pass RandomCount, rows still in New status are also reset; in every
            // other case, New rows are left out.
            if (("RandomCount" == InvCountTypeStr) && (type == InvCountType.FST))
            {
                defaultWhere = new DefaultLambdaExpression<inv_count_detail>(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_DETAIL_TYPE == type && n.LOC == loc);
            }
            else
            {
                defaultWhere = new DefaultLambdaExpression<inv_count_detail>(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_DETAIL_TYPE == type && n.LOC == loc && n.INVCOUNT_STATUS_SC != ProcessStatus.New);
            }
            if (!string.IsNullOrWhiteSpace(invCountTaskId))
            {
                // The task id narrows only the lambda; the QueryModel gets no task condition,
                // unlike SKU and LPN below.
                defaultWhere.Append("INVCOUNT_TASK_ID", invCountTaskId);
            }
            if (!string.IsNullOrEmpty(skuId))
            {
                defaultWhere.Append("SKU_ID", skuId);
                querymodel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuId });
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                defaultWhere.Append("LPN_ID", lpnId);
                querymodel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.Equal, Value = lpnId });
            }

            // The reset type string and both filters are passed on; any failed message becomes the
            // exception below.
            var msgs = invInfoService.InvCountReset(invCountId, type, defaultWhere.GetExpression(), InvCountTypeStr, querymodel);
            var res = msgs.Any(n => n.IS_OK == "N");
            if (res == true)
            {
                throw new BusinessException((msgs.First(s => s.IS_OK == "N")).ERROR_MSG);
            }

            //强制更新改变，提高性能
            _unitofWork.DataContext.ChangeTracker.DetectChanges();

            // Here the commit goes directly through _unitofWork, not through UnitOfWorkWrap as on
            // the submit paths.
            _unitofWork.Commit(true);
        }

        public List<VInvLotLocLpnCaseQueryDTO> GetInvLotLocLpnCaseListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<VInvLotLocLpnCaseQueryDTO> list = new List<VInvLotLocLpnCaseQueryDTO>();
            // wh is passed by ref, so the caller's variable may be replaced by the resolved
            // warehouse.
            var work = UnityTool.GetUnityContainer(ref wh);
            UserContext.GetLoginUser();

            // Only rows with stock above zero are returned; the condition is added to the caller's
            // query model, which changes that object.
            queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            var viewModelList = work.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>().GetByPage(queryparameters).ToList();
            foreach (var temp in viewModelList)
            {
                VInvLotLocLpnCaseQueryDTO item = new VInvLotLocLpnCaseQueryDTO();
                WmsAutoMapper.Mapper.Map(temp, item);
                // The numeric warning code is copied into the status field as text.
                item.INV_WARNING_STATUS = item.INV_WARNING_CODE.ToString();
                //执行量筒转换
                item = item.ToConvertValue<VInvLotLocLpnCaseQueryDTO>(true, 5);
                list.Add(item);
            }
            return list;
        }

        public List<vinv_lot> GetVInvLotBySkuIds(List<string> skuIds,string ownerID)
        {
            // Rows must match both one of the given SKU ids and the owner; an empty id list
            // returns no rows.
            return _vinv_lotCrud.GetByQuery(x => skuIds.Contains(x.SKU_ID) && x.OWNER_ID == ownerID);
        }

        public List<vinv_lot> GetInvLots(SearchParameters searchParameters)
        {
            // Paging and filtering come from the given parameters.
            return _vinv_lotCrud.GetByPage(searchParameters).ToList();
        }
    }
}
