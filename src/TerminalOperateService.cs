/*
 * Records terminal scan operations and their statistics. Create checks six required fields and
 * fills a missing OWNER_ID from the receipt whose RECEIPT_ID equals ORDER_NUMBER. It then maps the
 * DTO to terminal_operate_record, assigns a GUID, fills audit fields, inserts and commits, and
 * returns the GUID. Statistics follow the same path after null second counts are set to zero.
 * Reads use a SQL template with a generated WHERE fragment, a QueryModel filter, or paged search,
 * and UpdateTerminalOperateRecordTag marks records as counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using Quantum.Framework.WebApp.Util;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 终端操作相关
    /// </summary>
    public class TerminalOperateService : ITerminalOperateService
    {
        /// <summary>
        /// Unit of work resolved from the work context; used for inserts and for every commit in
        /// this class.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private IWmsWorkContext _unity;
        /// <summary>
        /// 服务基类
        /// </summary>
        Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService;

        /// <summary>
        /// Repository resolved from the work context; used for all reads and for the status
        /// updates.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        /// <summary>
        /// 填充审计字段用的服务基类(首次使用时创建)
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService FillService => baseService ??= new Quantum.FrameWorkCore.BaseClass.Service.BaseService();

        public TerminalOperateService(IWmsWorkContext unity)
        {
            _unity = unity;
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        /// <summary>
        /// 新建终端操作
        /// </summary>
        public string Create(TerminalOperateEditDTO record)
        {
            // Validation runs before the defaults, so the owner lookup only ever sees a non-empty
            // ORDER_NUMBER. The GUID is set on the mapped entity and is returned only after the
            // commit.
            CheckReqired(record);
            SetDefault(record);
            var newOrderInfo = WmsAutoMapper.Mapper.Map<TerminalOperateEditDTO, terminal_operate_record>(record);
            GenerateGuid(newOrderInfo);
            FillService.AutoFillModelData(newOrderInfo);
            unitOfWorkWrap.Insert(newOrderInfo);
            unitOfWorkWrap.Commit();
            return newOrderInfo.GUID;
        }
        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="record"></param>
        private void CheckReqired(TerminalOperateEditDTO record)
        {
            CommonMethod.CheckEmty(record.MODEL_NAME, "MODEL_NAME");
            CommonMethod.CheckEmty(record.FUNCTION_NAME, "FUNCTION_NAME_01");
            CommonMethod.CheckEmty(record.ORDER_NUMBER, "ORDER_NUMBER");
            CommonMethod.CheckEmty(record.SCAN_ITEM, "SCAN_ITEM");
            CommonMethod.CheckEmty(record.SCAN_VALUE, "SCAN_VALUE");
            CommonMethod.CheckEmty(record.SCAN_TIME, "SCAN_TIME");
        }

        /// <summary>
        /// 自动填充
        /// </summary>
        /// <param name="record"></param>
        private void SetDefault(TerminalOperateEditDTO record)
        {
            SetOwnerId(record);
        }
        /// <summary>
        /// 根据单号查货主
        /// </summary>
        /// <param name="record"></param>
        private void SetOwnerId(TerminalOperateEditDTO record)
        {
            // Fills OWNER_ID only when it is missing, and only from receipts. If no receipt has
            // that ID, FirstOrDefault yields null and OWNER_ID stays null.
            if (string.IsNullOrEmpty(record.OWNER_ID))
            {
                record.OWNER_ID = repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == record.ORDER_NUMBER)
                    .Select(n => n.OWNER_ID).FirstOrDefault();
            }
        }
        /// <summary>
        /// 生成Guid
        /// </summary>
        /// <param name="entity"></param>
        private void GenerateGuid(terminal_operate_record entity)
        {
            entity.GUID = CommonMethod.GenerateGUID();    //生成GUID
        }
        /// <summary>
        /// 根据条件查询终端操作记录
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<TerminalOperateQueryDTO> SearchTerminalOperateRecord(SearchParameters queryparameters)
        {
            // A non-empty condition is wrapped as " AND condition " so it can be appended to the
            // template's filter. For example, "A = 1" becomes " AND A = 1 ". With no condition the
            // template receives an empty string.
            var whereSql = CommonMethod.GetSearchSqlWhere(new List<Type>() { typeof(terminal_operate_record) }, queryparameters);
            if (!string.IsNullOrEmpty(whereSql))
            {
                whereSql = $" AND {whereSql} ";
            }

            // The template's {0} receives the WHERE fragment and {1} the page size, so PageInfo
            // must be set.
            var list = repo.SqlQuery<TerminalOperateQueryDTO>(
                string.Format(Common.DBCustomizationSql.TERMINAL_OPERATE_RECORD_SQL, whereSql, queryparameters.PageInfo.PageSize)).ToList();
            return list;
        }
        /// <summary>
        /// 更新处理状态
        /// </summary>
        /// <param name="recordGuids"></param>
        public void UpdateTerminalOperateRecordTag(List<string> recordGuids)
        {
            // GUIDs with no matching record are ignored. Each matched record gets IS_STATISTICS
            // "Y" and fresh audit fields, and the single commit after the loop saves all of them
            // together.
            foreach (var item in repo.GetByQuery<terminal_operate_record>(p => recordGuids.Contains(p.GUID), true, false))
            {
                item.IS_STATISTICS = "Y";
                FillService.AutoFillModelData(item);
                repo.Update(item);
            }
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 生成终端操作统计
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        public string CreateTerminalOperateStatistics(TerminalOperateStatisticsEditDTO editDto)
        {
            // Resolves to the statistics overload of SetDefault because of the DTO type, so the
            // null seconds are zeroed before mapping.
            SetDefault(editDto);
            var newEntity = WmsAutoMapper.Mapper.Map<TerminalOperateStatisticsEditDTO, terminal_operate_statistics>(editDto);
            GenerateStatisticsGuid(newEntity);
            FillService.AutoFillModelData(newEntity);
            unitOfWorkWrap.Insert(newEntity);
            unitOfWorkWrap.Commit();
            return newEntity.GUID;
        }

        private void SetDefault(TerminalOperateStatisticsEditDTO order)
        {
            if (!order.EFFECTIVE_OPERATE_SECOND.HasValue)
                order.EFFECTIVE_OPERATE_SECOND = 0;
            if (!order.INVALID_OPERATE_SECOND.HasValue)
                order.INVALID_OPERATE_SECOND = 0;
        }

        /// <summary>
        /// 生成Guid
        /// </summary>
        /// <param name="entity"></param>
        private void GenerateStatisticsGuid(terminal_operate_statistics entity)
        {
            entity.GUID = CommonMethod.GenerateGUID();    //生成GUID
        }

        /// <summary>
        /// 根据条件查询终端操作记录
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<terminal_operate_record> QuerySearch(QueryModel search)
        {
            // Applies the QueryModel filter to the whole record table and loads every match, with
            // no paging.
            return repo.GetQueryableByQuery<terminal_operate_record>().Where(search).ToList();
        }

        /// <summary>
        /// 查询终端操作记录
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        public List<terminal_operate_record> Search(SearchParameters searchParameters)
        {
            // Returns the page selected by the search parameters as a list.
            var query = repo.GetByPage<terminal_operate_record>(searchParameters);
            return query.ToList();
        }
    }
}
