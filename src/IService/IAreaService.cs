using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 区域服务
    /// </summary>
    public interface IAreaService
    {
        /// <summary>
        /// 获取区域列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<AreaQueryDTO> GetQueryAreaDtoList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// 通过区域ID 进行删除
        /// </summary>
        /// <param name="areaIdList"></param>
        /// <returns></returns>
        bool DeleteAreaByAreaIds(List<object[]> areaIdList);

        /// <summary>
        /// 通过区域ID获取 编辑DTO
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        AreaEditDTO GetAreaEditDtoByAreaId(string areaId);

        /// <summary>
        /// 保存 保存区域编辑DTO
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool SaveAreaEditDto(AreaEditDTO model);

        /// <summary>
        /// 获取区域详情列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<AreaDetailQueryDTO> GetAreaDetailQueryList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// 保存 区域详情编辑DTO
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool SaveAreaDetailDto(AreaDetailEditDTO model);

        /// <summary>
        /// 获取区域查询DTO
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        AreaQueryDTO GetAreaQueryDtoByAreaId(string areaId);

        /// <summary>
        /// 删除 区域详情
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        bool DeleteAreaDetail(Expression<Func<area_detail, bool>> exp);

        /// <summary>
        /// 获取区域明细
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        List<area_detail> GetDetails(string areaId);

        /// <summary>
        /// 获取区域约束编辑DTO
        /// </summary>
        /// <param name="constraintId"></param>
        /// <returns></returns>
        ConstraintEditDTO GetConstraintEditDto(string constraintId);

        /// <summary>
        /// 获取约束查询列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ConstraintQueryDTO> GetConstraintQueryDtoList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// 获取 用户&区域关系查询列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<UserAreaQueryDTO> GetUserAreaQueryDtoList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// 保存 设置区域授权
        /// </summary>
        /// <param name="saveList"></param>
        /// <param name="areaId"></param>
        /// <returns></returns>
        bool SetAuthorization(List<UserAreaQueryDTO> saveList, string areaId);

        /// <summary>
        /// 保存 取消 区域授权
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="userInfoIdList"></param>
        /// <returns></returns>
        bool CancelAuthorization(string areaId, List<string> userInfoIdList);

        /// <summary>
        /// 保存导入的用户区域
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveImportUserArea(List<object> objectList);

        /// <summary>
        /// 保存导入的区域详情
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveImportAreaDetail(List<object> objectList);

        /// <summary>
        /// 保存导入的区域
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveImportArea(List<object> objectList);
    }
}
