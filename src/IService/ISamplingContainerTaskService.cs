/*
 * Declares the sampling-task workflow. It covers queries over tasks, details and diffs, container
 * binding, and scanning by lot or by SKU in plain, valuable and exception variants. It also covers
 * finishing, cancelling and closing tasks. Most members take the task id as an argument.
 * ScanTaskDetails, UpdateTaskDetailQty, GenerateSamplingTaskDiff, CompleteTask,
 * LogTaskDetailReason and CloseTask do not, so they can only act on state held by the
 * implementation, which Init sets from a task id. Many scan and finish operations return a string
 * result.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISamplingContainerTaskService
    {
        /// <summary>
        /// 查询质检容器抽检任务
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<SamplingContainerTaskQueryDTO> SearchSamplingContainerTask(SearchParameters queryparameters);

        /// <summary>
        /// 抽检任务查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<sampling_container_task_detail> SearchSamplingContainerTaskDetail(SearchParameters search);

        /// <summary>
        /// 抽检任务结果查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<sampling_container_task_diff> SearchSamplingContainerTaskDiff(SearchParameters search);

        /// <summary>
        /// 根据抽检任务ID获取抽检任务
        /// </summary>
        /// <param name="samplingTaskId">抽检任务ID</param>
        /// <returns>抽检任务</returns>
        SCM.WMS7.DTO.Query.SamplingContainerTaskQueryDTO GetSamplingContainerTask(string samplingTaskId);

        /// <summary>
        /// 抽检任务保存
        /// </summary>
        /// <param name="samplingContainerTask"></param>
        /// <returns></returns>
        bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainerTask);

        /// <summary>
        /// 绑定该任务的抽检容器
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        string BindingContainerId(string samplingTaskId, string shippingContainerId);

        /// <summary>
        /// Takes both the task id and the container id, as BindingContainerId does.
        /// </summary>
        string UnSamplingFinishTask(string samplingTaskId, string shippingContainerId);

        /// <summary>
        /// Needs only the task id, unlike UnSamplingFinishTask.
        /// </summary>
        string OnekeyFinishTask(string samplingTaskId);

        /// <summary>
        /// 校验贵品是否盘点完成
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        bool CheckValualbeSkuIsFinished(string samplingTaskId, string ownerId, string skuId);

        /// <summary>
        /// 完结任务
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="isValuable"></param>
        string FinishTask(string samplingTaskId, string isValuable);

        /// <summary>
        /// 取消此次抽检任务的抽检扫描记录
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        string CancelSampling(string samplingTaskId);

        /// <summary>
        /// 取消抽检任务
        /// </summary>
        /// <param name="samplingTaskIds"></param>
        /// <returns></returns>
        List<SyncResult> CancelSamplingTask(List<string> samplingTaskIds);

        /// <summary>
        /// Works on a container and detail rows the caller has already loaded rather than on ids;
        /// isSummation travels with the quantity.
        /// </summary>
        string SamplingSkuByLot(sampling_container samplingContainer, List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation);

        /// <summary>
        /// 贵品抽检扫描批次
        /// </summary>
        /// <param name="samplingDetailList"></param>
        /// <param name="qty"></param>
        /// <param name="isSummation"></param>
        /// <returns></returns>
        string SamplingValuableSkuByLot(List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation);

        /// <summary>
        /// packDetail is passed as a whole model entity; isValuable is a string here, as in
        /// FinishTask.
        /// </summary>
        string InsertSamplingContainerDetail(string samplingTaskId, string ownerid, string skuid, SCM.WMS7.Model.Models.pack_detail packDetail, decimal samplingQty, string isValuable);

        /// <summary>
        /// 整托异常扫描
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="lot"></param>
        /// <param name="exceptionDesc">异常描述</param>
        /// <param name="qty"></param>
        /// <returns></returns>
        string SamplingSkuExceptionByLot(string samplingTaskId,string lot,string exceptionDesc,decimal qty,string actualProduceDate,string actualExpireDate);

        /// <summary>
        /// 获取所有待抽检数据
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="detailType"></param>
        /// <returns></returns>
        List<SamplingContainerSku> GetAllSamplingContainerSku(string samplingTaskId, string detailType,string caseId);

        /// <summary>
        /// SKU-level counterpart of SamplingSkuExceptionByLot. Items are located by case id and SKU
        /// id instead of by lot, and produce and expire dates arrive as strings.
        /// </summary>
        string SamplingSkuExceptionBySku(string samplingTaskId,string caseId, string skuId, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate);


        /// <summary>
        /// Plain SKU scan, with no exception text and no dates.
        /// </summary>
        string SamplingSkuBySku(string samplingTaskId, string caseId, string skuId, decimal qty);

        /// <summary>
        /// Valuable-item variant with the same parameter list as SamplingSkuExceptionByLot.
        /// </summary>
        string SamplingValuableSkuExceptionByLot(string samplingTaskId, string lot, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate);

        List<SamplingContainerTaskQueryDTO> GetPersonalUnCompleteTask(int count);

        /// <summary>
        /// Returns a string and also writes taskId through an out parameter, so the implementation
        /// must assign taskId on every normal return.
        /// </summary>
        string GetPersonalUnCompleteValuableTask(string customerId, string shipingContainerId,out string taskId);

        List<SamplingContainerLot> GetAllSamplingContainerSkuLot(string samplingTaskId, string detailType);

        /// <summary>
        /// get_valuable is required, while isgrpbydate is optional and defaults to false.
        /// </summary>
        List<SamplingContainerLot> GetSamplingContainerSkuLot(string samplingTaskId,string owner_id, string sku_id,bool get_valuable,bool isgrpbydate=false);

        /// <summary>
        /// The argument-free members below take no task id; Init, which does, is the member here
        /// that can give them one.
        /// </summary>
        void Init(string samplingContainerTaskId);

        void ScanTaskDetails(List<SamplingContainerTaskDetailQueryDTO> list);

        /// <summary>
        /// samplingQty is a nullable decimal, so callers may pass null.
        /// </summary>
        void UpdateTaskDetailQty(string guid, decimal? samplingQty);

        void GenerateSamplingTaskDiff();

        void CompleteTask();
        /// <summary>
        /// Detail rows are addressed by guid here and in UpdateTaskDetailQty.
        /// </summary>
        void LogTaskDetailReason(string guid, string reason);
        void CloseTask();

        /// <summary>
        /// Returns raw detail entities for one task id, while SearchSamplingContainerTaskDetail
        /// takes search parameters.
        /// </summary>
        List<sampling_container_task_detail> GetSamplingContainerTaskDetails(string samplingTaskId);
    }
}
