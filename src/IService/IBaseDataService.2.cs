using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 该接口后续将启用
    /// </summary>
    public interface IBaseDataServiceEx
    {
        /// <summary>
        /// 获取查询模式列表（DTO）
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <typeparam name="TDestination">DTO模型</typeparam>
        /// <param name="searchParameters">查询参数</param>
        /// <param name="MercyType">限制种类 Org Warehouse Account</param>
        /// <param name="EquipmentType">设备类型 机构传PC,外部应用传Mobile</param>
        /// <returns>返回实体模型</returns>
        List<TDestination> GetQueryModeList<TSource, TDestination>(SearchParameters searchParameters, string MercyType = "", List<TSource> sourceList=null , string EquipmentType = "PC")
            where TSource : class, new();

        /// <summary>
        /// 根据keyValue获取编辑实体（DTO）
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <typeparam name="TDestination">DTO类型</typeparam>
        /// <param name="keyValue">主键</param>
        /// <returns>返回实体模型</returns>
        TDestination GetEditModel<TSource, TDestination>(params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 通过表达式获取数据源(List<>.Find)
        /// </summary>
        /// <param name="exp">表达式</param>
        /// <returns>数据源</returns>
        TDestination GetEditModel<TSource, TDestination>(Expression<Func<TSource, bool>> exp)
            where TSource : class, new();


        /// <summary>
        /// 保存实体
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <typeparam name="TDestination">DTO类型</typeparam>
        /// <param name="model">DTO实体</param>
        /// <param name="keyValue">主键(为空表示增加实体,不为空表示编辑实体)</param>
        void SaveModel<TSource, TDestination>(TDestination model, params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 保存实体
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <typeparam name="TDestination">DTO类型</typeparam>
        /// <param name="model">DTO实体</param>
        /// <param name="needConvertNull">只有编辑时才有效(前端传来的值)</param>
        /// <param name="keyValue">主键(为空表示增加实体,不为空表示编辑实体)</param>
        void SaveModel<TSource, TDestination>(TDestination model, bool needConvertNull, params object[] keyValue)
             where TSource : class, new();

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <param name="keyValue">主键</param>
        void Delete<TSource>(params object[] keyValue)
             where TSource : class, new();

        /// <summary>
        ///  批量删除实体
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <param name="keyValues">批量主键</param>
        void Delete<TSource>(List<object[]> keyValues)
             where TSource : class, new();

        /// <summary>
        /// 通过表达式删除
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <param name="exp">表达式</param>
        void Delete<TSource>(Expression<Func<TSource, bool>> exp)
             where TSource : class, new();


        /// <summary>
        /// 批量插入
        /// </summary>
        /// <typeparam name="TSource">数据源实体</typeparam>
        /// <typeparam name="TDestination">DTO实体</typeparam>
        /// <param name="list">List数据</param>
        void BatchInsert<TSource, TDestination>(List<TDestination> list) where TSource : class, new();

        /// <summary>
        /// 通过动态查询...计算Count
        /// </summary>
        /// <typeparam name="TSource">数据实体源</typeparam>
        /// <typeparam name="TDestination">DTODTO实体</typeparam>
        /// <param name="queryModel">动态查询</param>
        int Count<TSource, TDestination>(QueryModel queryModel) where TSource : class, new();

        /// <summary>
        /// 查询对象，(分页查询)
        /// </summary>
        /// <typeparam name="TModel">返回模型</typeparam>
        /// <param name="searchParameters">查询参数</param>
        List<TModel> Search<TModel>(SearchParameters searchParameters) where TModel : class, new();

    }

    /// <summary>
    /// 基础通用数据Service操作类
    /// </summary>
    [Obsolete("接口即将过期,请使用IBaseDataServiceEx", false)]
    public interface IBaseDataService<TSource>
    {
        /// <summary>
        /// 获取查询模式列表（DTO）
        /// </summary>
        List<TDestination> GetQueryModeList<TDestination>(SearchParameters searchParameters, string MercyType = "", string EquipmentType = "PC");

        /// <summary>
        /// 根据keyValue获取编辑实体（DTO）
        /// </summary>
        TDestination GetEditModel<TDestination>(params object[] keyValue);

        /// <summary>
        /// 通过表达式获取数据源(List<>.Find)
        /// </summary>
        /// <param name="exp">表达式</param>
        /// <returns>数据源</returns>
        TDestination GetEditModel<TDestination>(Expression<Func<TSource, bool>> exp);

        /// <summary>
        /// 通过表达式删除
        /// </summary>
        /// <param name="exp">表达式</param>
        void Delete(Expression<Func<TSource, bool>> exp);

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <param name="keyValue">主键</param>
        void Delete(params object[] keyValue);

        /// <summary>
        ///  批量删除实体
        /// </summary>
        /// <param name="keyValues">批量主键</param>
        void Delete(List<object[]> keyValues);

        /// <summary>
        /// 保存实体
        /// </summary>
        /// <param name="model">DTO实体</param>
        /// <param name="keyValue">主键(为空表示增加实体,不为空表示编辑实体)</param>
        void SaveModel<TDestination>(TDestination model, params object[] keyValue);

        /// <summary>
        /// 批量插入
        /// </summary>
        /// <param name="list">List数据</param>
        void BatchInsert<TDestination>(List<TDestination> list);

        /// <summary>
        /// 保存实体
        /// </summary>
        /// <param name="model">DTO实体</param>
        /// <param name="needConvertNull">只有编辑时才有效(前端传来的值)</param>
        /// <param name="keyValue">主键(为空表示增加实体,不为空表示编辑实体)</param>
        void SaveModel<TDestination>(TDestination model, bool needConvertNull, params object[] keyValue);
    }
}
