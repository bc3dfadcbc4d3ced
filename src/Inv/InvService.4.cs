/*
 * Rebuilds the daily inventory history for each day from the condition's begin date to its end
 * date. Each day, yesterday's daily rows are copied forward with an age one higher. That day's
 * stock movements are added to the copies, and movements with no matching row become new rows.
 * Rows already billed for the day are dropped, and back-dated rows are added for recent receipts
 * before writing. A failure returns at the day it happens; days written before it stay written.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.IdentityEx;
using Quantum.FrameWorkCore.IdentityEx.Identity;
using Quantum.FrameWorkCore.Implement;
using Quantum.FrameWorkCore.ServiceEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.JqGrid.Model;
using SCM.Cloud.Model.Models;
using SCM.Contract.ConvertValue.Services;
using SCM.Contract.ConvertValue.Services.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.OS;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Excel120Code;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.Print.Base;
using SCM.WMS7.Service.Serial;
using System;
using System.Collections.Generic;
using System.Linq;
using WMS7_WMSPhaseOut.Service.Log;
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ExpressionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ExpressionEx.Translate;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ExpressionEx.Translate.EF3;
using SCM.WMS7.Service.Status;
using Quantum.FrameWorkCore.DataBase.SqlStatement;
using SCM.Contract.Message.SMSEvent;
using Quantum.FrameWorkCore.Security.RSA;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 功能描述:仓库库存数量表 服务 接口实现
    /// </summary>
    public partial class InvService : IInvService
    {


		public SyncResult BuildInvBeginEndHistory(InventoryHistoryBeginEndCondition condition)
		{

			DateTime beginDate = condition.BEGIN_INV_DAY;
			DateTime endDate = condition.END_INV_DAY;
			DateTime dt = condition.BEGIN_INV_DAY;
			// The end date is included: a range from the 1st to the 3rd runs dt through the 1st,
			// 2nd and 3rd, then stops at the 4th.
			for (; dt < endDate.AddDays(1); dt = dt.AddDays(1))//从开始日期到结束日期生成历史信息
			{
				try
				{
					
					// A day equal to DateTime.MinValue is rejected through the catch below, which
					// ends the run.
					if (dt != DateTime.MinValue)
					{
						// The login user is stamped as creator and updater on the rows built from
						// movements.
						var userInfo = global::Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
						const int everyDayAddInvDay = 1;
						var yesterday = dt.AddDays(-1);
						var yesterdayStr = yesterday.ToString("yyyy-MM-dd");
						//查询所有库存信息
						List<inventory_history> invHistoryData = new List<inventory_history>();
						SearchParameters searchParameters = new global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
						// Pages of 9999 rows are read until a page comes back empty, so every
						// daily row of yesterday is loaded, however many there are.
						searchParameters.PageInfo.PageSize = 9999;
						searchParameters.PageInfo.SortField = "GUID";

						searchParameters.QueryModel.Items.Add(new ConditionItem("INV_DAY", QueryMethod.Equal, yesterdayStr));//表示根据昨日的数据查询出来需要重新插入工作日表
						searchParameters.QueryModel.Items.Add(new ConditionItem("STORAGE_GEN_MODE", QueryMethod.Equal, StorageGenMode.DailyInv));//表示根据昨日的数据查询出来需要重新插入工作日表
						while (true)
						{
							var tempData = _repo.GetByPage<inventory_history>(searchParameters).ToList();
							if (!tempData.Any())
							{
								break;
							}
							invHistoryData.AddRange(tempData);
							searchParameters.PageInfo.CurrentPage += 1;
						}	
						
						if (!invHistoryData.Any())
						{
							// With no daily rows for yesterday there is nothing to carry forward;
							// the catch turns this into a failed result for this day.
							throw new Exception(C.R("Inv_000205"));
						}
						// Each carried row is re-keyed as a new, unbilled row for the current day,
						// and its age grows by one.
						invHistoryData.ForEach(f =>
						{
							f.INV_DAY = dt.ToString("yyyy-MM-dd");//修改记账日期
							f.GUID = Guid.NewGuid().ToString("N");
							f.IS_BILLING = "N";//赋值是否记账，添加记录为未记账状态
							f.INV_DAYS += everyDayAddInvDay;
						});
						#region 如果今日数据已经生成过历史数据且已经进行了记账处理，则不再重复生成
						List<inventory_history> todayData = null;
						string nowDateStr = dt.ToString("yyyy-MM-dd");
						// The movements taken are those dated from yesterday up to, but not
						// including, the current day.
						var invTransData = _unitofWork.DataContext.inv_trans.AsNoTracking().Where(q => q.TRANS_DATE >= yesterday && q.TRANS_DATE < dt).OrderBy(o=>o.CREATED_DATE).ToList();

						// With no movements, quantities stay as copied and only rows already
						// billed for the day are filtered out.
						if (!invTransData.Any())
						{
						   todayData = _unitofWork.DataContext.inventory_history.AsNoTracking().Where(q => q.INV_DAY == nowDateStr && q.STORAGE_GEN_MODE == StorageGenMode.DailyInv && q.IS_BILLING == "Y").ToList();
						   if (todayData.Any())
						   {

							   var containsHis = todayData.Select(s => new
							   {
								   s.INV_DAY,
								   s.OWNER_ID,
								   s.SKU_ID
							   });
							   // The anonymous types compare by value, so a row is dropped when
							   // any billed row shares its day, owner and SKU.
							   invHistoryData = invHistoryData.Where(w => !containsHis.Contains(new { w.INV_DAY, w.OWNER_ID, w.SKU_ID })).ToList();//比对已经生成的历史库存数据，相同的owner_id和sku_id并且日期相同的不需要再进行生成
						   }
						}
						else
						{
							  //前置逻辑：当天的凌晨到当天的下午11:57分之间的收货将不生成历史记录，导致新增收货历史库存有问题。① 如果这个时间段没有执行仓库余额，将会这个时间状态的数据只生成到收货库存并没有收货扣，历史库存数据前后天数不准确。② 如果这个时间段执行生成了仓库余额，那么会复制生成库存历史并没有对应的收货记账。
							var all = invHistoryData.Where(w => w.RECEIPT_DATE >= yesterday && w.RECEIPT_DATE < dt).ToList();//获取那段时间没有生成历史的数据
							if (all.Any())//如果存在则将收货扣除数据移除
							{
								// Carried rows received inside the movement window are grouped by
								// lot, location, LPN and case.
								var delReceivingHistoryGrpDatas = all.GroupBy(g => CommonMethod.GenerateUniqueKey(new[] { g.LOT, g.LOC, g.LPN_ID, g.CASE_ID })).ToDictionary(k => k.Key, v => v.ToList());//收货历史根据条件分组
								// ReceiptAdd movements into those same keys are removed, so those
								// receipts are not counted again on top of the carried quantity.
								var delInvTransDatas = invTransData.Where(w => delReceivingHistoryGrpDatas.Keys.Contains(CommonMethod.GenerateUniqueKey(new[] { w.TO_LOT, w.TO_LOC, w.TO_LPN_ID, w.TO_CASE_ID })) && w.SOURCE_TRANS_TYPE == "ReceiptAdd").ToList();//事务分组
								if (delInvTransDatas.Any())
								{
									invTransData.RemoveAll(delInvTransDatas);
								}
							}
							var invTransDatas = invTransData.GroupBy(g => CommonMethod.GenerateUniqueKey(new[] { g.TO_LOT, g.TO_LOC, g.TO_LPN_ID, g.TO_CASE_ID })).ToDictionary(k => k.Key, v => v.ToList());//事务分组
							// This grouping is taken before the new rows are appended, so the
							// adding loop below only touches carried rows.
							var invHistoryDatas = invHistoryData.GroupBy(g => CommonMethod.GenerateUniqueKey(new[] { g.LOT, g.LOC, g.LPN_ID, g.CASE_ID })).ToDictionary(k => k.Key, v => v.ToList());//生成的历史分组
							var listInvHistory = new List<inventory_history>();
							// Movements whose lot/location/LPN/case key has no carried-forward row
							// become one new row with their summed quantity. Keys whose movements
							// net to zero are skipped.
							foreach (var i in invTransDatas.Where(w => !invHistoryDatas.Keys.Contains(w.Key)))//比较新生成的库存事务，如果生成的库存事务不包含这个数据也需要生成
							{
								if (i.Value.Sum(s => s.TRANS_QTY) == 0) { continue; }
								var newRow = AutoMapperTool.Map<inv_trans, inventory_history>(i.Value.First());
								newRow.INV_QTY = i.Value.Sum(s => s.TRANS_QTY);
								listInvHistory.Add(newRow);
							}

							// SKUs are cached per owner, using SKU_OWNER_ID or else OWNER_ID,
							// before the SKU_NAME lookup below reads them.
							foreach (var o in listInvHistory.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).Distinct().ToList()))//缓存货主和sku的数据
							{
								_cacheOwnerInfo.AddSkus(o.Key, o.Value.ToArray());
							}
							listInvHistory.ForEach(f =>
							{
								f.INV_DAY = dt.ToString("yyyy-MM-dd");//修改记账日期
								f.GUID = Guid.NewGuid().ToString("N");//生成guid
								f.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
								f.IS_BILLING = "N";//赋值是否记账，添加记录为未记账状态
								f.CREATED_BY = userInfo.UserID;
								f.CREATED_DATE = DateTime.Now;
								f.UPDATED_BY = userInfo.UserID;
								f.UPDATED_DATE = DateTime.Now;
								// New rows start with an age of one, not the incremented age of
								// carried rows.
								f.INV_DAYS = everyDayAddInvDay;//库龄为1
								f.FREE_STORAGE_DAYS = 0;
								f.SKU_NAME = _cacheOwnerInfo.GetSku(string.IsNullOrEmpty(f.SKU_OWNER_ID) ? f.OWNER_ID : f.SKU_OWNER_ID, f.SKU_ID, false).SKU_NAME;
							});
							invHistoryData.AddRange(listInvHistory);
							//从昨天的历史重新计算今天的数量
							var invHistoryDataNext = new List<inventory_history>();
							// These are the same objects that are in invHistoryData, so adding to
							// INV_QTY here changes the list that is written out. Only the first row
							// of each key takes the movements, so they are added once per key.
							foreach (var vs in invHistoryDatas.Where(w => invTransDatas.Keys.Contains(w.Key)))
							{
								invHistoryDataNext.Add(vs.Value.First());
							}
							invHistoryDataNext.ForEach(f =>
							{
								f.INV_QTY += invTransDatas[CommonMethod.GenerateUniqueKey(new[] { f.LOT, f.LOC, f.LPN_ID, f.CASE_ID })].Sum(s => s.TRANS_QTY);

							});
							// The regrouping now takes in both carried and new rows.
							var filterData = invHistoryData.GroupBy(g => CommonMethod.GenerateUniqueKey(new[] { g.LOT, g.LOC, g.LPN_ID, g.CASE_ID })).ToDictionary(k => k.Key, v => v.ToList());//按批次、库位、LPN、箱号分组
							
							
							invHistoryData = new List<inventory_history>();
							// Keys whose total is zero or less are dropped.
							foreach (var w in filterData.Where(s => s.Value.Sum(q => q.INV_QTY) > 0).Select(s => s.Value))//目前过滤为0的数据
							{
								// When a key with several rows holds a negative row, its rows are
								// grouped by absolute quantity and only groups with a positive sum
								// are kept. Rows of 5, -5 and 3 give groups for 5 (sum 0, dropped)
								// and 3 (kept).
								if (w.Count > 1)
								{
									if (w.Any(a => a.INV_QTY < 0))
									{
										foreach (var s in w.GroupBy(g => Math.Abs(g.INV_QTY.Value)).Where(w => w.Sum(s => s.INV_QTY) > 0).Select(s => s.ToList())) { invHistoryData.AddRange(s); }
										continue;
									}
								}
								invHistoryData.AddRange(w);
							}

						
							// The billed-row filter is applied again to the recalculated rows.
							todayData = _unitofWork.DataContext.inventory_history.AsNoTracking().Where(q => q.INV_DAY == nowDateStr && q.STORAGE_GEN_MODE == StorageGenMode.DailyInv && q.IS_BILLING == "Y").ToList();
							if (todayData.Any())
							{

								var containsHis = todayData.Select(s => new
								{
									s.INV_DAY,
									s.OWNER_ID,
									s.SKU_ID
								});
								invHistoryData = invHistoryData.Where(w => !containsHis.Contains(new { w.INV_DAY, w.OWNER_ID, w.SKU_ID })).ToList();//比对已经生成的历史库存数据，相同的owner_id和sku_id并且日期相同的不需要再进行生成
							}
						}
						#endregion

						#region 删除历史
						// When IS_DELEATE is "Y", the day's stored history is removed before the
						// new rows are written.
						if (condition.IS_DELEATE == "Y")
						{
							DelInvHis(dt.ToString("yyyy-MM-dd"));
						}
						#endregion

						#region 生成跳日历史
						// A row is back-filled when its age is over one, it was received on the
						// current day, and its receipt date minus its age less one is after the
						// begin date.
						var jumpInvHis = invHistoryData.Where(a => a.INV_DAYS > 1 && a.RECEIPT_DATE.Value.AddDays(-1 * (Convert.ToInt32(a.INV_DAYS) - 1)) > beginDate && a.RECEIPT_DATE.Value.ToString("yyyy-MM-dd") == nowDateStr).ToList();
						if (jumpInvHis.Any())
						{
							foreach (var w in jumpInvHis)
							{
								// One copy is made for each earlier age. For age 3 on the 10th,
								// the copies are age 2 on the 9th and age 1 on the 8th.
								for (int i = Convert.ToInt32(w.INV_DAYS) - 1; i > 0; i--)
								{
									var c = AutoMapperTool.Map<inventory_history, inventory_history>(w);
									c.INV_DAYS = i;
									c.INV_DAY = dt.AddDays(-1 * (Convert.ToInt32(w.INV_DAYS) - i)).ToString("yyyy-MM-dd");
									invHistoryData.Add(c);
								}
							}
						}
						#endregion

						// The whole set for the day, back-dated copies included, is written in one
						// call.
						ExecSqlListByData(invHistoryData);
						// When billed rows existed for the day, this returns success at once, and
						// later days in the range are not built.
						if (todayData != null && todayData.Any())
						{
							return new SyncResult
							{
								DATA_ID = dt.ToString("yyyy-MM-dd"),
								IS_OK = "Y",
								ERROR_MSG = C.R("Inv_000206"),//自动生成历史库存-如果今日已经生成并且已经记账过数据，将会删除原本数据，因此需要重新生成今天的库存信息。
							};
						}
					}
					else
					{
						throw new Exception(C.R("Inv_000207"));
					}
										
				}
				catch (Exception ex)
				{
					// The result names the day that failed; days finished before it are not
					// undone.
					return new SyncResult
					{
						DATA_ID = dt.ToString("yyyy-MM-dd"),
						IS_OK = "N",
						ERROR_MSG = ex.Message,
					};
				}
			}
			// After the loop dt is the day after the end date, so an end date of the 3rd reports
			// the 4th as DATA_ID.
			return new SyncResult
			{
				DATA_ID = dt.ToString("yyyy-MM-dd"),
				IS_OK = "Y",
				ERROR_MSG = C.R("Inv_000208"),//自动生成历史库存
			}; 
		}




	}
}
