/*
 * Builds constraint-table metadata for billing rate rules, and computes charges for an assembly
 * order. The two constraint methods turn a price method's business type and value table into named
 * tables of fields: DDLHelper reads each table's columns and types, and the caller gets a list of
 * the tables that resolve. BuildAssemblyOrderCharge takes a named lock and opens a transaction. A
 * factory then yields parameter sets; for each set, the method finds matching rates, groups them
 * by contract, resolves a bill date, filters by the rule's validity window and calls
 * CalculationBillCharge. On success it marks the order billed and commits, and it releases the
 * transaction and then the lock in finally blocks.
 */
using FunctionStatusProxyService;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.MobileTodo;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonTool;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Expression;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.UIUrl;
using Quantum.FrameWorkCore.WorkContextExt;
using SCM.Common.DTO.Top10;
using SCM.Contract.Common;
using SCM.Contract.Mobile.Service;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.WMS7.IService.Common;
using SCM.Contract.WMS7.IService.Inv;
using SCM.Contract.WMS7.IService.InvEx;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Edit;
using SCM.RoleManage.DTO.Sys;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CommonDTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.InvEx;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PRC;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RefCode;
using SCM.WMS7.DTO.Sys;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.WMS;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Filters;
using SCM.WMS7.Service.Common.Pipelines.SendMessages;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Procedure;
using SCM.WMS7.Service.Reflection;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Extention;
using SCM.WMS7.Service.Tools.IO;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.WMS.BaseInfo;
using SCM.WMS7.Service.WMS.BaseInfo.Channel;
using SCM.WMS7.Service.WMS.BaseInfo.VasBarCode;
using SCM.WMS7.Service.WMS.Common;
using SCM.WMS7.Service.WMS.Inv;
using SCM.WMS7.Service.WMS.InvEx;
using SCM.WMS7.Service.WMS.PRC;
using SCM.WMS7.Service.WMS.Print;
using SCM.WMS7.Service.WMS.RefCode;
using SCM.WMS7.Service.WMS.WH;
using SCM.WMS7.Service.ZIN;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 计费服务
	/// </summary>
	public partial class BillingService : BaseService, SCM.WMS7.Service.Common.ApplicationService.IAppService
	{
		#region 获取费率规则约束表格

		/// <summary>
		/// 获取费率规则约束表格
		/// </summary>
		/// <param name="billingPriceMethod">费率明细表对象</param>
		/// <returns>约束表格集合</returns>
		public List<BillingRateConstraintTable> GetBillingPriceRateConstraintTable(BillingPriceMethodEditDTO billingPriceMethod)
		{
			// Never returns null: the list stays empty when the input is null or when neither the
			// business type nor the value table resolves to a table.
			List<BillingRateConstraintTable> cList = new List<BillingRateConstraintTable>();

			if (billingPriceMethod != null)
			{
				if (!string.IsNullOrWhiteSpace(billingPriceMethod.BILLING_BUSINESS_TYPE_SC))
				{
					ConstraintTable outboundTable = new ConstraintTable();

					// Upper-casing makes the match case-insensitive, so "Inbound" maps to
					// ReceiptEditDTO; an unknown type leaves TableName unset and no business-rate
					// table is added.
					switch (billingPriceMethod.BILLING_BUSINESS_TYPE_SC.ToUpper())
					{
						case "INBOUND":
							outboundTable.TableName = "ReceiptEditDTO";
							outboundTable.TableDescription=C.R("ContractRateController_000101");
							break;
						case "OUTBOUND":
							outboundTable.TableName = "ShippingOrderEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000102");
							break;
						case "MOVEMENT":
							outboundTable.TableName = "InvMoveEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000103");
							break;
						case "TRANSFER":
							outboundTable.TableName = "InvTransferEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000104");
							break;
						case "OTRANSFER":
							outboundTable.TableName = "InvOtransferEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000105");
							break;
						case "RENTAL":
							outboundTable.TableName = "BillingRentEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000106");
							break;
						case "VAS":
							outboundTable.TableName = "VasChargeEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000107");
							break;
						case "STORAGE":
							outboundTable.TableName = "InventoryHistoryQueryDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000108");
							break;
						case "INVCOUNT":
							outboundTable.TableName = "InvCountEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000109");
							break;
						case "LOADORDER":
							outboundTable.TableName = "LoadOrderEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000110");
							break;
						case "ASSEMBLYORDER"://组装拆卸
							outboundTable.TableName = "AssemblyOrderEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000111");
							break;
						case "DISASSEMBLYORDER"://组装拆卸
							outboundTable.TableName = "DisassemblyOrderEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000112");
							break;
						case "VASORDER":
							outboundTable.TableName = "VasOrderEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000113");
							break;
						case "OGREPORT":
							outboundTable.TableName = "OgReportEditDTO";
							outboundTable.TableDescription = C.R("ContractRateController_000114");
							break;
					}

					//业务类型
					if (!string.IsNullOrWhiteSpace(outboundTable.TableName))
					{
						// Column keys and display names come from the edit DTO named above.
						// FieldType is resolved by matching each key against that DTO's property
						// list.
						Dictionary<string, string> columnAndNameDict = DDLHelper.GetTableColumnByEditDTO(outboundTable.TableName, false, "WH_ID", "FROM_WH_GID");
						List<PropertyInfo> dtoProperties = DDLHelper.GetDtoColumns(outboundTable.TableName);
						var columnFields = columnAndNameDict.Select(n => new ConstraintField() { FieldValue = n.Key, FieldName = n.Value, FieldType = DDLHelper.GetFieldType(n.Key, dtoProperties).ToString() });
						outboundTable.Columns = columnFields.ToList();
						cList.Add(new BillingRateConstraintTable() { ConstraintType = BillingRateConstraintType.BillingRate, Table = outboundTable });
					}
				}

				// Checked separately from the business type, so both tables can be returned, the
				// business-rate table first and the result-value table second.
				if (!string.IsNullOrWhiteSpace(billingPriceMethod.VALUE_TABLE))
				{
					//费率取值对象
					billing_table tableNameInfo = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>().GetByQuery<billing_table>(x => x.VALUE_TABLE == billingPriceMethod.VALUE_TABLE).FirstOrDefault();
					// When no billing_table row has this VALUE_TABLE, no result-value table is
					// added.
					if (tableNameInfo != null)
					{
						// Any login language other than ZH-CN or ZH-TW, compared
						// case-insensitively, takes the English table name; those two take
						// TABLE_NAME.
						string lang = this.LoginUser.LANG;
						ConstraintTable valueTable = new ConstraintTable()
						{
							TableName = tableNameInfo.VALUE_TABLE,
							TableDescription = (lang.ToUpper() != "ZH-CN" && lang.ToUpper() != "ZH-TW") ? tableNameInfo.TABLE_NAME_EN : tableNameInfo.TABLE_NAME
						};
						List<PropertyInfo> tableFileds = DDLHelper.GetTableColumns(billingPriceMethod.VALUE_TABLE);
						// Field types are looked up in the same property list the fields come
						// from.
						var valueFields = tableFileds.Select(x => new ConstraintField() { FieldValue = x.Name, FieldName = x.Name.R(), FieldType = DDLHelper.GetFieldType(x.Name, tableFileds).ToString() });
						valueTable.Columns = valueFields.ToList();
						cList.Add(new BillingRateConstraintTable() { ConstraintType = BillingRateConstraintType.ResultValueSelect, Table = valueTable });
					}
				}
			}

			return cList;
		}

		/// <summary>
		/// 获取费率项约束表格
		/// </summary>
		/// <param name="billingPriceMethod">费率明细表对象</param>
		/// <returns>约束表格</returns>
		public ConstraintTable GetBillingRateDetailConstraintTable(BillingPriceMethodEditDTO billingPriceMethod)
		{
			// Stays null when RATE_CONSTRAINT_FIELD is empty, so callers must handle a null table.
			ConstraintTable detailTable = null;

			if (!string.IsNullOrEmpty(billingPriceMethod.RATE_CONSTRAINT_FIELD))
			{
				// A value such as "SKU,QTY" gives two columns in that order; entries are not
				// trimmed, so surrounding spaces reach the field lookup.
				string[] constraintFields = billingPriceMethod.RATE_CONSTRAINT_FIELD.Split(',');
				var fieldProps = DDLHelper.GetTableColumns(billingPriceMethod.VALUE_TABLE);
				detailTable = new ConstraintTable()
				{
					TableName = billingPriceMethod.VALUE_TABLE,
					TableDescription = billingPriceMethod.VALUE_TABLE.R(),
					Columns = constraintFields.Select(n => new ConstraintField() { FieldValue = n, FieldName = n.R(), FieldType = DDLHelper.GetFieldType(n, fieldProps).ToString() }).ToList()
				};
			}
			return detailTable;
		}

		#endregion 获取费率约束表格

		#region 组装拆卸计费

		/// <summary>
		/// 创建账单-组装计费
		/// </summary>
		public string BuildAssemblyOrderCharge(IWmsWorkContext unity, AssemblyOrderEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
		{
			// With no context supplied, the global container serves every later Resolve call.
			if (unity == null)
			{
				unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
			}

			// Calls for the same assembly order share a lock key. With no ASSEMBLY_ID, a fresh
			// GUID makes the key unique, so such calls never wait on each other.
			QuantumLockManagerProxy bQueryLock = QuantumLockManagerProxy.GetQuantumLockManager("BillingAssemblyOrderCharge", string.IsNullOrEmpty(editDTO.ASSEMBLY_ID) ? Guid.NewGuid().ToString("N") : editDTO.ASSEMBLY_ID);
			try
			{
				// The lock is scoped to the context's warehouse GID, which must be set before Lock
				// is called.
				bQueryLock.SetWhId(WMS7.Service.Common.CommonMethod.GetWhGid(unity));
				bQueryLock.Lock();

				// Default objects let the charge calculation append lines without null checks.
				if (bcParam == null)
				{
					bcParam = new BillingChargeParameters();
				}

				if (bcParam.bCharge == null)
				{
					bcParam.bCharge = new BillingCharge();
				}

				if (bcParam.bCharge.BillingChargeLines == null)
				{
					bcParam.bCharge.BillingChargeLines = new List<BillingChargeLine>();
				}

				var dc = unity.Resolve<UnitOfWork<scmwmsContext>>();
				var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
				assembly_order ag = null;

				//手工创建时，组装单已被计费检查
				if (string.IsNullOrEmpty(bcParam.InReceivableId)
					&& !string.IsNullOrEmpty(editDTO.ASSEMBLY_ID))
				{
					// Runs only when no InReceivableId is given, and throws if the order is
					// already billed. The loaded entity is kept so it can be flagged billed at the
					// end.
					ag = crudRepositoryBase.GetByID<assembly_order>(editDTO.ASSEMBLY_ID);
					if (ag != null && ag.IS_BILLING == "Y")
					{
						throw new BusinessException("BillingService_000063".R());
					}
				}

				// Collects a trace of matched rates and calculations; it is the return value on
				// success.
				StringBuilder strLog = new StringBuilder();
				List<string> contractIds = new List<string>();

				var invUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
				using (IDbContextTransaction transaction = invUnitOfWork.DataContext.Database.BeginTransaction())
				{
					try
					{
						// Maps "TypeSC,ObjectId" to every matched RATE_ID across parameter sets;
						// it is read only by the debug log below.
						Dictionary<string, List<string>> keyValAbouutIds = new Dictionary<string, List<string>>();
						// Initialize must run before Build so that the parameter sets are derived
						// from this order.
						var bcaf = BillingChargeParaBuildFactory.CreateInstance("AssemblyOrder");
						bcaf.Initialize(editDTO);
						var paraList = bcaf.Build(bcParam);
						foreach (var para in paraList)
						{
							// Passing true and bcParam lets the rate query see the caller's
							// parameters; a null or empty result skips the set.
							var rateChargeViewList = GetRateByQueryString<AssemblyOrderEditDTO>(unity, para.RateType, editDTO, true, bcParam);
							if (rateChargeViewList != null && rateChargeViewList.Count > 0)
							{
								// Reassigned for each parameter set, so it holds only the
								// contracts of the current set's rates.
								contractIds = rateChargeViewList.Select(q => q.CONTRACT_ID).Distinct().ToList();
								strLog.AppendLine($"{bcaf.PrimaryField.R()}:{bcaf.PrimaryValue},{"BillingService_000064".R()}{para.RateType.TypeSC.R()}[{para.RateType.ObjectId}]{"BillingService_000065".R()}{contractIds.Count}{"BillingService_000066".R()}{"BaseInfoService_000303".R()}.");

								foreach (var contractId in contractIds)
								{
									var priceMethod = para.PriceMethod;
									// With no bill date yet, GetPaymentID fills the price method,
									// passed by ref so it may be replaced, including
									// BILL_DATE_FIELD; that property is then read from the order
									// by reflection.
									if (string.IsNullOrEmpty(priceMethod.BILL_DATE))
									{
										GetPaymentID(unity, priceMethod.TypeSC, priceMethod.ObjectId, para.RateType.BusinessType, ref priceMethod, contractId);

										var billDateProperty = typeof(AssemblyOrderEditDTO).GetPropertyInfosFromCache().FirstOrDefault(f => f.Name == priceMethod.BILL_DATE_FIELD);
										if (billDateProperty != null)
										{
											object billDtaeObject = billDateProperty.GetValue(editDTO, null);
											if (billDateProperty.PropertyType == typeof(DateTime)
												|| billDateProperty.PropertyType == typeof(DateTime?))
											{
												// Only a non-null DateTime other than MinValue sets
												// BILL_DATE; otherwise it stays empty and the
												// validity-window check below is skipped.
												if (billDtaeObject != null && (DateTime?)billDtaeObject != DateTime.MinValue)
												{
													priceMethod.BILL_DATE = ((DateTime)billDtaeObject).ToString("yyyy-MM-dd HH:mm:ss");
												}
											}
										}
									}
									// Only this contract's rates go to the calculation.
									var rateChargeList = rateChargeViewList.Where(q => q.CONTRACT_ID == contractId).ToList();

									if (!string.IsNullOrEmpty(priceMethod.BILL_DATE) && rateChargeList.Count > 0)
									{
										//计费日期在生效、失效日期之间
										var 费率第一个规则 = rateChargeList.FirstOrDefault();
										// The first rule's dates govern the whole contract: a bill
										// date before EFFECTIVE_DATE or after EXPIRATION_DATE
										// skips it. Storage and Rental are exempt, and a null or
										// MinValue bound is ignored.
										if (!new List<string>() { "Storage", "Rental" }.Contains(费率第一个规则.BILLING_BUSINESS_TYPE_SC))
										{
											if (费率第一个规则.EFFECTIVE_DATE != null && 费率第一个规则.EFFECTIVE_DATE != DateTime.MinValue && DateTime.Parse(priceMethod.BILL_DATE) < 费率第一个规则.EFFECTIVE_DATE)
											{
												continue;
											}

											if (费率第一个规则.EXPIRATION_DATE != null && 费率第一个规则.EXPIRATION_DATE != DateTime.MinValue && DateTime.Parse(priceMethod.BILL_DATE) > 费率第一个规则.EXPIRATION_DATE)
											{
												continue;
											}
										}
									}

									// Charge lines accumulate in bcParam.bCharge and trace text in
									// strLog; the same price method object is reused for each
									// later contract in this set.
									CalculationBillCharge(strLog, unity, bcaf.BusinessType, rateChargeList, null, priceMethod, "", bcParam, whconfig);
								}
								// A repeated type/object pair appends its IDs to the existing
								// entry instead of replacing it.
								string keyKeyWords = $"{para.RateType.TypeSC},{para.RateType.ObjectId}";
								if (!keyValAbouutIds.ContainsKey(keyKeyWords))
								{
									keyValAbouutIds.Add(keyKeyWords, rateChargeViewList.Select(n => n.RATE_ID).ToList());
								}
								else
								{
									keyValAbouutIds[keyKeyWords].AddRange(rateChargeViewList.Select(n => n.RATE_ID).ToList());
								}
							}
						}

						//调试计费逻辑
						if (!bcParam.IsBuildRate)
						{
							// When IsBuildRate is false the run is a dry run: it logs the matched
							// rate IDs and the order as JSON, then throws, and the catch rolls
							// back everything calculated.
							strLog.AppendLine("BillingService_000067:".R() + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(keyValAbouutIds));
							strLog.AppendLine("BillingService_000068:".R() + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(editDTO));
							Quantum.FrameWorkCore.Log.LogEx.LogInfo(strLog.ToString());
							throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("BillingService_000069".R());
						}

						// The order is flagged and committed only when it has an ID and was loaded
						// above; when InReceivableId is supplied, ag stays null and neither
						// happens here.
						if (!string.IsNullOrEmpty(editDTO.ASSEMBLY_ID))
						{
							var invCommonMethod = unity.Resolve<InvCommonMethod>();

							//更新组装单状态为【已建账单】
							if (ag != null)
							{
								ag.IS_BILLING = "Y";

								//操作日志
								unity.Resolve<IOperationLogProcessor>().Log(new OperationInfo()
								{
									BussnessId = editDTO.ASSEMBLY_ID,
									OperationModule = OperationModule.ASSEMBLY,
									Operation = Operation.CreateInvoice,
								});

								// Saves the tracked IS_BILLING change before the transaction is
								// committed and messages are sent; reversing the order would
								// commit without the flag.
								dc.Commit(true);

								TranCommitAndSendMessage(unity, transaction);
							}
						}

						// The transaction is disposed in the finally block on this path as well.
						return strLog.ToString();
					}
					catch (Exception ex)
					{
						try
						{
							// Reset drops tracked changes before the rollback. Failures here are
							// only logged at debug level, so the original exception is the one
							// rethrown.
							invUnitOfWork.Reset();
							transaction.Rollback();
						}
						catch (Exception ex1)
						{
							Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex1.Message);
						}

						throw ex;
					}
					finally
					{
						if (transaction != null)
						{
							transaction.Dispose();
						}
					}
				}
			}
			finally
			{
				if (bQueryLock != null)
				{
					// Releases the lock on every path, including the dry-run exception, only after
					// the transaction has been disposed.
					bQueryLock.Dispose();
				}
			}
		}

		#endregion

	}
}
