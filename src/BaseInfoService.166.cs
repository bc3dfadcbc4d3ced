/*
 * Distributes stock for a wave's shipping order details. It groups the details by allocation rule
 * and then by matching lot attributes, runs allocation once per lot group, and passes the
 * inventory it finds to InvDistributeService to build pick details. Each lot group runs in its own
 * database transaction, so a failing group rolls back alone while earlier groups stay committed.
 * When the distribute strategy is 20, the customer last distributed to for each lot key is read
 * from the wave and saved afterward. Outcomes come back as SyncResult entries flagged "Y", "M" or
 * "N" rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Web;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Wave;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Building;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{

		private List<DTO.Other.SyncResult> ThreadWaveDistribute(string waveid, List<DTO.Query.ShippingOrderDetailQueryDTO> details, Dictionary<DTO.Query.ShippingOrderDetailQueryDTO, string> allocateRuleMap, distribute_rule disrule, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
		{
			List<DTO.Other.SyncResult> syncResults = new List<DTO.Other.SyncResult>();
			// The login user and session id come in as parameters and are set here, before any
			// service is resolved from the child scope.
			CommonMethod.SetLogicalLoginUser(loginUser, userssid);
			// All services below come from this child scope and are disposed with it when the
			// method returns.
			using (Quantum.Framework.IWorkContextScope workContextScope = UnityTool.GetCreateChildContainer(ref wh))
			{
				Quantum.Framework.IWmsWorkContext workContext = workContextScope.WorkContext as Quantum.Framework.IWmsWorkContext;
				try
				{
					InvDistributeService invDistributeService = workContext.Resolve<InvDistributeService>();
					var outboundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
					workContext.Resolve<IShippingService>();
					var crudRepositoryBase = workContext.Resolve<CrudRepositoryBase>();
					var shippingWaveService = workContext.Resolve<IShippingWaveService>();
					var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
					List<string> skuorderIds = (
						from n in details
						select n.SHIPPING_ORDER_ID).ToList();
					List<string> customerIds = (
						from s in details
						select s.CUSTOMER_ID).Distinct<string>().ToList<string>();
					// Orders, order lines and customers for the whole batch are loaded once here;
					// each lot group later filters these lists in memory.
					List<shipping_order> shippingOrders = crudRepositoryBase.GetByQuery<shipping_order>((shipping_order q) => skuorderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
					List<shipping_order_detail> shippingOrderDetails = crudRepositoryBase.GetByQuery<shipping_order_detail>((shipping_order_detail q) => skuorderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
					List<customer> customers = crudRepositoryBase.GetByQuery<customer>((customer q) => customerIds.Contains(q.CUSTOMER_ID), true, false);
					bool byCustomer = Convert.ToInt32(disrule.DISTRIBUTE_STRATEGY) == 20;
					if (byCustomer)
					{
						// Loads the wave's DistributeCustomers into shippingWaveService; they are
						// searched for each group further down.
						shippingWaveService.GetDistributeCustomers(waveid);
					}
					Dictionary<string, List<DTO.Query.ShippingOrderDetailQueryDTO>> ruleGroups = new Dictionary<string, List<DTO.Query.ShippingOrderDetailQueryDTO>>();
					foreach (DTO.Query.ShippingOrderDetailQueryDTO shippingOrderDetailQueryDTO in details)
					{
						// A detail missing from allocateRuleMap throws here; the outer catch then
						// turns the whole call into a single "N" result.
						string ruleId = allocateRuleMap[shippingOrderDetailQueryDTO];
						if (!ruleGroups.ContainsKey(ruleId))
						{
							ruleGroups.Add(ruleId, new List<DTO.Query.ShippingOrderDetailQueryDTO>());
						}
						ruleGroups[ruleId].Add(shippingOrderDetailQueryDTO);
					}
					// A default KeyValuePair has a null Key, so it marks the "no match" case
					// returned by FirstOrDefault below.
					var emptyEntry = new KeyValuePair<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>>();
					Dictionary<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>> lotAttributes = new Dictionary<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>>();
					foreach (KeyValuePair<string, List<DTO.Query.ShippingOrderDetailQueryDTO>> ruleGroup in ruleGroups)
					{
						foreach (DTO.Query.ShippingOrderDetailQueryDTO value in ruleGroup.Value)
						{
							lot_attribute lotAttribute = WmsAutoMapper.Mapper.Map<DTO.Query.ShippingOrderDetailQueryDTO, lot_attribute>(value);
							// Clearing warehouse, lot identifiers, pack, vendor, owner and audit
							// fields means only the remaining attributes decide grouping, so two
							// details that differ only in LOT end up in the same group.
							CommonMethod.ClearProperties<lot_attribute>(lotAttribute, new string[]{ "WH_ID", "LOT", "KEY_LOT", "RECEIPT_ID", "RECEIPT_LINE_ID", "EXTERNAL_LOT", "PACK_ID", "VENDOR_ID", "SKU_OWNER_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" });
							// Matching uses a linear scan with CommonMethod.Compare, because each
							// mapped lot_attribute is a new instance and would not match an
							// existing dictionary key by reference.
							KeyValuePair<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>> matchedEntry = (
								from n in lotAttributes
								where CommonMethod.Compare(n.Key, lotAttribute, null, false)
								select n).FirstOrDefault<KeyValuePair<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>>>();
							if ((object)matchedEntry.Key == (object)emptyEntry.Key)
							{
								lotAttributes.Add(lotAttribute, new List<DTO.Query.ShippingOrderDetailQueryDTO>()
								{
									value
								});
							}
							else
							{
								// Groups are keyed only by attributes, so details under different
								// rules with equal attributes can share a group; the allocation
								// below uses the rule of the group's first detail.
								lotAttributes[matchedEntry.Key].Add(value);
							}
						}
					}
					DefaultLambdaExpression<distribute_customer> rns = new DefaultLambdaExpression<distribute_customer>();
					foreach (KeyValuePair<lot_attribute, List<DTO.Query.ShippingOrderDetailQueryDTO>> lotGroup in lotAttributes)
					{
						// One transaction per lot group keeps a failure in one group from undoing
						// the others.
						using (IDbContextTransaction dbContextTransaction = unitOfWork.DataContext.Database.BeginTransaction())
						{
							try
							{
								DTO.Query.ShippingOrderDetailQueryDTO first = lotGroup.Value.First<DTO.Query.ShippingOrderDetailQueryDTO>();
								// The quantity is the open amount summed over the group; for
								// example, details with 10-2-3-0 and 4-0-0-0 give 5 + 4 = 9. A
								// detail with any null quantity contributes nothing, and an
								// all-null group gives 0.
								Dictionary<allocate_rule_detail, string> allocateResult = outboundCommonMethod.PublicAllocateFunc(allocateRuleMap[first], first, lotGroup.Value.Sum<DTO.Query.ShippingOrderDetailQueryDTO>((DTO.Query.ShippingOrderDetailQueryDTO n) => n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY).GetValueOrDefault(), workContext, unitOfWork, "", null, "", "", "Allocate", null, null, null) as Dictionary<allocate_rule_detail, string>;
								// Unless exactly one rule detail comes back, nothing is committed,
								// no result is added, and the transaction is disposed uncommitted.
								if (allocateResult != null && allocateResult.Count == 1)
								{
									KeyValuePair<allocate_rule_detail, string> allocateEntry = allocateResult.First<KeyValuePair<allocate_rule_detail, string>>();
									List<string> orderIds = (
										from n in lotGroup.Value
										select n.SHIPPING_ORDER_ID).ToList<string>();
									List<vinventory> vinventories = CommonMethod.GetDataObjectList<vinventory>(unitOfWork.DataContext, allocateEntry.Value);
									// The same invDistributeService serves every group, so it is
									// initialized again with this group's details.
									invDistributeService.Initialize(lotGroup.Value, disrule, customers);
									distribute_customer distributeCustomer = null;
									distribute_customer model = null;
									if (byCustomer)
									{
										// The model copies the lot key with WH_ID cleared and the
										// wave set; rns turns it into a predicate that is matched
										// against the wave's DistributeCustomers.
										model = WmsAutoMapper.Mapper.Map<lot_attribute, distribute_customer>(lotGroup.Key);
										model.WH_ID = null;
										model.WAVE_ID = waveid;
										rns.Build(model);
										distributeCustomer = shippingWaveService.DistributeCustomers.FirstOrDefault(rns.GetExpression().Compile());
										// Starts the distribution from the customer stored for
										// this lot key, or from null when none exists yet.
										invDistributeService.SetLastDistrbuteCustomer((distributeCustomer != null ? distributeCustomer.CUSTOMER_ID : null));
									}
									List<shipping_pick_detail> shippingPickDetails = invDistributeService.Confirm(vinventories, (
										from w in shippingOrders
										where orderIds.Contains(w.SHIPPING_ORDER_ID)
										select w).ToList<shipping_order>(), (
										from w in shippingOrderDetails
										where orderIds.Contains(w.SHIPPING_ORDER_ID)
										select w).ToList<shipping_order_detail>());
									// After Confirm, the last customer reported by the service is
									// saved, inserting a new record if no match was found for this
									// key.
									if (byCustomer && !string.IsNullOrEmpty(invDistributeService.LastDistrbuteCustomerId))
									{
										// Errors while saving the customer record are only logged,
										// and the group still commits.
										try
										{
											if (distributeCustomer == null)
											{
												distributeCustomer = model;
												distributeCustomer.GUID = CommonMethod.GenerateGUID();
												crudRepositoryBase.Insert<distribute_customer>(distributeCustomer);
											}
											distributeCustomer.CUSTOMER_ID = invDistributeService.LastDistrbuteCustomerId;
											AutoFillModelData<distribute_customer>(distributeCustomer);
										}
										catch (Exception exception)
										{
											LogEx.LogError(C.R("WebApiService_000220,") + exception.Message + C.R(",WebApiService_000223:") + exception.StackTrace);
										}
									}
									// Unit of work changes are flushed first so that they land
									// inside the open transaction before it commits.
									unitOfWork.Commit(true);
									dbContextTransaction.Commit();
									syncResults.Add(new DTO.Other.SyncResult()
									{
										IS_OK = "Y"
									});
									// A group can yield both "Y" and "M": the extra "M" is added
									// when any pick detail's LOC is not "STAGE".
									if (shippingPickDetails.Any<shipping_pick_detail>((shipping_pick_detail w) => w.LOC != "STAGE"))
									{
										syncResults.Add(new DTO.Other.SyncResult()
										{
											IS_OK = "M",
											ERROR_MSG = C.R("WebApiService_000225")
										});
									}
								}
							}
							catch (Exception groupException)
							{
								// Reset drops the unit of work's pending changes so the next group
								// does not carry them forward.
								unitOfWork.Reset();
								dbContextTransaction.Rollback();
								syncResults.Add(new DTO.Other.SyncResult()
								{
									IS_OK = "N",
									ERROR_MSG = groupException.Message
								});
							}
						}
					}
				}
				catch (Exception outerException)
				{
					syncResults.Add(new DTO.Other.SyncResult()
					{
						IS_OK = "N",
						ERROR_MSG = outerException.Message
					});
				}
			}
			// The list is empty when no group reached commit or failure, for example when details
			// is empty.
			return syncResults;
		}
	}
}
