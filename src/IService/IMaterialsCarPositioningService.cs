using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 料车定位对外提供的接口类
    /// </summary>
    public interface IMaterialsCarPositioningService
    {
        /// <summary>
        /// 获取指定id的料车
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        container GetContainer(string id);

        /// <summary>
        /// 获取指定id的区域
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        zone GetZone(string id);

        /// <summary>
        /// 根据buffer位置生成积分排序
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LocationQueryDTO> GetLocationQueryDTOList(SearchParameters searchParameters);

        /// <summary>
        /// 根据 积分排序 获取 location_converge 第一条数据
        /// </summary>
        /// <param name="zone_id"></param>
        /// <returns></returns>
        LocationConvergeQueryDTO GetFirstLocationConverge(string zone_id);

        /// <summary>
        /// Searches location_converge rows with the dynamic search parameters.
        /// </summary>
        List<LocationConvergeQueryDTO> GetLocationConvergeQuery(SearchParameters searchParameters);

        /// <summary>
        /// 更新location_converge & container
        /// </summary>
        /// <param name="_container"></param>
        /// <param name="_location_converge"></param>
        void UpdateLocationConvergeAndContainer(container _container,location_converge _location_converge);

        /// <summary>
        /// 更新location_converge
        /// </summary>
        /// <param name="_location_converge"></param>
        void UpdateLocationConverge(location_converge _location_converge);

        /// <summary>
        /// Fetches one location_converge entity by id.
        /// </summary>
        location_converge GetLocationConverge(string id);
    }
}
