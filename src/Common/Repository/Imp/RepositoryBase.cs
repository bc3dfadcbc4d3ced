/*
 * Provides a generic repository base for one entity type T, sending reads to a CrudRepositoryBase
 * and splitting writes between that repository and a UnitOfWorkWrap over scmwmsContext. Lookups by
 * key, by expression, by QueryModel and by page go to repo. Insert, Delete, BatchInsert and the
 * BatchDelete overloads go to unitOfWork, while Update goes to repo. RepositoryBaseExtend sits on
 * top of this: before inserts it calls ResetRecordInfo and then fillService.AutoFillModelData, and
 * before updates it calls AutoFillModelData only. Most derived repositories just pick T and pass
 * their dependencies through.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class RepositoryBase<T> : IRepository<T> where T : class, new()
    {
        /// <summary>
        /// Serves every read and every Update. It is protected so subclasses such as
        /// RepositoryBaseExtend can call it directly.
        /// </summary>
        protected CrudRepositoryBase repo;

        protected CrudRepositoryBase Repo { get { return repo; } }
        /// <summary>
        /// Receives inserts and deletes. Subclasses that override Insert or BatchInsert must keep
        /// sending to this object, not to repo, so writes stay on the same path.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        protected RepositoryBase(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// 根据查询条件分页
        /// </summary>
        /// <param name="exp">查询条件</param>
        /// <param name="pageInfo">分页对象</param>
        /// <param name="count">总计页数</param>
        /// <param name="isGetTotalCount"></param>
        /// <returns></returns>
        protected virtual IQueryable GetByPage(Expression<Func<T, bool>> exp, PageInfo pageInfo, out int count, bool isGetTotalCount = true)
        {
            return repo.GetByPage<T>(exp, pageInfo, out count, isGetTotalCount);
        }
        /// <summary>
        /// 根据查询条件分页
        /// </summary>		
        /// <param name="exp">查询条件</param>
        /// <param name="skipCount">跳转行数</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="sort">排序字段</param>
        /// <param name="dir">排序规则</param>
        /// <param name="count">总计行数</param>
        /// <param name="isGetTotalCount"></param>
        /// <returns></returns>
        protected virtual IQueryable GetByPage(Expression<Func<T, bool>> exp, int skipCount, int pageSize, string sort, string dir, out int count, bool isGetTotalCount = true)
        {
            return repo.GetByPage<T>(exp, skipCount, pageSize, sort, dir, out count, isGetTotalCount);
        }

        /// <summary>
        /// Lets a caller build and filter the query itself and then apply only the paging from
        /// pageInfo.
        /// </summary>
        protected virtual IQueryable GetByPage(IQueryable<T> query, PageInfo pageInfo, out int count)
        {
            return repo.GetByPage<T>(query, pageInfo, out count);
        }

        /// <summary>
        ///根据查询条件分页
        /// </summary>
        /// <param name="searchParameters">查询条件包含分页</param>
        /// <param name="sqlwhere">未带库链的sql语法</param> 
        /// <returns></returns>
        protected virtual IQueryable<T> GetByPage(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false)
        {
            return repo.GetByPage<T>(searchParameters, sqlwhere, isNoTracking);
        }

        /// <summary>
        ///根据查询条件分页
        /// </summary>
        /// <param name="searchParameters">查询条件包含分页</param>
        /// <returns></returns>
        public virtual List<T> GetByPage(SearchParameters searchParameters, bool isNoTracking = false)
        {
            // When paging is on, the call goes to the protected overload with an empty sqlwhere.
            // Otherwise PageInfo is ignored and every row matching the QueryModel is returned.
            if (searchParameters.PageInfo.IsPaging)
            {
                return GetByPage(searchParameters, "", isNoTracking).ToList();
            }
            else
            {
                var query = repo.GetQueryableByQuery<T>().Where(searchParameters.QueryModel, "");
                if (isNoTracking)
                {
                    // Entities loaded this way are not tracked by the context, so changing them
                    // saves nothing unless they are passed to Update.
                    query = query.AsNoTracking();
                }
                return query.ToList();
            }

        }

        /// <summary>
		/// 获取符合条件的实体的集合
		/// </summary>
		/// <returns></returns>
		protected virtual IQueryable<T> GetQueryableByQuery()
        {
            return repo.GetQueryableByQuery<T>();
        }

        protected virtual IQueryable<T> GetQueryableByQuery(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            return repo.GetQueryableByQuery<T>(exp, isNoTracking);
        }


        /// <summary>
        /// Runs the given SQL text through repo and maps the rows to T; parameter goes along
        /// unchanged.
        /// </summary>
        protected List<T> SqlQuery(string sql, object parameter = null)
        {
            return repo.SqlQuery<T>(sql, parameter);
        }

        #region 继承自IRepository

        /// <summary>
        /// 按照主键获取实体
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public T GetByID(params object[] keyValue)
        {
            // Passes all key parts to repo as given, so composite keys must be supplied in the
            // order the entity's key expects.
            return repo.GetByID<T>(keyValue);
        }

        /// <summary>
        /// 按照条件获取实体
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public T Get(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            return repo.Get<T>(exp, isNoTracking);
        }

        /// <summary>
        /// 按主键批量获取实体
        /// </summary>
        /// <param name="propertyExp">属性表达式【例如：x=>x.Id】</param>
        /// <param name="ids">主键集合</param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        public List<T> GetByIDs(Expression<Func<T, string>> propertyExp, List<string> ids, bool isNoTracking = false)
        {
            return repo.GetByIDs(propertyExp, ids, isNoTracking);
        }

        /// <summary>
        /// 根据条件批量获取实体
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual List<T> GetByQuery(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            // The middle argument to repo.GetByQuery is fixed to true here, so callers of this
            // method cannot change it.
            return repo.GetByQuery<T>(exp, true, isNoTracking);
        }


        /// <summary>
        /// 插入实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public virtual void Insert(T entity)
        {
            unitOfWork.Insert(entity);

        }


        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public virtual void Update(T entity)
        {
            // Unlike Insert and Delete, updates go to repo rather than unitOfWork.
            // RepositoryBaseExtend overrides this to auto-fill first.
            repo.Update(entity);
        }

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public void Delete(T entity)
        {
            unitOfWork.Delete(entity);
        }

        /// <summary>
        /// 按照主键删除实体
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public void Delete(params object[] keyValue)
        {
            // The entity is loaded first. When no row matches the key, the method does nothing and
            // raises no error.
            var entitiy = GetByID(keyValue);
            if (entitiy != null)
            { Delete(entitiy); }
        }
        /// <summary>
        /// 批量插入实体
        /// </summary>
        /// <param name="entites"></param>
        /// <returns></returns>
        public virtual void BatchInsert(List<T> entites)
        {
            unitOfWork.Insert(entites);
        }

        /// <summary>
        /// 批量更新实体
        /// </summary>
        /// <param name="entites"></param>
        public void BatchUpdate(List<T> entites)
        {
            // Calls the virtual Update once per entity, so a subclass override such as the
            // auto-fill in RepositoryBaseExtend runs for each item. An empty list does nothing.
            foreach (var entity in entites)
            {
                Update(entity);
            }
        }

        /// <summary>
        /// 批量删除实体
        /// </summary>
        /// <param name="entites"></param>
        /// <returns></returns>
        public void BatchDelete(List<T> entites)
        {
            unitOfWork.Delete(entites);
        }

        /// <summary>
        /// 批量删除实体
        /// </summary>
        /// <param name="exp"></param>
        public void BatchDelete(Expression<Func<T, bool>> exp)
        {
            // Loads the matches with tracking on and then removes them through unitOfWork as one
            // list.
            var list = GetByQuery(exp);
            BatchDelete(list);
        }
        /// <summary>
        /// 批量删除实体
        /// </summary>
        /// <param name="condition"></param>
        public void BatchDelete(QueryModel condition)
        {
            // Hands the condition straight to unitOfWork without loading entities here first.
            unitOfWork.BatchDelete<T>(condition);
        }

        #endregion 继承自IRepository
    }

    /// <summary>
    /// Adds automatic field filling to inserts and updates. Delete and the BatchDelete overloads
    /// are inherited unchanged, so no filling happens for them.
    /// </summary>
    public class RepositoryBaseExtend<T> : RepositoryBase<T>, IRepository<T> where T : class, new()
    {
        /// <summary>
        /// Supplies AutoFillModelData, which is called on each entity before it is inserted or
        /// updated.
        /// </summary>
        private BaseService fillService;

        protected RepositoryBaseExtend(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
            this.fillService = fillService;
        }

        public override void Insert(T entity)
        {
            // The reset runs first and the fill second, so values set by the fill are the ones
            // handed to unitOfWork.
            entity.ResetRecordInfo();//对实体数据先重置
            fillService.AutoFillModelData(entity);
            unitOfWork.Insert(entity);
        }

        public override void Update(T entity)
        {
            // Updates are filled but not reset, so existing record info on the entity is kept.
            fillService.AutoFillModelData(entity);
            repo.Update(entity);
        }


        /// <summary>
        /// Every entity is reset and filled before the single unitOfWork.Insert call receives the
        /// whole list.
        /// </summary>
        public override void BatchInsert(List<T> entites)
        {
            foreach (var entity in entites)
            {
                entity.ResetRecordInfo();//对实体数据先重置
                fillService.AutoFillModelData(entity);
            }
            unitOfWork.Insert(entites);

        }
    }
}
