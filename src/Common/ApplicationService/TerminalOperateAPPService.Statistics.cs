/*
 * Creates terminal operation statistics and syncs them from stored terminal operation records.
 * CreateTerminalOperateStatistics writes a statistics row and updates the tag on the given
 * records, committing both together. SyncTerminalOperateStatistics searches records with the given
 * parameters and runs the statistics processor on each record whose START_SIGN is "Y", committing
 * record by record. Both bracket their writes with ProhibitCommit, then call ResetCommit before
 * Commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.TerminalOperateStatistics;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TerminalOperateStatistics;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TerminalOperateAPPService : AppServiceBase
    {
        private TerminalOperateQueryDTO firstScanRecord;
        private TerminalOperateStatisticsEditDTO statisticsInfo;
        private ITerminalOperateService serviceProxy;

        public TerminalOperateAPPService(IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> unitOfWork
            , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            updateData = new System.Collections.Generic.List<string>();
            // serviceProxy is resolved once here and used by the sync search;
            // CreateTerminalOperateStatistics resolves its own instance.
            serviceProxy = unity.Resolve<ITerminalOperateService>();
        }

        private System.Collections.Generic.List<string> updateData;

        public string CreateTerminalOperateStatistics(TerminalOperateStatisticsEditDTO editDto, System.Collections.Generic.List<string> recordGuids)  
        {
            var terminalOperateService = Unity.Resolve<ITerminalOperateService>();

            UnitOfWorkWrap.ProhibitCommit();
            // The statistics row and the record tag update share one commit, made only after both
            // calls return.
            var result = terminalOperateService.CreateTerminalOperateStatistics(editDto);
            terminalOperateService.UpdateTerminalOperateRecordTag(recordGuids);
            UnitOfWorkWrap.ResetCommit();
            UnitOfWorkWrap.Commit();
            return result;        
        }

        /// <summary>
        /// 同步终端操作统计
        /// </summary>
        public System.Collections.Generic.List<SyncResult> SyncTerminalOperateStatistics(SearchParameters param)
        {
            var result = new System.Collections.Generic.List<SyncResult>();
            // One processor instance serves the whole loop; it is given each record's request
            // through Init before Excute runs.
            var statisticsProcessor = Unity.Resolve<TerminalOperateStatisticsProcessor>();
            var recordList = serviceProxy.Search(param);
            foreach (var record in recordList)
            {
                try
                {  
                    // Every record gets a Y entry once it is handled. Records whose START_SIGN is
                    // not "Y" get it at once. A record that fails gets only an N entry
                    // with its DATA_ID.
                    if(record.START_SIGN != "Y")
                    {
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = record.GUID });
                        continue;
                    }
                    UnitOfWorkWrap.ProhibitCommit();
                    // The stored record is mapped to a StatisticsRequest, the processor's input.
                    var request = AutoMapperTool.Map<terminal_operate_record, StatisticsRequest>(record);
                
                    statisticsProcessor.Init(request);
                    statisticsProcessor.Excute();
                    UnitOfWorkWrap.ResetCommit();
                    UnitOfWorkWrap.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = record.GUID });
                }
                catch (Exception ex)
                {                  
                    // The N entry is added before Reset, and the loop then moves to the next
                    // record.
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = record.GUID, ERROR_MSG = ex.Message });
                    UnitOfWorkWrap.Reset();
                    LogEx.LogInfo("SyncTerminalOperateStatistics:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                }

            }
            return result;
        }



    }
}
