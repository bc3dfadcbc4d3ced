/*
 * Gives the receipt side of the base-info service: paged queries over receipt detail, serial and
 * cancel history, and receipt list views; deletion of receipt serial rows; and updates of
 * user-defined fields on inventory adjustments and moves. Receipt detail history queries first
 * rewrite conditions on EXTERNAL_RECEIPT_ID, EXTERNAL_RECEIPT_ID2 or INBOUND_ID into a RECEIPT_ID
 * "In" condition by looking those values up on the receipt table. Most other queries hand the
 * SearchParameters to BaseDataServiceEx.GetQueryModeList or to IReceiptService. Writes go through
 * repositories resolved from the container and are saved by a unit-of-work commit, inside an
 * explicit database transaction when serials are deleted.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Common;
using SCM.Cloud.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InputDTO;
using SCM.WMS7.DTO.OutputDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Job.Server.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AbstractClass;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MQService;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Quantum.Framework.Core.WorkContext;
using Quantum.Framework.Core.UnityEx;
using Panda.DynamicWebApi;
using DynamicWebApi.Helper;
using SCM.WMS7.DTO.Job.AdjPool;

using System.Collections.Concurrent;
using Quantum.FrameWorkCore.WebUI.ModelValid;

using Autofac.Extensions.DependencyInjection;
using System.Xml.Serialization;
using Autofac.Core;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Quantum.WebJob.SocketApi;
using Quantum.Applications;
using FluentFTP;
using SCM.WMS7.DTO.Job;
using SCM.WMS7.DTO.InterfaceReport;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Mobile;

using Nest;
using SCM.WMS7.DTO.InterfaceLog;
using SCM.WMS7.Job.Server.Job;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.ServiceModel.Channels;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region IBaseInfoService接口实现
        /// <summary>
        /// Returns the mapped receipt detail history rows for the search. It changes the caller's
        /// queryparameters in place, because the rewritten conditions stay in that object after the
        /// call.
        /// </summary>
        public List<ReceiptDetailHistoryQueryDTO> GetReceiptDetailHistoryQuery(SearchParameters queryparameters, WHConfigQueryDTO wh = null)
        {
            var list = new List<ReceiptDetailHistoryQueryDTO>();

            // wh is passed by ref, so the call may replace it; both repositories below come from
            // the container it returns, not from the class-level unity.
            var currentUnity = UnityTool.GetUnityContainer(ref wh);

            var _crudRepositoryReceipt = currentUnity.Resolve<CrudRepository<receipt>>();
            var _crudRepository = currentUnity.Resolve<CrudRepository<receipt_detail_history>>();

            #region  特殊过渡查询 EXTERNAL_RECEIPT_ID
            // receipt_detail_history rows are filtered on RECEIPT_ID, so a condition on the
            // receipt's external id is first resolved against the receipt table.
            var item = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "EXTERNAL_RECEIPT_ID");
            if (item != null)
            {
                // The lookup carries only the matching conditions and is not paged, so every
                // matching receipt is turned into a RECEIPT_ID value; the caller's paging applies
                // to the history rows only.
                var searchParameters = new SearchParameters();
                searchParameters.PageInfo.IsPaging = false;
                var tempitems = queryparameters.QueryModel.Items.Where(s => s.Field == "EXTERNAL_RECEIPT_ID").ToList();
                searchParameters.QueryModel.Items.AddRange(tempitems);
                // Runs the external-id conditions against receipt, not against the history table.
                var dbReceipts = _crudRepositoryReceipt.GetByPage(searchParameters).ToList();
                if (dbReceipts != null && dbReceipts.Count > 0)
                {
                    var old = dbReceipts.Select(s => s.RECEIPT_ID).ToList();

                    // The lookup's result replaces the condition. For example, an external id
                    // matching receipts R1 and R2 becomes RECEIPT_ID In [R1, R2].
                    queryparameters.QueryModel.Items.Remove(item);
                    queryparameters.QueryModel.Items.Add(new ConditionItem()
                    { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = old.ToArray() });
                }
            }

            #endregion

            #region  特殊过渡查询 EXTERNAL_RECEIPT_ID2
            // Same rewrite as above, for the second external receipt id field, also resolved on
            // the receipt table.
            var item2 = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "EXTERNAL_RECEIPT_ID2");
            if (item2 != null)
            {
                var searchParameters = new SearchParameters();
                searchParameters.PageInfo.IsPaging = false;
                var tempitems = queryparameters.QueryModel.Items.Where(s => s.Field == "EXTERNAL_RECEIPT_ID2").ToList();
                searchParameters.QueryModel.Items.AddRange(tempitems);
                var dbReceipts = _crudRepositoryReceipt.GetByPage(searchParameters).ToList();
                if (dbReceipts != null && dbReceipts.Count > 0)
                {
                    var old = dbReceipts.Select(s => s.RECEIPT_ID).ToList();

                    queryparameters.QueryModel.Items.Remove(item2);
                    queryparameters.QueryModel.Items.Add(new ConditionItem()
                    { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = old.ToArray() });
                }
            }

            #endregion

            #region  特殊过渡查询 INBOUND_ID
            // INBOUND_ID is also looked up on receipt and turned into a RECEIPT_ID In condition.
            // If several of the three fields are present, each adds its own RECEIPT_ID condition.
            var item3 = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "INBOUND_ID");
            if (item3 != null)
            {
                var searchParameters = new SearchParameters();
                searchParameters.PageInfo.IsPaging = false;
                var tempitems = queryparameters.QueryModel.Items.Where(s => s.Field == "INBOUND_ID").ToList();
                searchParameters.QueryModel.Items.AddRange(tempitems);
                var dbReceipts = _crudRepositoryReceipt.GetByPage(searchParameters).ToList();
                if (dbReceipts != null && dbReceipts.Count > 0)
                {
                    var old = dbReceipts.Select(s => s.RECEIPT_ID).ToList();

                    queryparameters.QueryModel.Items.Remove(item3);
                    queryparameters.QueryModel.Items.Add(new ConditionItem()
                    { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = old.ToArray() });
                }
            }

            #endregion

            // The history query runs with the caller's paging and the rewritten conditions.
            foreach (var historyReceipt in _crudRepository.GetByPage(queryparameters).ToList())
            {
                var dto = new ReceiptDetailHistoryQueryDTO();
                WmsAutoMapper.Mapper.Map(historyReceipt, dto);
                // ToConvertValue returns the converted DTO, so the result is assigned back before
                // it is added.
                dto = dto.ToConvertValue(true);
                list.Add(dto);
            }
            return list;
        }
        #endregion
        /// <summary>
        /// Receipt serial history rows matching the search, mapped to DTOs by BaseDataServiceEx.
        /// </summary>
        public List<ReceiptSerialDetailHistoryQueryDTO> GetReceiptSerialDetailHistoryByQuery(SearchParameters queryparameters)
        {
            return unity.Resolve<BaseDataServiceEx>().GetQueryModeList<receipt_serial_detail_history, ReceiptSerialDetailHistoryQueryDTO>(queryparameters).ToList();
        }
        /// <summary>
        /// 入库单查询: the receipts (v_receipt_list) of the search, as IReceiptService.SearchReceipt gives them
        /// </summary>
        public List<v_receipt_list> SearchReceipt(SearchParameters search)
        {
            return unity.Resolve<IReceiptService>().SearchReceipt(search, string.Empty);
        }

        /// <summary>
        /// 搜索收货明细: the receipt detail rows (v_receipt_detail_list) that match the search.
        /// </summary>
        public List<VReceiptDetailListQueryDTO> SearchVReceiptDetail(SearchParameters search)
        {
            return unity.Resolve<BaseDataServiceEx>().GetQueryModeList<v_receipt_detail_list, VReceiptDetailListQueryDTO>(search).ToList();
        }
        /// <summary>
        /// Receipt detail cancel history rows matching the search, mapped to DTOs by
        /// BaseDataServiceEx.
        /// </summary>
        public List<ReceiptDetailCancelHistoryQueryDTO> GetReceiptDetailCancelHistoryByQuery(SearchParameters queryparameters)
        {
            return unity.Resolve<BaseDataServiceEx>().GetQueryModeList<receipt_detail_cancel_history, ReceiptDetailCancelHistoryQueryDTO>(queryparameters).ToList();
        }
        /// <summary>
        /// Deletes the given serial numbers of one receipt from receipt_serial_detail_history. It
        /// first checks that every serial exists on that receipt and that none is in status 30, and
        /// throws a BusinessException naming the offending serials otherwise.
        /// </summary>
        public void DeleteReceiptSerial(List<string> serialList, string receiptId)
        {
            var _repository = unity.Resolve<CrudRepositoryBase>();

            var seriallist = _repository.GetByQuery<receipt_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO) && n.RECEIPT_ID == receiptId, true);
            if (seriallist.Any())
            {
                // A count mismatch means some requested serials were not found. For example, a
                // request for [A, B, C] that finds rows A and B reports C through difflist.
                if (seriallist.Count() != serialList.Count)
                {
                    var difflist = serialList.Except(seriallist.Select(n => n.SERIAL_NO));
                    throw new BusinessException(C.R("WebApiService_000030") + string.Join(",", difflist.ToList()) + C.R("WebApiService_000031"));
                }
                // Rows in status 30 block the whole deletion; all of them are listed in the
                // message.
                seriallist = seriallist.Where(n => n.RECEIPT_SERIAL_STATUS == 30).ToList();
                if (seriallist.Any())
                {
                    throw new BusinessException(C.R("WebApiService_000030") + string.Join(",", seriallist.Select(n => n.SERIAL_NO)) + C.R("WebApiService_000032"));
                }
            }

            // The transaction is opened on the unit of work's own DbContext, so the batch delete
            // and the save below share it.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                _repository.BatchDelete<receipt_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO) && n.RECEIPT_ID.Equals(receiptId));
                // The unit of work saves before the transaction commits; reversing these would
                // commit the transaction before the delete is saved.
                unitOfWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any failure rolls back the delete and is rethrown as a BusinessException
                // carrying the original message.
                transaction.Rollback();
                throw new BusinessException(C.R("WebApiService_000033") + ex.Message);
            }
        }
        #region OMS中文件更新wms的单据自定义字段
        /// <summary>
        /// Writes each DTO's user-defined fields onto the inventory adjustment with the same ADJ_ID
        /// and returns the ids that were updated. Order ids with no matching adjustment are left
        /// out of the result. When two DTOs share an OrderId, only the first is applied.
        /// </summary>
        private List<string> UpdateInvAdj(List<UpdateUdfDTO> dtoList)
        {
            List<string> orderList = new List<string>();
            var _crudRepository = unity.Resolve<CrudRepositoryBase>();
            //找到需求更新的单据
            var idList = dtoList.Select(p => p.OrderId).ToList();
            var model = _crudRepository.GetByQuery<inv_adj>(p => idList.Contains(p.ADJ_ID), true).ToList();
            //批量更新单据的自定义字段
            foreach (var adj in model)
            {
                // Matches the DTO back to its adjustment. Extend then copies the fields twice:
                // without a prefix for the older standard fields, and with "ADJ_" for the newer
                // UDF fields.
                var udfData = dtoList.FirstOrDefault(p => p.OrderId == adj.ADJ_ID);
                if (udfData != null)
                {
                    //先自动赋值[老的标准的不带前缀]  
                    adj.Extend(udfData, "");
                    //再手动赋值[新的udf的要带前缀]
                    adj.Extend(udfData, "ADJ_");
                    //自动赋值审计信息
                    CommonMethod.AutoFillModelData(adj, unity, true, true);
                    // Only marks the entity for update; nothing reaches the database until the
                    // commit after the loop.
                    _crudRepository.Update(adj);
                    orderList.Add(adj.ADJ_ID);
                }
            }
            // A single commit saves every updated adjustment together.
            _unitofWork.Commit(true);
            return orderList;

        }
        /// <summary>
        /// Same flow as UpdateInvAdj, for inv_move rows keyed by MOVE_ID, with the "MOVE_" prefix
        /// for the newer UDF fields. Updated moves are saved in one commit, and only the ids that
        /// were found are returned.
        /// </summary>
        private List<string> UpdateInvMove(List<UpdateUdfDTO> dtoList)
        {
            List<string> orderList = new List<string>();
            var _crudRepository = unity.Resolve<CrudRepositoryBase>();
            //找到需求更新的单据
            var idList = dtoList.Select(p => p.OrderId).ToList();
            var model = _crudRepository.GetByQuery<inv_move>(p => idList.Contains(p.MOVE_ID), true).ToList();
            //批量更新单据的自定义字段
            foreach (var m in model)
            {
                var udfData = dtoList.FirstOrDefault(p => p.OrderId == m.MOVE_ID);
                if (udfData != null)
                {
                    //先自动赋值[老的标准的不带前缀]
                    m.Extend(udfData, "");
                    //再手动赋值[新的udf的要带前缀]
                    m.Extend(udfData, "MOVE_");
                    //自动赋值审计信息
                    CommonMethod.AutoFillModelData(m, unity, true, true);
                    _crudRepository.Update(m);
                    orderList.Add(m.MOVE_ID);
                }
            }
            _unitofWork.Commit(true);
            return orderList;

        }
        #endregion

        /// <summary>
        /// Clears the cached rows of TModel (CacheMethod.ClearCache); isReload loads them again.
        /// </summary>
        private void ClearCache<TModel>(bool isReload = true) where TModel : class
        {
            CacheMethod.ClearCache<TModel>(isReload);
        }

        /// <summary>
        /// 删除备货规则: the stock-up rules whose ids are the first element of each key, with their
        /// details (IStockupRuleService.DeleteStockupRuleById, which saves at once).
        /// </summary>
        private void DeleteStockupRule(List<object[]> keyValues)
        {
            unity.Resolve<IStockupRuleService>().DeleteStockupRuleById(keyValues);
        }
    }
}
