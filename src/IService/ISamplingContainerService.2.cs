using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Sampling container service. RandomGenerateSamplingTask takes an int count and a pair of
    /// DateTime values in a Tuple; both items must be given, since neither is nullable.
    /// </summary>
    public interface ISamplingContainerService
    {
        /// <summary>
        /// 查询抽检容器主表信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SamplingContainerQueryDTO> SearchSamplingContainer(SearchParameters queryparameters);
        /// <summary>
        /// 获取抽检容器主信息
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public SamplingContainerEditDTO GetSamplingContainerByContainerId(string shippingContainerId);
        /// <summary>
        /// 查询抽检容器明细列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SamplingContainerDetailQueryDTO> SearchSamplingContainerDetail(SearchParameters queryparameters);

        /// <summary>
        /// 保存抽检容器主任务
        /// </summary>
        /// <param name="samplingContainer"></param>
        /// <returns></returns>
        public bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainer);
        /// <summary>
        /// 保存抽检容器明细
        /// </summary>
        /// <param name="samplingContainer"></param>
        /// <returns></returns>
        public bool SaveSamplingContainerDetail(SamplingContainerDetailEditDTO samplingContainerDetail);
        /// <summary>
        /// 按比例随机生成抽检任务
        /// </summary>
        /// <param name="randomCount"></param>
        /// <returns></returns>
        public List<SamplingContainerTaskQueryDTO> RandomGenerateSamplingTask(int randomCount, Tuple<DateTime, DateTime> sysSettingDateTimeRange);
        /// <summary>
        /// 批量生成抽检任务
        /// </summary>
        /// <param name="samplingContainerIds"></param>
        /// <returns></returns>
        public List<sampling_container_task> CreateTask(List<string> samplingContainerIds);
        /// <summary>
        /// isValuable is passed as a string, not a bool, as in the sampling task service; SCDList
        /// holds the detail rows to build from.
        /// </summary>
        void BuildSamplingContainerDetail(List<SamplingContainerDetailQueryDTO> SCDList, string isValuable);
    }
}
