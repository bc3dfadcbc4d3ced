using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 区域服务
    /// </summary>
    public interface IAreaProcessServicecs
    {
        /// <summary>
        /// 查询区域
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<area> Search(SearchParameters search);

        /// <summary>
        /// 查询区域详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<area_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// 查询单个区域
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        area Get(string orderId);
         
        /// <summary>
        /// 查询单个详情
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        area_detail GetDetail(string areaId,decimal lineId);

        /// <summary>
        /// 查询详情
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        List<area_detail> GetDetails(string areaId);

        /// <summary>
        /// 创建详情
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        void CreateDetail(AreaDetailEditDTO editDto);
 
        /// <summary>
        /// 编辑详情
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(AreaDetailEditDTO editDto);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="areaId"></param>

        void DeleteDetail(string areaId, decimal lineId);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="areaId"></param>
        void DeleteDetails(string areaId);
    }
}
