/*
 * Declares sampling-container queries, container and detail saves, random task generation, task
 * creation from container ids and detail building. RandomGenerateSamplingTask takes a count and a
 * date range as a Tuple of two DateTimes, Item1 and Item2.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISamplingContainerService
    {
        /// <summary>
        /// 查询抽检容器
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<SamplingContainerQueryDTO> SearchSamplingContainer(SearchParameters queryparameters);

        /// <summary>
        /// 查询抽检容器行
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        SCM.WMS7.DTO.Edit.SamplingContainerEditDTO GetSamplingContainerByContainerId(string shippingContainerId);

        /// <summary>
        /// 查询抽检容器明细
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<SamplingContainerDetailQueryDTO> SearchSamplingContainerDetail(SearchParameters queryparameters);

        /// <summary>
        /// Both saves report their outcome as a bool.
        /// </summary>
        bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainer);

        bool SaveSamplingContainerDetail(SamplingContainerDetailEditDTO samplingContainerDetail);

        /// <summary>
        /// 根据抽检比例及抽检任务生成条件生成抽检任务
        /// </summary>
        /// <param name="randomCount"></param>
        /// <param name="sysSettingDateTimeRange"></param>
        List<SamplingContainerTaskQueryDTO> RandomGenerateSamplingTask(int randomCount, Tuple<DateTime, DateTime> sysSettingDateTimeRange);

        /// <summary>
        /// Takes container ids and returns sampling_container_task entities rather than query DTOs.
        /// </summary>
        List<sampling_container_task> CreateTask(List<string> samplingContainerIds);

        /// <summary>
        /// isValuable is a string, not a bool, so the values it accepts are set by the
        /// implementation.
        /// </summary>
        void BuildSamplingContainerDetail(List<SamplingContainerDetailQueryDTO> SCDList,string isValuable);

    }
}
