/*
 * Loads the history rows picked for cancellation by GUID, then the whole receipt's history and the
 * owner's SKU records, and splits the picked rows into pallet-tracked and plain SKU groups for two
 * checks. InitData must run before either check, and its steps depend on one another in order: the
 * receipt id comes from the first picked row, SKU loading reads the whole receipt's history, and
 * grouping reads the filtered SKU list. A SKU counts as pallet-tracked when SKU_UDF1 equals "是".
 * The pre-check throws when the group counts don't match, and the submit check returns a prompt or
 * an empty string.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Wms.BasicData.OwnerManage.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Receiving
{
    /// <summary>
    /// 疏港单撤销扣减收货处理
    /// </summary>
    public partial class CancelReceiptDetailHistoryProcess
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        IReceiptService receiptService;
        BaseInfoService baseInfoService;
        string receiptId;
        List<string> guidList;

        /// <summary>
        /// historyList holds the picked rows, lpnHistoryList and skuHistoryList split them by SKU
        /// type, and allHistoryList holds every history row of the same receipt.
        /// </summary>
        List<ReceiptDetailHistoryQueryDTO> historyList;
        List<ReceiptDetailHistoryQueryDTO> skuHistoryList;
        List<ReceiptDetailHistoryQueryDTO> lpnHistoryList;
        List<ReceiptDetailHistoryQueryDTO> allHistoryList;
        List<ReceiptDetailHistoryQueryDTO> cancelHistoryList;
        /// <summary>
        /// allSkuList covers every SKU on the receipt for its owner; skuList is the part of it used
        /// by the picked rows.
        /// </summary>
        List<sku_udf> skuList;
        List<sku_udf> allSkuList;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public CancelReceiptDetailHistoryProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            receiptService = unity.Resolve<IReceiptService>();
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="ids"></param>
        public void InitData(string ids)
        {
            // Ids are split on commas with no trimming, so "a, b" yields " b" with its leading
            // space.
            guidList = ids.Split(",").ToList();

            // Every list is reset first, so when a later step returns early the checks see empty
            // lists rather than data from an earlier call.
            allSkuList = new List<sku_udf>();
            skuList = new List<sku_udf>();

            historyList = new List<ReceiptDetailHistoryQueryDTO>();
            skuHistoryList = new List<ReceiptDetailHistoryQueryDTO>();
            lpnHistoryList = new List<ReceiptDetailHistoryQueryDTO>();
            allHistoryList = new List<ReceiptDetailHistoryQueryDTO>();
            cancelHistoryList = new List<ReceiptDetailHistoryQueryDTO>();

            //初始化操作信息
            InitReceiptDetailHistory();
            //初始化操整单数据
            InitAllReceiptDetailHistory();
            InitAllSkuData();
            GroupHistory();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void InitReceiptDetailHistory()
        {
            var search = new SearchParameters();
            // A page size of 9999 sets the most rows this one search asks for.
            search.PageInfo.PageSize = 9999;
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = "GUID",
                Method = QueryMethod.In,
                Value = guidList.ToArray()
            });

            historyList = receiptService.SearchReceiptHistory(search);
        }

        /// <summary>
        /// 初始化整单数据
        /// </summary>
        private void InitAllReceiptDetailHistory()
        {
            // The receipt id is taken from the first picked row alone; if nothing matched the
            // GUIDs, allHistoryList stays empty.
            receiptId = historyList.FirstOrDefault()?.RECEIPT_ID;
            if (string.IsNullOrEmpty(receiptId))
            {
                return;
            }

            var search = new SearchParameters();
            search.PageInfo.PageSize = 9999;
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = "RECEIPT_ID",
                Method = QueryMethod.Equal,
                Value = receiptId
            });

            allHistoryList = receiptService.SearchReceiptHistory(search);
        }

        /// <summary>
        /// 初始化sku信息
        /// </summary>
        private void InitAllSkuData()
        {
            if (historyList == null || historyList.Count == 0)
            {
                return;
            }

            // Owner and SKU ids come from the whole receipt's history, so an empty history gives a
            // null owner and an empty id array.
            var ownerId = allHistoryList.FirstOrDefault()?.OWNER_ID;
            var skuIds = allHistoryList.Select(x => x.SKU_ID).Distinct().ToArray();
            allSkuList = repo.GetByQuery<sku_udf>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID), true, false);

            // Narrows the loaded records in memory rather than querying again.
            var cancelSkuIds = historyList.Select(x => x.SKU_ID).Distinct().ToArray();
            skuList = allSkuList.Where(x => cancelSkuIds.Contains(x.SKU_ID)).ToList();
        }

        /// <summary>
        /// 对操作记录分组&检查
        /// </summary>
        private void GroupHistory()
        {
            if (historyList == null || historyList.Count == 0) { return; }

            // If picked rows are for SKU A flagged "是" and SKU B not flagged, A's rows go to
            // lpnHistoryList and B's to skuHistoryList.
            var lpnSkuIds = skuList.Where(x => x.SKU_UDF1 == "是").Select(c => c.SKU_ID).Distinct().ToList();
            if (lpnSkuIds.Count > 0)
            {
                lpnHistoryList = historyList.Where(x => lpnSkuIds.Contains(x.SKU_ID)).ToList();
            }
            // With no flagged SKU, lpnHistoryList is still the empty list from InitData, so every
            // picked row lands here; Except also yields each distinct row only once.
            skuHistoryList = historyList.Except(lpnHistoryList).ToList();
        }

        /// <summary>
        /// 撤销预检查
        /// </summary>
        public void CancelReceiptDetailHistoryPreCheck()
        {
            // Picking pallet rows alone passes without the count check.
            if (skuHistoryList.Count == 0 && lpnHistoryList.Count > 0)
            {
                return;
            }

            // With a flagged SKU among the picked ones, 2 pallet rows against 3 SKU rows throws;
            // if no picked SKU is flagged, the check passes.
            if (skuList.Any(x => x.SKU_UDF1 == "是") && lpnHistoryList.Count != skuHistoryList.Count)
            {
                throw new BusinessException("货品数量与托盘数量不对等，请重新进行勾选");
            }
        }

        /// <summary>
        /// 撤销提交检查
        /// </summary>
        public string CancelReceiptDetailHistorySubmitCheck()
        {
            // Only when no pallet rows were picked: pallet rows across the whole receipt are
            // counted, and 1 such row against 2 picked SKU rows returns the prompt.
            if (lpnHistoryList.Count == 0)
            {
                var lpnSkuIds = allSkuList.Where(x => x.SKU_UDF1 == "是").Select(c => c.SKU_ID).Distinct().ToList();
                var tempAllHistoryList = allHistoryList.Where(x => lpnSkuIds.Contains(x.SKU_ID)).ToList();
                if (tempAllHistoryList.Count < skuHistoryList.Count)
                {
                    return $"无足够托盘扣减，是否继续？";
                }
            }

            // An empty string means the cancellation can go on without asking.
            return string.Empty;
        }
    }
}
