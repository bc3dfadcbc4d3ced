using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Temperature acquisition records. Deletes return one SyncResult per id.
    /// </summary>
    public interface ITemperatureAcqService
    {
        /// <summary>
        /// 获取温度采集
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns></returns>
        List<temperature_acquisition> GetTemperatureAcquisition(SearchParameters searchParameters);

        /// <summary>
        /// 删除温度采集
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteTemperatureAcquisition(List<string> ids);

        /// <summary>
        /// 保存温度采集报表
        /// </summary>
        /// <param name="tempAcqEditDto"></param>
        /// <returns></returns>
        SyncResult SaveTemperatureAcquisition(TemperatureAcquisitionEditDTO tempAcqEditDto);

        /// <summary>
        /// 根据ID获取温度采集
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        temperature_acquisition GetTemperatureAcquisitionById(string id);

    }

}
