using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Serial-number intercept maintenance.
    /// </summary>
    public interface ISerialInterceptService
    {
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="serialInterceptModel">流水号拦截数据</param>
        /// <returns></returns>
        string Create(SerialInterceptEditDTO serialInterceptModel);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guids">guids</param>
        /// <returns></returns>
        void Delete(List<string> guids);

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="serialInterceptModel">流水号拦截数据</param>
        /// <returns></returns>
        void Edit(SerialInterceptEditDTO serialInterceptModel);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters">查询语句</param>
        /// <returns></returns>
        List<serial_intercept> Search(SearchParameters searchParameters);

        /// <summary>
        /// Looks up an intercept by guid.
        /// </summary>
        serial_intercept GetSerialInterceptByGuid(string guid);

        /// <summary>
        /// Overloads set the current intercept from an entity or by guid.
        /// </summary>
        void SetSerialIntercept(serial_intercept serialIntercept);

        /// <summary>
        /// Selects the current intercept by guid.
        /// </summary>
        void SetSerialIntercept(string guid);
    }
}
