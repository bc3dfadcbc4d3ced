using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Tasks can be driven in two ways. The older members take samplingTaskId on each call. The
    /// members for large containers call Init once, and then GenerateSamplingTaskDiff, CompleteTask
    /// and CloseTask take no task id, so they act on the task chosen by Init. Don't mix the two
    /// ways on one instance without calling Init first. Quantities are decimal throughout, and
    /// UpdateTaskDetailQty takes a nullable decimal, so null is a valid input there. isValuable
    /// travels as a string, not a bool. GetPersonalUnCompleteValuableTask returns its task id
    /// through an out parameter, which C# requires to be assigned before any normal return.
    /// </summary>
    public interface ISamplingContainerTaskService
    {
        /// <summary>
        /// 查询容器抽检主任务列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SamplingContainerTaskQueryDTO> SearchSamplingContainerTask(SearchParameters queryparameters);
        /// <summary>
        /// 查询容器抽检任务明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<sampling_container_task_detail> SearchSamplingContainerTaskDetail(SearchParameters search);
        /// <summary>
        /// 查询容器抽检任务差异
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<sampling_container_task_diff> SearchSamplingContainerTaskDiff(SearchParameters search);
        /// <summary>
        /// 获取容器抽检主任务
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        public SamplingContainerTaskQueryDTO GetSamplingContainerTask(string samplingTaskId);

        /// <summary>
        /// The container service declares a SaveSamplingContainerTask with the same name and DTO
        /// type, so a change to SamplingContainerTaskEditDTO reaches both.
        /// </summary>
        public bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainerTask);
        /// <summary>
        /// 绑定任务容器
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public string BindingContainerId(string samplingTaskId, string shippingContainerId);
        /// <summary>
        /// 解绑抽检容器并完成任务
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        public string UnSamplingFinishTask(string samplingTaskId, string shippingContainerId);
        /// <summary>
        /// 一键抽检完成任务
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        public string OnekeyFinishTask(string samplingTaskId);
        /// <summary>
        /// Returns bool, while most sampling members here return a string. Owner and SKU are both
        /// needed along with the task.
        /// </summary>
        bool CheckValualbeSkuIsFinished(string samplingTaskId, string ownerId, string skuId);
        /// <summary>
        /// 强制完成抽检任务
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        public string FinishTask(string samplingTaskId, string isValuable);
        /// <summary>
        /// 抽检任务作废
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>
        public string CancelSampling(string samplingTaskId);
        /// <summary>
        /// 批量抽检作废
        /// </summary>
        /// <param name="samplingTaskIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelSamplingTask(List<string> samplingTaskIds);
        /// <summary>
        /// 按商品批次抽检
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="owner_id"></param>
        /// <param name="sku_id"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public string SamplingSkuByLot(sampling_container samplingContainer, List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation);

        /// <summary>
        /// Same as SamplingSkuByLot but without the sampling_container argument; qty and
        /// isSummation are passed in the same way.
        /// </summary>
        public string SamplingValuableSkuByLot(List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation);
        /// <summary>
        /// 录入抽检明细
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="packDetail"></param>
        /// <returns></returns>
        public string InsertSamplingContainerDetail(string samplingTaskId, string ownerid, string skuid, pack_detail packDetail, decimal samplingQty, string isValuable);
        /// <summary>
        /// 按商品批次异常抽检
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="lot"></param>
        /// <param name="exceptionDesc"></param>
        /// <param name="qty"></param>
        /// <param name="actualProduceDate"></param>
        /// <param name="actualExpireDate"></param>
        /// <returns></returns>
        public string SamplingSkuExceptionByLot(string samplingTaskId, string lot, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate);
        /// <summary>
        /// 获取全部商品
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="detailType"></param>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public List<SamplingContainerSku> GetAllSamplingContainerSku(string samplingTaskId, string detailType, string caseId);
        /// <summary>
        /// 按商品异常抽检
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="caseId"></param>
        /// <param name="exceptionDesc"></param>
        /// <param name="qty"></param>
        /// <param name="actualProduceDate"></param>
        /// <param name="actualExpireDate"></param>
        /// <returns></returns>
        public string SamplingSkuExceptionBySku(string samplingTaskId, string caseId, string skuId, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate);
        /// <summary>
        /// 按商品抽检
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="caseId"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public string SamplingSkuBySku(string samplingTaskId, string caseId, string skuId, decimal qty);
        /// <summary>
        /// Same parameters as SamplingSkuExceptionByLot. Produce and expire dates are passed as
        /// strings, not DateTime.
        /// </summary>
        public string SamplingValuableSkuExceptionByLot(string samplingTaskId, string lot, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate);
        /// <summary>
        /// 获取个人未完成任务
        /// </summary>
        /// <returns></returns>
        public List<SamplingContainerTaskQueryDTO> GetPersonalUnCompleteTask(int count);
        /// <summary>
        /// 获取个人未完成的贵品任务
        /// </summary>
        /// <returns></returns>
        public string GetPersonalUnCompleteValuableTask(string customerId, string shipingContainerId, out string taskId);
        /// <summary>
        /// 获取全部商品批次
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <param name="detailType"></param>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public List<SamplingContainerLot> GetAllSamplingContainerSkuLot(string samplingTaskId, string detailType);

        public List<SamplingContainerLot> GetSamplingContainerSkuLot(string samplingTaskId, string owner_id, string sku_id, bool get_valuable, bool isgrpbydate = false);

        #region 优化大容器抽检
        /// <summary>
        /// 初始化服务
        /// </summary>
        /// <param name="samplingContainerTaskId"></param>

        void Init(string samplingContainerTaskId);
        /// <summary>
        /// 扫描任务明细
        /// </summary>
        /// <param name="list"></param>

        void ScanTaskDetails(List<SamplingContainerTaskDetailQueryDTO> list);
        /// <summary>
        /// 更新任务明细抽检数量
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="samplingQty"></param>

        void UpdateTaskDetailQty(string guid, decimal? samplingQty);
        /// <summary>
        /// 生成抽检差异
        /// </summary>

        void GenerateSamplingTaskDiff();
        /// <summary>
        /// 完成抽检
        /// </summary>

        void CompleteTask();
        ///录入差异原因
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="reason"></param>

        void LogTaskDetailReason(string guid, string reason);
        /// <summary>
        /// 强制完成抽检
        /// </summary>

        void CloseTask();
        /// <summary>
        /// 获取抽检明细
        /// </summary>
        /// <param name="samplingTaskId"></param>
        /// <returns></returns>

        List<sampling_container_task_detail> GetSamplingContainerTaskDetails(string samplingTaskId);
        #endregion
    }
}
