/*
 * Reads the terminal scan records not yet counted, in scan-time order. It cuts them into groups
 * that run from a start-sign record to an end-sign record, labels every record of each group valid
 * or invalid, and saves one statistics entry per group. Init must run first because the query
 * conditions come from the request it stores. GenerateGroupRecords and HasNextGroup share strat,
 * end and currenrGroupRecords, and ReSet clears them between groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Utility;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.TerminalOperateStatistics;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.TerminalOperateStatistics
{
    public partial class TerminalOperateStatisticsProcessor
    {
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public TerminalOperateStatisticsProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.terminalOperateService = unity.Resolve<ITerminalOperateService>();
        }
        private ITerminalOperateService terminalOperateService;
        private StatisticsRequest statisticsRequest;
        private terminal_operate_record strat;
        private terminal_operate_record end;
        /// <summary>
        /// Records of the group being built; HasNextGroup uses it to tell which records lie outside
        /// the current group.
        /// </summary>
        private List<terminal_operate_record> currenrGroupRecords = new List<terminal_operate_record>();
        public void Init(StatisticsRequest statisticsRequest)
        {
            this.statisticsRequest = statisticsRequest;
        }

        public void Excute()
        {
            var records = GetRecords();
            if (!records.Any()) return;

            foreach (var item in GenerateGroupRecords(records))
            {
                SetLabel(item.Value);
                CreateOperateStatistics(item.Value);
            }

            // Runs after every group is saved and covers all fetched records, not only those
            // placed in a group.
            SetTag(records);
        }
        private void SetTag(List<terminal_operate_record> records)
        {
            records.ForEach(a => a.IS_STATISTICS = "Y");
        }

        private void SetLabel(List<terminal_operate_record> records)
        {
            // The group's last end sign closes the valid span, and the span opens at the last
            // start sign scanned no later than that end.
            var valiadEnd = records.Last(a => a.END_SIGN == "Y");
            var valiadStat = records.Where(a => a.SCAN_TIME <= valiadEnd.SCAN_TIME).Last(a => a.START_SIGN == "Y");

            var startIndex = records.IndexOf(valiadStat);
            var endIndex = records.IndexOf(valiadEnd);

            for (int i = 0; i < records.Count; i++)
            {
                // True when the next record scans the same item, so only the last of a run of
                // repeated scans can be valid; the Last() check keeps i + 1 in range.
                var flag = records[i] != records.Last() && records[i].SCAN_ITEM == records[i + 1].SCAN_ITEM;

                // && binds tighter than ||, so a record with no sign, strictly inside the span and
                // not followed by a repeat, is valid, and so are the two bounding records. For
                // Start, SKU, SKU, QTY, End, the first SKU is invalid and the other four are
                // valid.
                if (string.IsNullOrEmpty(records[i].START_SIGN)
                    && string.IsNullOrEmpty(records[i].END_SIGN)
                    && i > startIndex && i < endIndex && !flag
                    || (records[i].GUID == valiadStat.GUID
                    || records[i].GUID == valiadEnd.GUID))
                    records[i].LABEL = OperateStatisticLabel.有效.Code();
                else
                    records[i].LABEL = OperateStatisticLabel.无效.Code();
            }
        }

        private QueryModel BuildConditions()
        {
            var queryModel = CommonMethod.BuildConditionItems(statisticsRequest);
            // Adds a condition to the request's own conditions that leaves out records already
            // tagged IS_STATISTICS = Y.
            queryModel.Items.Add(new ConditionItem { Field = "IS_STATISTICS", Method = QueryMethod.NotEqual, Value = "Y" });
            return queryModel;
        }

        private List<terminal_operate_record> GetRecords()
        {
            return terminalOperateService.QuerySearch(BuildConditions()).OrderBy(a => a.SCAN_TIME).ToList();
        }

        private Dictionary<string, List<terminal_operate_record>> GenerateGroupRecords(List<terminal_operate_record> records)
        {
            var groups = new Dictionary<string, List<terminal_operate_record>>();
            for (var i = 0; i < records.Count; i++)
            {
                // Only the first start sign opens a group, while each later end sign replaces end,
                // so the group stretches to the last end seen.
                if (records[i].START_SIGN == "Y" && strat == null)
                    strat = records[i];

                if (records[i].END_SIGN == "Y" && strat != null)
                    end = records[i];

                currenrGroupRecords.Add(records[i]);

                // A group with both bounds closes at the last record, or at a start sign when some
                // end-sign record lies outside the current group.
                if (strat != null && end != null)
                {
                    if (HasNextGroup(records[i], records) || records[i] == records.Last())
                    {
                        if (HasNextGroup(records[i], records))
                            currenrGroupRecords.Remove(records[i]);

                        // Groups are keyed by their start record's GUID, and Add throws if two
                        // groups start at the same GUID.
                        groups.Add(strat.GUID, currenrGroupRecords.OrderBy(a => a.SCAN_TIME).ToList());
                        // Steps back so the record at i is read again after ReSet, letting the
                        // start sign that closed one group open the next.
                        i--;

                        ReSet();
                    }
                }
            }

            // Records after the last closed group, such as a start with no end, are dropped here.
            ReSet();

            return groups;
        }

        private bool HasNextGroup(terminal_operate_record currentRecord, List<terminal_operate_record> records)
        {
            // Searches the whole list, earlier records included, for an end sign whose GUID isn't
            // in the current group.
            return currentRecord.START_SIGN == "Y" && records.Any(a => !currenrGroupRecords.Select(s => s.GUID).Contains(a.GUID) && a.END_SIGN == "Y");
        }
        private void ReSet()
        {
            currenrGroupRecords = new List<terminal_operate_record>();
            strat = null;
            end = null;
        }
        private void CreateOperateStatistics(List<terminal_operate_record> records)
        {
            var result = terminalOperateService.CreateTerminalOperateStatistics(GenerateOperateStatistics(records));

            LogEx.LogInfo("数据：" + result + "，分组信息" + records.Select(a => a.GUID).ToList().JsonSerializer(false));
        }

        private TerminalOperateStatisticsEditDTO GenerateOperateStatistics(List<terminal_operate_record> records)
        {
            // The group is still in ascending order at this point, so the header fields come from
            // its earliest record.
            var first = records.First();
            records = records.OrderByDescending(a => a.SCAN_TIME).ToList();
            var statisticsInfo = new TerminalOperateStatisticsEditDTO
            {
                MODEL_NAME = first.MODEL_NAME,
                FUNCTION_NAME = first.FUNCTION_NAME,
                ORDER_NUMBER = first.ORDER_NUMBER,
                OWNER = first.OWNER_ID,
                OPERATED_BY = first.OPERATED_BY,
                SCAN_START_TIME = records.Min(a => a.SCAN_TIME),
                SCAN_END_TIME = records.Max(a => a.SCAN_TIME)
            };

            statisticsInfo.OPERATE_SECOND = Convert.ToDecimal((statisticsInfo.SCAN_END_TIME - statisticsInfo.SCAN_START_TIME).GetValueOrDefault().TotalSeconds);

            for (int i = 0; i < records.Count; i++)
            {
                // Later iterations reach older records, so for each scan item the value left in
                // place is the earliest record's.
                SetStatisticsItem(statisticsInfo, records[i]);

                if (records[i] == records.Last()) break;

                // This is the gap back to the previous scan, charged to this record's label. For
                // scans at 0 s, 5 s and 12 s labeled valid, invalid, valid, 7 s go to effective
                // and 5 s to invalid, which together make the 12 s of OPERATE_SECOND.
                var seconds = Convert.ToDecimal((records[i].SCAN_TIME - records[i + 1].SCAN_TIME).GetValueOrDefault().TotalSeconds);

                if (records[i].LABEL == OperateStatisticLabel.有效.Code())
                    statisticsInfo.EFFECTIVE_OPERATE_SECOND = (statisticsInfo.EFFECTIVE_OPERATE_SECOND ?? 0) + seconds;
                else
                    statisticsInfo.INVALID_OPERATE_SECOND = (statisticsInfo.INVALID_OPERATE_SECOND ?? 0) + seconds;

            }

            return statisticsInfo;
        }

        private void SetStatisticsItem(TerminalOperateStatisticsEditDTO statisticsInfo, terminal_operate_record record)
        {
            // Only these scan items fill a field, and any other item is ignored; two of the
            // captions both fill LOC.
            switch (record.SCAN_ITEM)
            {
                case "托盘号":
                    statisticsInfo.LPN = record.SCAN_VALUE;
                    break;
                case "货品代码":
                    statisticsInfo.SKU = record.SCAN_VALUE;
                    break;
                case "收货单位":
                    statisticsInfo.UOM_ID = record.SCAN_VALUE;
                    break;
                case "收货数量":
                    statisticsInfo.QTY = record.SCAN_VALUE.ToInt();
                    break;
                case "货位代码":
                case "上架货位":
                    statisticsInfo.LOC = record.SCAN_VALUE;
                    break;
            }
        }
    }
}
