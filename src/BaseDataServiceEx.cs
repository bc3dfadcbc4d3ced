/*
 * Non-generic CRUD service in which each method takes its entity type as a type parameter, so one
 * instance serves many tables through the shared CrudRepositoryBase. It follows the same paths as
 * BaseDataService. List and key reads are mapped with WmsAutoMapper.Mapper and given UDF values.
 * Upserts and deletes are staged, committed once on the unit of work, and followed by clearing the
 * TSource cache. It adds an optional callback run during each upsert, an audit fill that can clear
 * fields first, a total-count query, and search and query helpers that return unmapped entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.Validator;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using System.Reflection;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Log;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// Each method names its own entity type (TSource or TModel). SaveModelOtherAction is the only
    /// settable public member, and it is shared by every save made through this instance.
    /// </summary>
    public class BaseDataServiceEx : BaseService, IBaseDataServiceEx
    {
        /// <summary>
        /// Its generic methods take the entity type per call. Unlike the unit of work and the UDF
        /// helper, it is used directly rather than through unity.CR.
        /// </summary>
        private readonly CrudRepositoryBase _crud;
        /// <summary>
        /// Shared unit of work; each write method ends with one Commit on it, and its DataContext
        /// is handed to the UDF helper.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext unity;
        /// <summary>
        /// 用户自定义字段对象
        /// </summary>
        private UdfMethod _udfmethod;

        /// <summary>
        /// Only stores the injected dependencies.
        /// </summary>
        public BaseDataServiceEx(IWmsWorkContext _unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> UnitofWork, UdfMethod Udfmethod)
        {
            this.unity = _unity;
            this._crud = crud;
            this._unitofWork = UnitofWork;
            this._udfmethod = Udfmethod;
        }
        /// <summary>
        /// 无特殊情况尽量不要重写此方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Shared CommonMethod fill, then the BaseService fill. The one-argument calls
            // elsewhere in this class bind to this overload, because C# prefers the candidate that
            // needs no default argument.
            CommonMethod.AutoFillModelData<T>(oraModel, unity);
            //清空最后更新时间和最后更新人
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 无特殊情况尽量不要重写此方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel,bool clear=false)
        {
            // When clear is true, the four audit properties are set to null by name before the
            // normal fill runs.
            if (clear)
            {
                CheckAndSetPropertyValue(oraModel, "CREATED_BY", null);
                CheckAndSetPropertyValue(oraModel, "CREATED_DATE", null);
                CheckAndSetPropertyValue(oraModel, "UPDATED_BY", null);
                CheckAndSetPropertyValue(oraModel, "UPDATED_DATE", null);
            }
            // Binds to the one-argument overload, not to this method, so there is no recursion.
            AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="searchParameters"></param>
        public List<TDestination> GetQueryModeList<TSource, TDestination>(SearchParameters searchParameters, string MercyType = "",List<TSource> sourceList=null,string EquipmentType="PC") where TSource : class, new()
        {
            // Identity-based filter for the chosen entity and DTO types; MercyType defaults to an
            // empty string here.
            var filterStr = CommonMethod.FilterDataByUserIdentity<TDestination, TSource>(searchParameters, MercyType, EquipmentType);
            // The local list is named _sourceList to keep it apart from the optional sourceList
            // parameter.
            var _sourceList = _crud.GetByPage<TSource>(searchParameters, filterStr.ToString()).ToList();
            var dtoList = WmsAutoMapper.Mapper.Map<List<TSource>, List<TDestination>>(_sourceList);
            //处理扩展字段
            unity.CR(_udfmethod).GetUdfData(_sourceList, dtoList, unity.CR(_unitofWork).DataContext);
            // When a list is passed in, the fetched entities are appended after its existing
            // items, so the caller gets the raw rows alongside the DTOs without a second query.
            if (sourceList != null)
            {
                sourceList.AddRange(_sourceList);
            }
            
            return dtoList;
        }

        /// <summary>
        /// 获取编辑对象
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public TDestination GetEditModel<TSource, TDestination>(params object[] keyValue) where TSource : class, new()
        {
            // Looks up by key; the entity is mapped even when no row matches.
            var sou = _crud.GetByID<TSource>(keyValue);
            var dest = WmsAutoMapper.Mapper.Map<TSource, TDestination>(sou);

            // Only a found row reaches GetUdfData.
            if (sou != null)
            {
                //处理扩展字段
                unity.CR(_udfmethod).GetUdfData(sou, dest, unity.CR(_unitofWork).DataContext,true);
            }
            return dest;
        }

        /// <summary>
        ///  根据相关条件直取取一行记录
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public TDestination GetEditModel<TSource, TDestination>(System.Linq.Expressions.Expression<Func<TSource, bool>> exp) where TSource : class, new()
        {
            // First match of the predicate or the default; no UDF data is filled in.
            var sou = _crud.GetByQuery(exp).FirstOrDefault();
            return WmsAutoMapper.Mapper.Map<TSource, TDestination>(sou);
        }

        /// <summary>
        /// 保存数据对象
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="model"></param>
        public void SaveModel<TSource, TDestination>(TDestination model, params object[] keyValue) where TSource : class, new()
        {
            // Convenience overload that always passes needConvertNull as true.
            this.SaveModel<TSource, TDestination>(model, true, keyValue);
            
        }
      
        /// <summary>
        /// 保存数据保存之后的操作
        /// 目前外部只支持单一操作需要 应用场景不广泛设计，如需扩展，请送重构修改
        /// </summary>
        public System.Action SaveModelOtherAction { get; set; }

        /// <summary>
        ///  保存数据对象
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="model"></param>
        /// <param name="needConvertNull">是否需要转换NULL</param>
        /// <param name="keyValue"></param>
        public void SaveModel <TSource, TDestination>(TDestination model, bool needConvertNull, params object[] keyValue) where TSource : class, new()
        {
            // Upsert keyed on keyValue. For example, with no row for key 7 a new entity is built
            // from model and inserted; otherwise the found row is updated in place.
            var sou = _crud.GetByID<TSource>(keyValue);
            if (sou == null)
            {
                sou = new TSource();
                WmsAutoMapper.Mapper.Map<TDestination, TSource>(model, sou);
                // Auto-fill runs after the DTO values are mapped, so what it sets overrides them;
                // null conversion comes last.
                this.AutoFillModelData(sou);

                if (needConvertNull)
                {
                    CommonMethod.ConvertNULL(sou);
                }
                _crud.Insert<TSource>(sou);
            }
            else
            {
                //对齐时间字段，因为前端有些对象是根据cteated_date创建时间存储的
                var sourceProperties = ReflectionTool.GetPropertyInfosFromCache(typeof(TDestination));
                var sourceModelProperties = ReflectionTool.GetPropertyInfosFromCache(typeof(TSource));
                // Exact-name lookups; a copy is skipped when either type lacks the property.
                var sProperty = sourceProperties.FirstOrDefault(f => f.Name == "CREATED_BY");
                var smProperty = sourceModelProperties.FirstOrDefault(f => f.Name == "CREATED_BY");
                var sTimeProperty = sourceProperties.FirstOrDefault(f => f.Name == "CREATED_DATE");
                var smTimeProperty = sourceModelProperties.FirstOrDefault(f => f.Name == "CREATED_DATE");
                if (sProperty != default(PropertyInfo) && smProperty != default(PropertyInfo))
                {
                    // Puts the stored creator onto the incoming DTO, so the map back into sou
                    // keeps it; the caller's model is changed.
                    sProperty.SetValue(model, smProperty.GetValue(sou));
                }
                if (sTimeProperty != default(PropertyInfo) && smTimeProperty != default(PropertyInfo))
                {
                    // There is no try/catch here, so if this set throws, the method exits before
                    // Update and Commit and nothing is saved.
                    sTimeProperty.SetValue(model, smTimeProperty.GetValue(sou));
                }
                // Maps into the loaded instance so Update works on the row that was read.
                WmsAutoMapper.Mapper.Map<TDestination, TSource>(model, sou);
                this.AutoFillModelData(sou);
                if (needConvertNull)
                {
                    CommonMethod.ConvertNULL(sou);
                }
                _crud.Update<TSource>(sou);
            }
            //保存后的其他操作
            if (SaveModelOtherAction != null)
            {
                // Runs after the insert or update is staged but before the UDF save and Commit, so
                // anything the callback stages on the same context goes into this commit. The
                // property is not cleared afterwards, so the callback also runs on later saves
                // through this instance.
                SaveModelOtherAction.Invoke();
            }
            
            // UDF values are staged before the single Commit.
            unity.CR(_udfmethod).SaveUdfData(sou, model, unity.CR(_unitofWork).DataContext);

            // The TSource cache is cleared only if Commit returns without throwing.
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 删除，可外部单独调用，也可以架构调用
        /// </summary>
        /// <param name="keyValue"></param>
        public void Delete<TSource>(params object[] keyValue) where TSource : class, new()
        {
            // Each call commits on its own.
            _crud.Delete<TSource>(keyValue);
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }
        /// <summary>
        /// 批量删除，可外部单独调用，也可以架构调用
        /// </summary>
        /// <param name="keyValues"></param>
        public void Delete<TSource>(List<object[]> keyValues) where TSource : class, new()
        {
            // All deletes are staged, then committed once. An empty list still commits and clears
            // the cache.
            foreach (var keyValue in keyValues)
            {
                _crud.Delete<TSource>(keyValue);
            }
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 根据条件删除
        /// </summary>
        /// <param name="exp"></param>
        public void Delete<TSource>(System.Linq.Expressions.Expression<Func<TSource, bool>> exp) where TSource : class, new()
        {
            // Deletes every row that matches the predicate, then commits.
            _crud.Delete<TSource>(exp);
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }
        /// <summary>
        /// 批量插入，大数据
        /// 可用于导入模式，直接导入数据
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="list"></param>
        public void BatchInsert<TSource, TDestination>(List<TDestination> list) where TSource : class, new()
        {
            // Change detection is turned off for the loop and run once, explicitly, before Commit.
            unity.CR(_unitofWork).DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            foreach (var destination in list)
            {
                var sou = new TSource();
                WmsAutoMapper.Mapper.Map<TDestination, TSource>(destination, sou);
                // No key lookup and no null conversion: every item becomes a new row.
                AutoFillModelData(sou);

                _crud.Insert<TSource>(sou);
            }
            unity.CR(_unitofWork).DataContext.ChangeTracker.DetectChanges();
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 处理查询数据总数
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public int Count<TSource, TDestination>(QueryModel queryModel) where TSource : class, new()
        {
            // Asks for page 1 with a page size of 1, so little data is fetched. The answer is read
            // from PageInfo.TotalCount, which starts at 0.
            SearchParameters searchParameters = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 1,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 0
                },
                QueryModel = queryModel
            };
            // MercyType is passed as null here, rather than the empty-string default the list
            // query uses, and EquipmentType is not passed.
            var filterStr = CommonMethod.FilterDataByUserIdentity<TDestination, TSource>(searchParameters, null);
            // Only this call passes true as the third argument. The result is the TotalCount on
            // this same searchParameters object after the fetch.
            var sourceList = _crud.GetByPage<TSource>(searchParameters, filterStr.ToString(),true).ToList();
            return searchParameters.PageInfo.TotalCount;
        }

        /// <summary>
        /// Uses an empty filter string, so no user-identity filter is added. Entities come back
        /// unmapped and without UDF data.
        /// </summary>
        public List<TModel> Search<TModel>(SearchParameters searchParameters) where TModel : class, new()
        {
            return _crud.GetByPage<TModel>(searchParameters, "").ToList();
        }

        /// <summary>
        /// 直接返回部分查询模型
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public List<TModel> Query<TModel>(System.Linq.Expressions.Expression<Func<TModel, bool>> exp) where TModel : class, new()
        {
            // Returns the repository's list as it is, with no mapping, UDF data or identity
            // filter.
            return _crud.GetByQuery(exp);
        }
    }

}
