using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 打印服务
    /// </summary>
    public interface IPrintService
    {
        /// <summary>
        /// 获取打印端详情
        /// </summary>
        /// <param name="printPointId"></param>
        /// <returns></returns>
        PrintPointEditDTO GetPrintPoint(string printPointId);

        /// <summary>
        /// 查询打印端列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<PrintPointQueryDTO> GetPrintPointDatas(SearchParameters search);

        /// <summary>
        /// 查询打印端明细列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<PrintPointDetailEditDTO> GetPrintPointDetails(SearchParameters search);
    }
}
