using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库区定义
    /// </summary>
    public interface IAreaService
    {
        /// <summary>
        /// 获取库区查询Dto模型列表
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>库区查询Dto模型列表</returns>
        List<AreaQueryDTO> GetQueryAreaDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 根据库区id批量删除库区
        /// </summary>
        /// <param name="areaIdList">库区id列表</param>
        /// <returns>是否删除成功</returns>
        bool DeleteAreaByAreaIds(List<object[]> areaIdList);


        /// <summary>
        /// 根据库区id获取库区编辑模型
        /// </summary>
        /// <param name="areaId">库区id</param>
        /// <returns>库区编辑模型</returns>
        AreaEditDTO GetAreaEditDtoByAreaId(string areaId);

        /// <summary>
        /// 保存库区编辑Dto
        /// </summary>
        /// <param name="model">库区编辑Dto</param>
        /// <returns>是否保存成功</returns>
        bool SaveAreaEditDto(AreaEditDTO model);

        /// <summary>
        /// 根据查询条件获取库区明细查询Dto列表
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>库区明细查询Dto列表</returns>
        List<AreaDetailQueryDTO> GetAreaDetailQueryList(SearchParameters searchParameters);


        /// <summary>
        /// 保存库区明细
        /// </summary>
        /// <param name="model">库区明细编辑Dto</param>
        /// <returns>是否保存成功</returns>
        bool SaveAreaDetailDto(AreaDetailEditDTO model);


        /// <summary>
        /// 根据库区id查询库区
        /// </summary>
        /// <param name="areaId">库区id</param>
        /// <returns>库区实体Dto</returns>
        AreaQueryDTO GetAreaQueryDtoByAreaId(string areaId);


        /// <summary>
        /// 指定条件删除库区明细
        /// </summary>
        /// <param name="exp">特定表达式</param>
        /// <returns>是否删除成功</returns>
        bool DeleteAreaDetail(Expression<Func<area_detail, bool>> exp);

        /// <summary>
        /// 根据库区Id获取库区明细
        /// </summary>
        /// <param name="areaId">库区Id</param>
        /// <returns>库区明细</returns>
        List<area_detail> GetDetails(string areaId);

        /// <summary>
        /// 库区约束编辑Dto
        /// </summary>
        /// <param name="constraintId">当前库区约束关系表的id</param>
        /// <returns>库区约束编辑Dto</returns>
        ConstraintEditDTO GetConstraintEditDto(string constraintId);

        /// <summary>
        /// 库区约束查询默认的Dto
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>库区约束查询Dto列表</returns>
        List<ConstraintQueryDTO> GetConstraintQueryDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 库区仓库权限关系查询Dto列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>库区仓库权限，关系的查询Dto列表</returns>
        List<UserAreaQueryDTO> GetUserAreaQueryDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 给库区设置用户权限
        /// </summary>
        /// <param name="saveList">添加的权限数据列表</param>
        /// <param name="areaId">库区Id</param>
        /// <returns>是否保存成功</returns>
        bool SetAuthorization(List<UserAreaQueryDTO> saveList, string areaId);

        /// <summary>
        /// 取消库区赋权
        /// </summary>
        /// <param name="areaId">库区Id</param>
        /// <param name="userInfoIdList">用户筛选Id</param>
        /// <returns>是否操作成功</returns>
        bool CancelAuthorization(string areaId, List<string> userInfoIdList);

        #region 导入用户区域存储关系

        /// <summary>
        /// 保存导入的用户区域存储关系
        /// </summary>
        /// <param name="objectList">导入的对象列表</param>
        /// <returns>是否保存成功</returns>
        List<object> SaveImportUserArea(List<object> objectList);

        /// <summary>
        /// 保存导入的库区明细
        /// </summary>
        /// <param name="objectList">导入的对象列表</param>
        /// <returns>是否保存成功</returns>
        List<object> SaveImportAreaDetail(List<object> objectList);

        /// <summary>
        /// 保存导入的库区信息
        /// </summary>
        /// <param name="objectList">导入的对象列表</param>
        /// <returns>是否保存成功</returns>
        List<object> SaveImportArea(List<object> objectList);

        #endregion 导入用户区域存储关系
    }
}
