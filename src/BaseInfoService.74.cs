/*
 * Builds the payloads that report finished warehouse documents onward. Each search runs paged raw
 * SQL over parent rows whose IS_EDI_SYNC_FLG is null or 'N', loads the child rows for the whole
 * page in one batched query per table, then groups them in memory by parent id into DTOs through
 * Mapper. The two update methods set the flag to 'F' on transfers and counts whose details match
 * the opposite of their search's detail condition, which takes those documents out of every later
 * search. The last method runs the caller's table names and filter once per warehouse id, each
 * inside its own child container, and returns the raw tables.
 */
namespace SCM.WMS7.Service
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
	using System.Linq.Expressions;
	using Microsoft.EntityFrameworkCore;
	using Quantum.Framework;
	using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.BaseClass.TreeStructure;
    using Quantum.FrameWorkCore.Cache;
	using Quantum.FrameWorkCore.EFEx;
	using Quantum.FrameWorkCore.EFEx.DynamicSearch;
	using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.Log;
	using Quantum.FrameWorkCore.UserSession;
	using Quantum.FrameWorkCore.WebUI;
    using SCM.Contract.WMS7.IService.Internal;
    using SCM.RoleManage.DTO;
    using SCM.RoleManage.IService;
    using SCM.RoleManage.Model.Common;
    using SCM.RoleManage.Model.Models;
    using SCM.WMS7.DTO;
	using SCM.WMS7.DTO.Api;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.IService;
	using SCM.WMS7.Service.Outbound;
    using SCM.WMS7.Service.Tools;

    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
		/// <summary>
		///     查询入库反馈信息
		/// </summary>
		/// <param name="page">分页</param>
		/// <returns></returns>
		public List<QcQueryAllWithReceiptHistoryDTO> SearchQcFeedback(PageInfo page)
        {
			List<QcQueryAllWithReceiptHistoryDTO> resultList = new List<QcQueryAllWithReceiptHistoryDTO>();
			// The EXISTS keeps a QC only if at least one of its QC_DETAIL rows has a RECEIVED_ID
			// equal to a RECEIPT_DETAIL_HISTORY GUID. The receipt must also be in one of the two
			// listed statuses.
			string sql = @"SELECT QC.*
                FROM QC
                INNER JOIN RECEIPT R ON QC.RECEIPT_ID = R.RECEIPT_ID
                WHERE QC.QC_STATUS_SC = 30 AND R.RECEIPT_STATUS_SC IN (40,150) AND  QC.IS_EDI_SYNC_FLG = 'N' AND EXISTS(
                    SELECT D.QC_ID
                    FROM RECEIPT_DETAIL_HISTORY H
                    LEFT JOIN QC_DETAIL D ON D.RECEIVED_ID = H.GUID
                    WHERE D.QC_ID = QC.QC_ID
                    GROUP BY D.QC_ID
                    HAVING SUM(CASE WHEN D.RECEIVED_ID IS NULL THEN 0 ELSE 1 END) = COUNT(1)
                )
                LIMIT {0},{1}";
			var crudRepository = unity.Resolve<CrudRepositoryBase>();
			// The offset is (CurrentPage - 1) * PageSize. Page 1 gives 0, and page 3 with size 20
			// gives "LIMIT 40,20". The page-1 branch yields the same value as the formula.
			List<qc> qcList = crudRepository.SqlQuery<qc>(string.Format(sql, page.CurrentPage == 1 ? 0 : (page.CurrentPage - 1) * page.PageSize, page.PageSize));
			if(qcList.Count > 0)
			{
				// The children for the whole page are fetched with one query per table, filtered
				// by the page's ids, not with one query per QC.
				var qcIds = qcList.Select(n => n.QC_ID).ToArray();
				var receiptIds = qcList.Select(n => n.RECEIPT_ID).ToArray();
				List<qc_detail> qcDetailList = crudRepository.GetByQuery<qc_detail>(n => qcIds.Contains(n.QC_ID));
				List<qc_detail_history> qcDetailHistoryList = crudRepository.GetByQuery<qc_detail_history>(n => qcIds.Contains(n.QC_ID));
				// historyGuids is a deferred LINQ sequence over the already-loaded details. The
				// next queries therefore fetch only the history rows that this page's QC details
				// point to.
				var historyGuids = qcDetailList.Select(n => n.RECEIVED_ID);
				List<receipt> receiptList = crudRepository.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
				List<receipt_detail_history> receiptDetailHistoryList = crudRepository.GetByQuery<receipt_detail_history>(n => historyGuids.Contains(n.GUID));
				foreach(var qc in qcList)
				{
					QcQueryAllWithReceiptHistoryDTO dto = new QcQueryAllWithReceiptHistoryDTO
					{
						Order = Mapper.Map<qc, QcQueryDTO>(qc),
						Details = Mapper.Map<List<qc_detail>, List<QcDetailQueryDTO>>(qcDetailList.Where(n => n.QC_ID == qc.QC_ID).ToList()),
						Historys = Mapper.Map<List<qc_detail_history>, List<QcDetailHistoryQueryDTO>>(qcDetailHistoryList.Where(n => n.QC_ID == qc.QC_ID).ToList()),
					};
					// If the receipt row is missing, FirstOrDefault returns null and dto.Receipt
					// is left unset rather than failing.
					var receiptMast = receiptList.FirstOrDefault(n => n.RECEIPT_ID == qc.RECEIPT_ID);
					var guids = dto.Details.Select(n => n.RECEIVED_ID).ToArray();
					if(receiptMast != null)
					{
						dto.Receipt = Mapper.Map<receipt, ReceiptQueryDTO>(receiptMast);
					}
					// Each DTO gets only the receipt history rows whose GUID matches a RECEIVED_ID
					// among that QC's own mapped details.
					dto.ReceiptHistorys = Mapper.Map<List<receipt_detail_history>, List<ReceiptDetailHistoryQueryDTO>>(receiptDetailHistoryList.Where(n => guids.Contains(n.GUID)).ToList());
					resultList.Add(dto);
				}
			}
			return resultList;
		}

		/// <summary>
		///     查询库存转换反馈信息
		/// </summary>
		/// <param name="page">分页</param>
		/// <returns></returns>
		public List<InvTransferFeedbackDTO> SearchInvTransferFeedback(PageInfo page)
        {
			List<InvTransferFeedbackDTO> resultList = new List<InvTransferFeedbackDTO>();
			// GROUP BY collapses the detail join to one row per transfer, so LIMIT pages over
			// transfers, not detail lines. A transfer qualifies when at least one detail has
			// TRANSFER_QTY > 0 and a differing lot, SKU property, produce date or expire date.
			string sql = @"  SELECT INV.WH_ID,INV.TRANSFER_ID,INV.OWNER_ID
                            FROM  INV_TRANSFER INV
                            JOIN INV_TRANSFER_DETAIL DETAIL
                            ON INV.TRANSFER_ID=DETAIL.TRANSFER_ID
                            WHERE (INV.IS_EDI_SYNC_FLG IS NULL 
                            OR INV.IS_EDI_SYNC_FLG ='N')
                            AND INV.TRANSFER_STATUS_SC IN ('150','30')
                            AND DETAIL.TRANSFER_QTY>0
                            AND 
                            (DETAIL.FROM_EXTERNAL_LOT<>DETAIL.TO_EXTERNAL_LOT
                            OR DETAIL.FROM_SKU_PROPERTY<>DETAIL.TO_SKU_PROPERTY
                            OR DETAIL.FROM_PRODUCE_DATE<>DETAIL.TO_PRODUCE_DATE
                            OR DETAIL.FROM_EXPIRE_DATE<>DETAIL.TO_EXPIRE_DATE)
                            GROUP BY INV.WH_ID,INV.TRANSFER_ID,INV.OWNER_ID
                LIMIT {0},{1}";
			var crudRepository = unity.Resolve<CrudRepositoryBase>();
			List<InvTransferQueryDTO> invTransferList = crudRepository.SqlQuery<InvTransferQueryDTO>(string.Format(sql, page.CurrentPage == 1 ? 0 : (page.CurrentPage - 1) * page.PageSize, page.PageSize));
			if(invTransferList.Count > 0)
			{
				// transferIDs is deferred and is enumerated again by the Contains query and by the
				// loop. Each id appears once because the SQL grouped by TRANSFER_ID.
				var transferIDs = invTransferList.Select(n => n.TRANSFER_ID);
				List<inv_transfer_detail> transferDetailList = crudRepository.GetByQuery<inv_transfer_detail>(n => transferIDs.Contains(n.TRANSFER_ID));				
				foreach(var transferid in transferIDs)
				{
					// This in-memory filter repeats the changed-field test but not TRANSFER_QTY >
					// 0. A detail with zero quantity but changed fields is therefore still
					// returned when its transfer qualified through another detail.
					List<inv_transfer_detail> details = transferDetailList
						.Where(n => n.TRANSFER_ID.Equals(transferid)
						&&(n.FROM_EXPIRE_DATE != n.TO_EXPIRE_DATE || n.TO_EXTERNAL_LOT != n.FROM_EXTERNAL_LOT
						|| n.FROM_SKU_PROPERTY != n.TO_SKU_PROPERTY || n.FROM_PRODUCE_DATE != n.TO_PRODUCE_DATE))
						.ToList();
					resultList.Add(new InvTransferFeedbackDTO()
					{
						invTransfer = invTransferList.FirstOrDefault(n => n.TRANSFER_ID.Equals(transferid)),
						invTransferDetail = Mapper.Map<List<inv_transfer_detail>, List<InvTransferDetailQueryDTO>>(details)
					});
				}
				
			}
			return resultList;
		}
		/// <summary>
		///     是否回写无变化的单据
		/// </summary>
		/// <returns></returns>
        public int UpdateInvTransferNoFeedBack()
		{
			// The NOT EXISTS is the exact negation of the search's detail condition, so no
			// transfer can be both returned by SearchInvTransferFeedback and flagged here. The
			// join also requires at least one detail whose four fields are all equal.
			string updateSql = @" UPDATE INV_TRANSFER INV
                            JOIN INV_TRANSFER_DETAIL DETAIL
                            ON INV.TRANSFER_ID=DETAIL.TRANSFER_ID
                            SET IS_EDI_SYNC_FLG='F'
                            WHERE (INV.IS_EDI_SYNC_FLG IS NULL 
                            OR INV.IS_EDI_SYNC_FLG ='N')
                            AND INV.TRANSFER_STATUS_SC IN ('150','30')
                            AND DETAIL.FROM_EXTERNAL_LOT=DETAIL.TO_EXTERNAL_LOT
                            AND DETAIL.FROM_SKU_PROPERTY=DETAIL.TO_SKU_PROPERTY
                            AND DETAIL.FROM_PRODUCE_DATE=DETAIL.TO_PRODUCE_DATE
                            AND DETAIL.FROM_EXPIRE_DATE=DETAIL.TO_EXPIRE_DATE
                            AND NOT EXISTS (SELECT 1 FROM INV_TRANSFER_DETAIL D2
                            WHERE D2.TRANSFER_ID=INV.TRANSFER_ID
                            AND D2.TRANSFER_QTY>0
                            AND (D2.FROM_EXTERNAL_LOT<>D2.TO_EXTERNAL_LOT
                            OR D2.FROM_SKU_PROPERTY<>D2.TO_SKU_PROPERTY
                            OR D2.FROM_PRODUCE_DATE<>D2.TO_PRODUCE_DATE
                            OR D2.FROM_EXPIRE_DATE<>D2.TO_EXPIRE_DATE));";
			var crudRepository = unity.Resolve<CrudRepositoryBase>();
			// The method returns the count that ExecuteSqlCommand reports for the update.
			int result = crudRepository.ExecuteSqlCommand(updateSql);
			return result;
		}

		/// <summary>
		///     查询盘点反馈信息
		/// </summary>
		/// <param name="page">分页</param>
		/// <returns></returns>
		public List<InvCountFeedbackDTO> SearchInvCountFeedback(PageInfo page)
		{
			List<InvCountFeedbackDTO> resultList = new List<InvCountFeedbackDTO>();
			// A count qualifies when any detail has a nonzero DIFF_QTY. The grouping gives one row
			// per count so LIMIT pages over counts, and the offset arithmetic matches the other
			// searches.
			string sql = @"  SELECT MAST.INVCOUNT_ID,MAST.WH_ID,MAST.OWNER_ID FROM INV_COUNT AS MAST
                            JOIN INV_COUNT_DETAIL AS DETAIL
                            ON MAST.INVCOUNT_ID=DETAIL.INVCOUNT_ID
                            WHERE (MAST.IS_EDI_SYNC_FLG IS NULL 
                            OR MAST.IS_EDI_SYNC_FLG ='N')
                            AND MAST.INVCOUNT_STATUS_SC IN ('150','60')
                            AND DETAIL.DIFF_QTY<>0
                            GROUP BY MAST.INVCOUNT_ID,MAST.WH_ID,MAST.OWNER_ID
                LIMIT {0},{1}";
			var crudRepository = unity.Resolve<CrudRepositoryBase>();
			List<InvCountQueryDTO> invTransferList = crudRepository.SqlQuery<InvCountQueryDTO>(string.Format(sql, page.CurrentPage == 1 ? 0 : (page.CurrentPage - 1) * page.PageSize, page.PageSize));
			if (invTransferList.Count > 0)
			{
				var countIDs = invTransferList.Select(n => n.INVCOUNT_ID);
				List<inv_count_detail> countDetailList = crudRepository.GetByQuery<inv_count_detail>(n => countIDs.Contains(n.INVCOUNT_ID));
				foreach (var countid in countIDs)
				{
					// Only the detail lines with a difference are attached. A count with 10 lines
					// of which 2 differ returns those 2.
					List<inv_count_detail> details = countDetailList
						.Where(n => n.INVCOUNT_ID.Equals(countid)
						&& n.DIFF_QTY != 0)
						.ToList();
					resultList.Add(new InvCountFeedbackDTO()
					{
						invCount = invTransferList.FirstOrDefault(n => n.INVCOUNT_ID.Equals(countid)),
						invCountDetail = Mapper.Map<List<inv_count_detail>, List<InvCountDetailQueryDTO>>(details)
					});
				}

			}
			return resultList;
		}
		/// <summary>
		///     是否回写无差异的单据
		/// </summary>
		/// <returns></returns>
		public int UpdateInvCountNoFeedBack()
		{
			// A count is flagged only if it has at least one detail with DIFF_QTY = 0 and none
			// with a nonzero DIFF_QTY. That is the complement of SearchInvCountFeedback's
			// selection.
			string updateSql = @"   UPDATE INV_COUNT MAST
                            JOIN INV_COUNT_DETAIL DETAIL
                           ON MAST.INVCOUNT_ID=DETAIL.INVCOUNT_ID
                            SET IS_EDI_SYNC_FLG='F'
                            WHERE (MAST.IS_EDI_SYNC_FLG IS NULL 
                            OR MAST.IS_EDI_SYNC_FLG ='N')
                            AND MAST.INVCOUNT_STATUS_SC IN ('150','60')
                            AND DETAIL.DIFF_QTY=0
                            AND NOT EXISTS (SELECT 1 FROM INV_COUNT_DETAIL D2
                            WHERE D2.INVCOUNT_ID=MAST.INVCOUNT_ID
                            AND D2.DIFF_QTY<>0);";
			var crudRepository = unity.Resolve<CrudRepositoryBase>();
			int result = crudRepository.ExecuteSqlCommand(updateSql);
			return result;
		}

		/// <summary>
		///     查询库存转换反馈信息
		/// </summary>
		/// <param name="page">分页</param>
		/// <returns></returns>
		public List<InvTransferFeedbackDTO> SearchInvTransferDetailFeedback2TMS(PageInfo page)
		{
			var crudRepository = unity.Resolve<CrudRepository<inv_transfer>>();
			// 查询主表
			var query = new SearchParameters();
			// The dynamic search combines both conditions. Paging is applied by GetByPage through
			// query.PageInfo, not through SQL LIMIT.
			query.QueryModel.Items.Add(new ConditionItem
			{
				Field = "TRANSFER_STATUS_SC",
				Method = QueryMethod.EqualTo,
				Value = 30
			});
			// Rows whose TR_UDF9 is "Y" are excluded. The IS_EDI_SYNC_FLG used by the other
			// transfer search plays no part here.
			query.QueryModel.Items.Add(new ConditionItem
			{
				Field = "TR_UDF9",
				Method = QueryMethod.NotEqualTo,
				Value = "Y"
			});
			query.PageInfo = page;
			var masterList = crudRepository.GetByPage(query);
			if(masterList != null && masterList.Any())
			{
				var mastDTOList = Mapper.Map<List<inv_transfer>, List<InvTransferQueryDTO>>(masterList.ToList());
				var transferIDs = mastDTOList.Select(n => n.TRANSFER_ID).Distinct();
				var detailList = unity.Resolve<CrudRepositoryBase>().GetByQuery<inv_transfer_detail>(n => transferIDs.Contains(n.TRANSFER_ID));
				// If none of the page's transfers has any detail, the whole result is empty even
				// though masters were found.
				if(detailList != null && detailList.Any())
				{
					var detailsDTOList = Mapper.Map<List<inv_transfer_detail>, List<InvTransferDetailQueryDTO>>(detailList);
					// FindAll gives each master its own details. A master with no matching detail
					// gets an empty list when other masters on the page do have details.
					return mastDTOList.Select
						(p => new InvTransferFeedbackDTO
						{
							invTransfer = p,
							invTransferDetail = detailsDTOList.FindAll(n => n.TRANSFER_ID == p.TRANSFER_ID)
						}).ToList();
				}
			}
			return new List<InvTransferFeedbackDTO>();
		}
		#region 返回Wms表中数据

		/// <summary>
		/// 获取接口表信息
		/// </summary>
		/// <param name="vViewName">视图名</param>
		/// <param name="vwhereSql">接口规则说明</param>
		/// <param name="whgid">仓库Id</param>
		/// <returns></returns>
		public List<DataTable> GetCustomizationInterfaceData(string vViewName, string vwhereSql, string whgid, string parKey, WHConfigQueryDTO wh)
		{
			List<DataTable> resultList = new List<DataTable>();

			#region 返回表集合体
			var user = UserContext.GetLoginUser();
			// Only the first two comma-separated names are used. tables[0] is the main table and
			// tables[1] is the optional detail table, and any further names are ignored.
			var tables = vViewName.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
			// Empty entries are dropped, and each id is trimmed before resolving its container. An
			// empty whgid skips the loop and returns an empty list.
			var ids = whgid.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
			//按仓库ID分流
			try
			{
				foreach (string whId in ids)
				{
					try
					{
						// Each warehouse id gets its own child container, so the context, unit of
						// work and OutboundCommonMethod resolved below belong to that warehouse.
						using (var childScope = UnityTool.GetCreateChildContainer(whId.TrimStart().TrimEnd()))
						{
							var scopeUnity = childScope.WorkContext as IWmsWorkContext;
							var unitOfWork = scopeUnity.Resolve<UnitOfWork<scmwmsContext>>();
							OutboundCommonMethod commonMethod = scopeUnity.Resolve<OutboundCommonMethod>();

							// This check runs inside the loop, once per warehouse.
							if (vViewName == null || string.IsNullOrWhiteSpace(vViewName))
							{
								//当前[接口]没有配置[接口表]!
								throw new Exception(C.R("CustomizationWebApiService_000099"));
							}

							// vwhereSql is appended verbatim after "WHERE 1=1". It must therefore
							// be empty or begin with a connective such as AND.
							var sql = string.Format(@" SELECT * FROM  {0}  WHERE 1=1 {1} ", tables[0], vwhereSql);
							var dt = CommonMethod.GetDataDt(unitOfWork.DataContext, sql);
							dt.TableName = tables[0];
							resultList.Add(dt);

							//记录明细
							if (tables.Count > 1)
							{
								// The parent keys are read from the main table's parKey column and
								// are used to select the matching detail rows.
								var parIds = dt.AsEnumerable().Select(x => x[parKey].ToString()).ToList();
								// Backslashes are doubled and single quotes doubled before the
								// values are joined into an IN list. For example, keys A1 and O'2
								// give " AND KEY IN ('A1','O''2') ". With no parent rows the list
								// becomes IN (''), which matches only empty keys.
								var detailWhereSql = string.Format(" AND {0} IN ('{1}') ", parKey.Trim(), string.Join("','", parIds.Select(x => x.Replace("\\", "\\\\").Replace("'", "''")).ToArray()));
								var excDetailSql = string.Format(@" SELECT * FROM  {0}  WHERE 1=1 {1} ", tables[1], detailWhereSql);
								// The detail SQL is recorded before it runs, keyed on the first
								// parent id or on an empty string. The row count is recorded again
								// after the query.
								commonMethod.ShippingOrderOperationNew(parIds.FirstOrDefault() ?? string.Empty, string.Empty, "CustomizationWebApiService_000100", "{0}" + string.Format("excDetailSql:{0}", excDetailSql), "CustomizationWebApiService_000100", scopeUnity, unitOfWork, null, null, "SHIPPING_ORDER");
								var detailTable = CommonMethod.GetDataDt(unitOfWork.DataContext, excDetailSql);
								commonMethod.ShippingOrderOperationNew(parIds.FirstOrDefault() ?? string.Empty, string.Empty, "CustomizationWebApiService_000100", "{0}" + string.Format("resDetailData:{0}", detailTable.Rows.Count), "CustomizationWebApiService_000100", scopeUnity, unitOfWork, null, null, "SHIPPING_ORDER");
								detailTable.TableName = tables[1];
								resultList.Add(detailTable);
							}
							// The unit of work is committed once per warehouse, after both reads
							// and the two recording calls.
							unitOfWork.Commit();
						}
					}
					catch (Exception eEE)
					{
						// The inner handler only logs the message and rethrows. The outer handler
						// then wraps it, so the first failing warehouse ends the loop and no
						// partial results are returned.
						LogEx.LogDebug(eEE.Message);
						throw;
					}
				}
			}
			catch (Exception e)
			{
				//获取接口表信息失败:
				throw new Exception(C.R("CustomizationWebApiService_000101:") + e.Message);

			}


			#endregion

			// Tables are added in warehouse order, each warehouse adding its main table followed
			// by its detail table when one was named.
			return resultList;
		}
		#endregion
	}
}
