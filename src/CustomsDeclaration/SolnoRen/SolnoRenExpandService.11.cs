/*
 * Handles putaway location suggestions for the SolnoRen flow. SuggestLocAsync takes a suggestion
 * callback and writes each suggested location and rule onto the putaway task details, and moves
 * changed locations up to the task headers. When a receipt id is given, it then inserts one
 * inventory row per suggestion, built from the receipt, the SolnoRen task details and the ERP
 * template ASN lines. GetPutawayLocationTasksAsync queries ERP task tables for given task ids.
 * getPutawayLocationTasks serves an unfiltered query held in the shared task field, which
 * taskInitialize starts and rebuilds on a repeating timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using SCM.Contract.WebApi;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DataPersist;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryResult;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Api;
using SCM.WMS7.Service.Common.ApplicationService;
using WmsAutoMapper;
using Dapper;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api.Evrano;
using SCM.WMS7.DTO.CustomsDeclaration.Normal;
using SCM.WMS7.DTO.CustomsDeclaration.Normal.Dto;
using SCM.WMS7.DTO.CustomsDeclaration.Normal.Query;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Customization.PuMa;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.DataPersist.ShippingWave;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query.Comon;
using SCM.WMS7.DTO.Query.DTO;
using SCM.WMS7.DTO.WaveCreate;
using System.Linq.Expressions;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.WebApi.NormalWaveApi;
using SCM.WMS7.DTO.Web.NormalWaveApi;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask;
using SCM.WMS7.IDAO;
using SCM.WMS7.Service.Common.Dal.TransferData;
using SCM.WMS7.Service.Common.Dal.TransferData.Solnoren.Query;
using SCM.WMS7.Service.Common.Tms7;
using System.Threading;
using Quantum.Framework.Core.NetCore.Session;
using SCM.Contract.WMS7;
using Quantum.FrameWork.Core.StandardLib.Log;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 中联扩展业务
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 推荐库位
        /// </summary>
        /// <param name="SuggestLocDto"></param>
        public async Task SuggestLocAsync(SuggectLocResponseDTO SuggestLocDto)
        {
            // The whole callback is logged before any work, so the incoming data is recorded even
            // if a later step throws.
            Logger.LogMessage(LogType.Debug(), SuggestLocDto, "推荐库位", "推荐库位回传参数");

            #region 解析库位推荐数据
            // Task headers collected by TASK_ID, so a task whose details change in several lines
            // is updated only once after the loop.
            var puDicList = new Dictionary<string, putaway_task>();

            List<SuggestLocationResultDTO> suggestLocationList = SuggestLocDto.SuggestLocationList;

            foreach (SuggestLocationResultDTO f in suggestLocationList)
            {
                // Each suggestion points at a putaway task detail by id; suggestions whose detail
                // no longer exists are skipped here and again in the inventory loop.
                var taskDetail = TransactionDAO.putaway_task_detailDAO.Get(f.taskdetailid);
                if (taskDetail == null) continue;

                // The location is only moved when the suggestion carries a non-blank location that
                // differs from the current one; a blank suggested location never clears an
                // existing one.
                if (taskDetail.LOC != f.loc && !String.IsNullOrWhiteSpace(f.loc))
                {
                    taskDetail.LOC = f.loc;
                    taskDetail.UPDATED_BY = "suggestloc";
                    taskDetail.UPDATED_DATE = DateTime.Now;

                    //是否要修改整单的目标库位（取决于是不是整单或者按行分配）
                    var puTask = puDicList.GetOrNew(taskDetail.TASK_ID);
                    // For a task put away as a whole, the header location is set only while it is
                    // still blank, so the first changed line decides it. For example, with lines
                    // suggested at A1 then B2, the header keeps A1.
                    if (String.IsNullOrWhiteSpace(puTask.LOC) && puTask.PUTAWAY_TYPE_SC == PutawayType.ByAll.ToString())
                        puTask.LOC = f.loc;

                    // The detail's values are copied onto the header, and then the header also
                    // records which detail line set the location.
                    WmsAutoMapper.Mapper.Map(taskDetail, puTask);
                    puTask.PICK_REF3 = taskDetail.PICK_REF3;
                    puTask.TASK_DETAIL_ID_LOC = taskDetail.LINE_ID.ToString();

                    // Stored under the header's own TASK_ID, so later lines of the same task reuse
                    // this entry instead of creating a new one.
                    puDicList[puTask.TASK_ID] = puTask;
                }

                // The rule ids are written for every found detail, even when its location did not
                // change, so every found detail is saved.
                taskDetail.PUTAWAY_RULE_ID = SuggestLocDto.RuleDetail.PUTAWAY_RULE_ID;
                taskDetail.PUTAWAY_RULE_LINE_ID = SuggestLocDto.RuleDetail.LINE_ID;
                TransactionDAO.putaway_task_detailDAO.Update(taskDetail);
            }

            List<putaway_task> puList = puDicList.Values.ToList();
            Logger.LogMessage(LogType.Debug(), puList, "推荐库位", "回传 task put");

            // Headers are saved only after all details are processed, so each header holds the
            // values of its last changed line.
            foreach (var puTask in puList)
            {
                TransactionDAO.putaway_taskDAO.Update(puTask);
            }
            #endregion

            #region 保存中联库存

            var receiptId = SuggestLocDto.ReceiptId;

            // Without a receipt id only the location updates above happen and no inventory is
            // created.
            if (string.IsNullOrEmpty(receiptId)) return;


            receipt receipt = TransactionDAO.receiptDAO.Where(x=>x.RECEIPT_ID == receiptId).FirstOrDefault();

            Logger.LogMessage(LogType.Debug(), $"receiptId => {receiptId}", "推荐库位", "解析库位推荐数据2");

            // A missing receipt or a receipt with no detail lines stops the method with an
            // exception after the location updates have already been saved.
            if (receipt == null)
                throw new Exception($"根据{receiptId}未查询到收货单信息");

            List<receipt_detail> receiptDetailList = TransactionDAO.receipt_detailDAO.Where(m => m.RECEIPT_ID == receiptId)
                .ToList();
            if (receiptDetailList == null || receiptDetailList.Count == 0)
                throw new Exception($"根据{receiptId}未查询到收货单详细信息");

            // The first receipt line's REFERENCE2 is used for every inventory row as LOT_ATTR66.
            string plateNumber = receiptDetailList.Select(m => m.REFERENCE2).FirstOrDefault();

            var TEST = receiptDetailList.Select(m => m.LINE_ID).ToList();

            // SolnoRen task details are limited to lines of this receipt, matched both by receipt
            // detail id and by receipt id.
            var solnorenTaskDetailList = TransactionDAO.solnoren_task_detailDAO.Where(m => TEST.Contains(m.RECEIPT_DETAIL_ID.Value) && m.RECEIPT_ID==receiptId).ToList();

            var receiptGuid = solnorenTaskDetailList
                .Where(m => !string.IsNullOrEmpty(m.FROM_GUID))
                .Select(m => m.FROM_GUID).FirstOrDefault();

            // The task ids of those SolnoRen details select the ERP template ASN lines that supply
            // ASN numbers, line numbers, COC batch and sequence for the lot attributes.
            string[] taskIds = solnorenTaskDetailList.Select(m => m.TASK_ID).ToArray();
            var TemplateASNLines = RenvirixTransactionDAO.t_erp_template_asnlineDAO
                .Where(m => taskIds.Contains(m.F_TASK_INFO_ID))
                .ToList();

            Logger.LogMessage(LogType.Debug(), $"solnorenTaskDetailList => {solnorenTaskDetailList.ToJson()}", "推荐库位", "解析库位推荐数据3");

            #region 解析中联的库存
            var invs = new List<inv_lot_loc_lpn_case>();
            // Walks the suggestions again in the same order; each detail is read again, so it
            // carries the location just saved above.
            for (int i = 0; i < suggestLocationList.Count; i++)
            {
                var f = suggestLocationList[i];
                Logger.LogMessage(LogType.Debug(), $"地址 => {f.qability}", "推荐库位", "解析库位推荐数据wms");
                var detail = TransactionDAO.putaway_task_detailDAO.Get(f.taskdetailid);
                if (detail == null) continue;
                var receiptDetaill = receiptDetailList.FirstOrDefault(m => detail.RECEIPT_DETAIL_ID.Value == m.LINE_ID);

                // The SolnoRen detail matched on the putaway detail line supplies the suggested
                // quantity and target package for LOT_ATTR62.
                var zoomDetail = solnorenTaskDetailList.FirstOrDefault(m => m.TASK_DETAIL_ID == detail.LINE_ID);

                // The template ASN line must match both the task id and the task lot of the
                // detail.
                var TemplateASNLine = TemplateASNLines.FirstOrDefault(m =>
                    m.F_TASK_INFO_ID == detail.TASK_ID && m.F_TASK_INFO_ID_LOT == detail.TASK_ID_LOT);

                // Inventory is created fully released with nothing allocated or staged, holding
                // the detail's quantity at its location; the batch defaults to 1 when the callback
                // gives none. Several attributes fall back in order, for example LOT_ATTR11 takes
                // the inner ASN number and otherwise the receipt's ERP order.
                var inv_lot_loc_lpn_case = new inv_lot_loc_lpn_case
                {
                    OWNER_ID = receipt.OWNER_ID,
                    WH_ID = receipt.WH_ID,
                    SKU_ID = detail.SKU_ID,
                    LOC = detail.LOC,
                    CONTAINER_ID = detail.CONTAINER_ID,
                    CASE_ID = null,
                    LPN_ID = detail.LPN_ID,
                    BATCH = SuggestLocDto.Batch ?? 1,
                    QC_STATUS_SC = InvInvetoryHoldStatus.Release.ToString(),
                    INV_QTY = detail.QTY,
                    ALLOCATED_QTY = 0,
                    STOCKUP_QTY = 0,
                    LOT_ATTR01 = detail.TASK_ID_LOT,
                    LOT_ATTR02 = receiptId,
                    LOT_ATTR03 = null,
                    LOT_ATTR04 = null,
                    LOT_ATTR05 = null,
                    LOT_ATTR06 = null,
                    LOT_ATTR07 = "N",
                    LOT_ATTR08 = "N",
                    LOT_ATTR09 = detail.PO_NO,
                    LOT_ATTR10 = detail.PO_LINE_NO,
                    LOT_ATTR11 = TemplateASNLine.INNERASN_NO ?? receipt.ERP_ORDER,
                    LOT_ATTR12 = TemplateASNLine.INNERASN_LINE_NO ?? detail.ERP_ORDER_LINE_NO,
                    LOT_ATTR13 = null,
                    LOT_ATTR14 = detail.ERP_ORDER_SERIAL,
                    LOT_ATTR15 = null,
                    LOT_ATTR16 = detail.SKU_DESCR,
                    LOT_ATTR17 = TemplateASNLine.LINE_NO ?? TemplateASNLine.INNERASN_LINE_NO,
                    LOT_ATTR18 = null,
                    LOT_ATTR19 = detail.BRAND,
                    LOT_ATTR20 = detail.VENDOR_ID,
                    LOT_ATTR21 = detail.HTS_NO,

                    LOT_ATTR22 = null,
                    LOT_ATTR23 = null,
                    LOT_ATTR24 = null,
                    LOT_ATTR25 = null,
                    LOT_ATTR26 = null,
                    LOT_ATTR27 = detail.ORIGIN_COUNTRY_ID,
                    LOT_ATTR28 = null,
                    LOT_ATTR29 = null,
                    LOT_ATTR30 = detail.GROSS_WGT,
                    LOT_ATTR31 = null,

                    LOT_ATTR32 = receipt.REFERENCE2,
                    LOT_ATTR33 = null,
                    LOT_ATTR34 = solnorenTaskDetailList.FirstOrDefault((m1 => m1.TASK_ID == detail.TASK_ID)).TASK_ID,
                    LOT_ATTR35 = null,
                    LOT_ATTR36 = f.supply_chain,
                    LOT_ATTR37 = null,
                    LOT_ATTR38 = f.ladingsheetno,
                    LOT_ATTR39 = receipt.RECEIPT_ID,
                    LOT_ATTR40 = detail.TASK_ID_LOT,

                    LOT_ATTR41 = f.containerid,
                    LOT_ATTR42 = null,
                    LOT_ATTR43 = receipt.VENDOR_ID,
                    LOT_ATTR44 = null,
                    LOT_ATTR45 = null,
                    LOT_ATTR46 = null,
                    LOT_ATTR47 = SCM.CONSTS.GetCnName(detail.INBOUND_SOURCE_SC),
                    LOT_ATTR48 = f.biztype,
                    LOT_ATTR49 = null,
                    LOT_ATTR50 = null,

                    LOT_ATTR51 = TemplateASNLine.COC_BATCH ?? detail.PO_NO,
                    LOT_ATTR52 = null,
                    LOT_ATTR53 = f.melting_gas_batch,
                    LOT_ATTR54 = null,
                    LOT_ATTR55 = solnorenTaskDetailList.FirstOrDefault((m1 => m1.TASK_ID == detail.TASK_ID)).SEMI_FINISHED_FLAG,
                    LOT_ATTR56 = null,
                    LOT_ATTR57 = f.uniquecode,
                    LOT_ATTR58 = f.plannumber,
                    LOT_ATTR59 = null,
                    LOT_ATTR60 = solnorenTaskDetailList.FirstOrDefault((m1 => m1.TASK_ID == detail.TASK_ID)).LOT_ATTR02 == "N" && solnorenTaskDetailList.FirstOrDefault((m1 => 
                    m1.TASK_ID == detail.TASK_ID)).IMPORT_SEMIS_FLAG ==IfFlag.Y  ? TemplateASNLine.LINE_NO : TemplateASNLine.LINE_NO ?? TemplateASNLine.INNERASN_LINE_NO,
                    LOT_ATTR61 = null,
                    LOT_ATTR62 = $"{zoomDetail.SUGGEST_QTY}:{zoomDetail.TARGET_PACKAGE}",


                    LOT_ATTR63 = solnorenTaskDetailList.FirstOrDefault((m1 => m1.TASK_ID == detail.TASK_ID)).IMPORT_SEMIS_FLAG,
                    LOT_ATTR64 = null,
                    LOT_ATTR65 = solnorenTaskDetailList.FirstOrDefault((m1 => m1.TASK_ID == detail.TASK_ID)).EXPORT_TOOL_FLAG,
                    LOT_ATTR66 = plateNumber,
                    LOT_ATTR67 = TemplateASNLine.SEQUENCE_NUM,
                };
                Logger.LogMessage(LogType.Debug(), $"批次属性 => {inv_lot_loc_lpn_case.ToJson()}", "推荐库位", 
                    "解析库位推荐数据");
                // One inventory row is added per suggestion with an existing detail, whether or
                // not its location was changed.
                invs.Add(inv_lot_loc_lpn_case);
            }
            #endregion

            // All rows are inserted in a single batch on a pool thread, and awaiting it means the
            // method ends only after the insert completes or throws.
            await Task.Run(() => {
                TransactionDAO.invDAO.BatchAdd(invs);
            });
            #endregion

        }

        /// <summary>
        /// 中联获取上架推荐任务
        /// </summary>
        /// <returns></returns>
        public async Task<List<SuggestLocationDTO>> GetPutawayLocationTasksAsync(SuggectLocParamDTO suggectLocParamDTO)
        {
            // The request is logged through TestLog, which does not wait for the write.
            TestLog("GetPutawayLocationTasksAsync.SolnoRen", "接收到库位推荐接口数据", suggectLocParamDTO?.ToJson());
            #region 获取最新发送给预推荐的时间
            var taskIds = suggectLocParamDTO.TaskIds;

            // The column list and the property list are passed to FromSql and Select together with
            // the SQL text.
            var selectData = SuggectLocParamDTO.GetSuggectLocSelectList();
            var propertys = SuggectLocParamDTO.GetSuggectLocPropertys();

            // Each row returned by the query is mapped to a SuggestLocationDTO and tagged with two
            // count strings.
            var items = RenvirixTransactionDAO.v_t_erp_putaway_task_detailDAO
                .FromSql(GetPutawayLocationTasksStr(taskIds), propertys)
                .Select(selectData, propertys)
                .ToList()
                .Select(t =>
                {
                    var suggestLocationDTO = WmsAutoMapper.Mapper.Map<SuggestLocationDTO>(t);
                    // Counts the requested task ids as given, duplicates included; for example ids
                    // A, A, B give 3.
                    suggestLocationDTO.sparecol1 = $"建议库位数:{suggectLocParamDTO.TaskIds.Count}";

                    // Counts the distinct entries that SplitPlus yields from the row's
                    // TARGET_LOCATIONS.
                    suggestLocationDTO.sparecol2 = $"目标库位数:{t.TARGET_LOCATIONS.SplitPlus().Distinct().Count()}";


                    TestLog("GetPutawayLocationTasksAsync.SolnoRen", "筛选后的实际推荐数据", suggestLocationDTO?.ToJson());
                    return suggestLocationDTO;
                }).ToList();

            // The method has no await inside, so the query runs synchronously before the returned
            // task completes.
            return items;
            #endregion
        }


        /// <summary>
        /// 测试日志
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="detailMessage"></param>
        public static void TestLog(string type, string message, string detailMessage = null)
        {
            // The log write runs on a separately started task that the caller never waits for; any
            // exception from WriteLog is discarded.
            var task = new Task(() =>
            {
                try
                {
                    WriteLog(type, message, detailMessage);
                }
                catch { }
            });
            task.Start();
        }
        
        //获取上架库位信息
        string GetPutawayLocationTasksStr(List<string> taskIds)
        {
            // Only @taskIds is substituted in this text; each id has single quotes doubled and the
            // ids are joined, so A and B'C become IN ('A','B''C'). ROW_NUMBER over each putaway
            // detail line, kept at rn = 1, leaves one row per line, the one with the smallest task
            // id.
            return
                @" SELECT task_locatin_item.LINE_ID,
		       task_locatin_item.TASK_ID,
		       task_locatin_item.TASK_ID_LOT,
               task_locatin_item.CONTAINER_ID,
               task_locatin_item.SKU_ID,
               task_locatin_item.PO_NO,
               task_locatin_item.LOC,
               task_locatin_item.BIZTYPE,
               task_locatin_item.lotatt05,
               task_locatin_item.lotatt13,
               task_locatin_item.SUPPLY_CHAIN,
               task_locatin_item.COUNTRY_CODE,
		       task_locatin_item.MELTING_GAS_BATCH,
		       task_locatin_item.rn
  FROM
  (
SELECT
  t_erp_putaway_task_detail.LINE_ID,
  t_erp_task.TASK_ID as TASK_ID,
  t_erp_task.TASK_ID_LOT as TASK_ID_LOT,
       t_erp_task.CONTAINER_ID AS CONTAINER_ID,
       t_erp_task.SKU_ID AS SKU_ID,
       t_erp_task.PO_NO AS PO_NO,
       t_erp_putaway_task.SUGGESTLOC AS LOC,
       t_erp_task.BIZTYPE AS BIZTYPE,
       t_erp_down_container_detail.SUPPLY_CHAIN AS SUPPLY_CHAIN,
       t_erp_task.COUNTRY_CODE AS COUNTRY_CODE,
       '@CrossJoin' AS CrossJoin,
       @MELTING_GAS_BATCH_SQL AS MELTING_GAS_BATCH,
              ROW_NUMBER() OVER (PARTITION BY t_erp_putaway_task_detail.line_id ORDER BY t_erp_putaway_task.taskid) AS rn
FROM t_erp_task
    JOIN t_erp_putaway_task
        ON t_erp_task.TASK_ID = t_erp_putaway_task.TASKID
    JOIN dbo.t_erp_putaway_task_detail
        ON t_erp_putaway_task.TASKID = t_erp_putaway_task_detail.TASK_ID
           AND t_erp_putaway_task.SUGGESTLOC = t_erp_putaway_task_detail.SUGGESTLOC
    JOIN dbo.t_erp_receipt
        ON t_erp_receipt.CONTAINERNO = t_erp_task.CONTAINER_ID
    LEFT JOIN RENVIRIX_WMS.dbo.v_pu_allocate_inner v
        on v.CONTAINER_ID = t_erp_task.CONTAINER_ID
    LEFT JOIN t_erp_down_container_detail
        ON t_erp_down_container_detail.DOWN_CONTAINER_NUMBER = t_erp_task.CONTAINER_ID
@CrossJoin
WHERE t_erp_task.TASK_ID IN ('@taskIds')
) AS task_locatin_item
WHERE task_locatin_item.rn = 1  ORDER BY TASK_ID DESC"
                .Replace("@taskIds", string.Join("','", taskIds.Select(t => t?.Replace("'", "''"))));
        }

        /// <summary>
        /// 上架信息
        /// </summary>
        /// <returns></returns>
        public async Task<List<SuggestLocationDTO>> getPutawayLocationTasks()
        {
            #region 获取数据
            // The cache task is created on first call; if it is still unstarted it is started here
            // rather than waiting for the delayed start.
            if (task == null) taskInitialize();
            if (task.Status == TaskStatus.Created) task.Start();

            // Reading Result blocks a pool thread until the current query task finishes, so
            // callers receive its list once it is ready.
            return await Task<List<SuggestLocationDTO>>.Factory.StartNew(() =>
            {
                var result = task.Result;
                return result;
            });
            #endregion
        }

        #region 缓存中间表数据
        /// <summary>
        /// Shared cache of the last unfiltered query; taskInitialize replaces it on every cycle, so
        /// callers may observe a different task instance each time.
        /// </summary>
        private Task<List<SuggestLocationDTO>> task;
        /// <summary>
        /// 初始化信息
        /// </summary>
        private void taskInitialize()
        {
            try
            {
                // Created unstarted, so the query runs only when started, either by the delayed
                // start below or by getPutawayLocationTasks.
                task = new Task<List<SuggestLocationDTO>>(() =>
                {
                    
                    #region 正式数据
                    var items = RenvirixTransactionDAO.v_t_erp_putaway_task_detailDAO
                        .FromSql(GetPutawayLocationTasksStr())
                        .ToList()
                        .Select(t =>
                        {
                            var suggestLocationDTO = WmsAutoMapper.Mapper.Map<SuggestLocationDTO>(t);
                            return suggestLocationDTO;
                        }).ToList();

                    #endregion

                    return items;
                });

                // The continuation runs once the query task finishes, then waits 300000 ms, which
                // is five minutes, before initializing a new query task.
                task.ContinueWith((task) =>
                {
                    // Calling taskInitialize from the continuation replaces the task field and
                    // schedules the next run, which keeps the refresh cycle going.
                    Thread.Sleep(300000);
                    taskInitialize();
                    try
                    {
                        // The value is read with its result discarded, and any exception from the
                        // read is ignored.
                        WmsConfigReader.GetValueWithAutoCreate("SYS_BACKGROUND_STOP");
                    }
                    catch { }
                });

                // The newly built task is started after a five second delay.
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(5000);
                    task.Start();
                    try
                    {
                        WmsConfigReader.GetValueWithAutoCreate("SYS_BACKGROUND_STOP");
                    }
                    catch { }
                });

            }
            catch (Exception ex)
            {
                //写日志
                WriteLog("初始化缓存中间表数据", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// 获取上架库位信息
        /// </summary>
        /// <returns></returns>
        string GetPutawayLocationTasksStr()
        {
            // Unlike the filtered query, this one has no task id filter and no row numbering, so a
            // putaway detail can appear once per matching joined row; supply chain is returned as
            // SUPPLY_CHAIN_ZY, and the @MELTING_GAS_BATCH_SQL text is left as written.
            return
                @"	select t_erp_putaway_task_detail.LINE_ID,
		       t_erp_task.task_id as TASK_ID,
		       t_erp_task.task_id_lot as TASK_ID_LOT,
               t_erp_task.container_id as CONTAINER_ID,
               t_erp_task.sku_id as SKU_ID,
               t_erp_task.po_no as PO_NO,
               t_erp_putaway_task.suggestloc as LOC,
               t_erp_task.biztype as BIZTYPE ,
	t_erp_down_container_detail.SUPPLY_CHAIN AS SUPPLY_CHAIN_ZY,
t_erp_task.COUNTRY_CODE AS COUNTRY_CODE,
		       @MELTING_GAS_BATCH_SQL as MELTING_GAS_BATCH
		from t_erp_task
    inner join t_erp_putaway_task on t_erp_task.task_id = t_erp_putaway_task.taskid
    inner join dbo.t_erp_putaway_task_detail on t_erp_putaway_task.taskid = t_erp_putaway_task_detail.task_id

    inner join dbo.t_erp_receipt on t_erp_receipt.containerno= t_erp_task.container_id

    
   left join RENVIRIX_WMS.dbo.v_pu_allocate_inner v on v.CONTAINER_ID = t_erp_task.CONTAINER_ID
   left join t_erp_down_container_detail on t_erp_down_container_detail.DOWN_CONTAINER_NUMBER = t_erp_task.container_id
"
                ;
        }
        #endregion
    }
}
