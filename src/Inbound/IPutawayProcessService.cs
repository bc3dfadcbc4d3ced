using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// Builds and confirms put-away tasks for one receipt, caching details and tasks in memory.
    /// </summary>
    public interface IPutawayProcessService:IHasReceiptRelatedData,IHasWhService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId">收货单id</param>
        void Init(string receiptId);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="putAwayDetails">上架单详情</param>
        void InitPutAwayDetails(List<putaway_detail> putAwayDetails);

        /// <summary>
        /// 初始化任务(将已建立的任务缓存到内存中，加快批量处理速度)
        /// </summary>
        void InitTasks();

        /// <summary>
        /// 收货单id
        /// </summary>
        string ReceiptId { get; }

        /// <summary>
        /// 上架任务缓存
        /// </summary>
        List<putaway_task_detail> Tasks { get; }

        /// <summary>
        /// 上架单详情缓存
        /// </summary>
        List<putaway_detail> PutAwayDetails { get; }

        /// <summary>
        /// 创建建议库位任务
        /// </summary>
        /// <param name="detail">上架单</param>
        /// <param name="actualLoc">建议库位</param>
        /// <param name="qty">创建数量</param>
        void CreateTask(putaway_detail detail, string actualLoc, decimal? qty = null);

        /// <summary>
        /// 创建批量任务
        /// </summary>
        /// <param name="details">上架单</param>
        /// <param name="actualLoc">真实库位</param>
        void CreateTasks(List<putaway_detail> details, string actualLoc);

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="ptmodel"></param>
        /// <param name="detailTasks"></param>
        /// <param name="qty">创建数量</param>
        void CreateTask(putaway_detail detail, putaway_detail  ptmodel,List<putaway_task_detail> detailTasks, decimal? qty = null);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 执行任务确认
        /// </summary>
        void ConfirmTask();
#endif

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="dataDefaultRulePutawayTaskDetailValueProcess"></param>
        void SetDataDefaultRulePutawayTaskDetailProcessor(DataDefaultRulePutawayTaskDetailProcessor dataDefaultRulePutawayTaskDetailValueProcess);

        /// <summary>
        /// 批量任务设置默认值
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="putawayTaskDetails"></param>
        void SetPutawayTaskDetailDefalut(putaway_detail detail,List<putaway_task_detail> putawayTaskDetails);

    }
}
