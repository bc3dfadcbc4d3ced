/*
 * Matches one billing record of type T against billed inventory history rows and marks both sides
 * when a match is found. Init loads the record by id into _entity, and every later step reads it
 * through lazily cached PropertyInfo lookups. Execute calls Match, which selects history rows by
 * billing day, charge object and creation time, then narrows them by the rate's filter rules. If
 * any row remains, the subclass writes the record's key into those rows and sets the record's flag
 * field, and both changes are committed together. The two QueryModel properties are built once per
 * instance, and their single condition value is overwritten before each update.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
	public abstract partial class MatchInvHistoryBaseProcess<T> : IMatchInvHistory where T : class, new()
	{
		protected Quantum.Framework.IWmsWorkContext _unity;
		/// <summary>
		/// 仓储操作
		/// </summary>
		protected CrudRepositoryBase _repo;
		/// <summary>
		/// 工作单元操作
		/// </summary>
		protected UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

		/// <summary>
		/// The repository and unit-of-work wrapper come from the work context, so subclasses queue
		/// their batch updates on the same wrapper that Execute commits.
		/// </summary>
		protected MatchInvHistoryBaseProcess(Quantum.Framework.IWmsWorkContext unity)
		{
			_unity = unity;
			_repo = unity.Resolve<CrudRepositoryBase>();
			_unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
		}
		/// <summary>
		/// 需要验证的订单
		/// </summary>
		protected T _entity;

		/// <summary>
		/// 主键字段
		/// </summary>
		protected abstract string PrimaryKey { get; }
		/// <summary>
		/// 命中标记字段
		/// </summary>
		protected abstract string FlagField { get; }

		public abstract string ProveType { get; }

		private PropertyInfo _primaryKeyProp;
		/// <summary>
		/// 主键字段允许C#属性
		/// </summary>
		protected PropertyInfo PrimaryKeyProp
		{
			get
			{
				// The lookup runs only on first access; PrimaryKey comes from the subclass, for
				// example PAYABLE_ID for billing_payable.
				if (_primaryKeyProp == null)
				{
                    _primaryKeyProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), PrimaryKey);
				}

				return _primaryKeyProp;
			}
		}

        /// <summary>
        /// 目标属性 计费对象类型
        /// </summary>
        private PropertyInfo _contractTypeProp;
        /// <summary>
        /// GetExpression compares this CONTRACT_TYPE_SC value with the BillObjectType constants to
        /// choose which history column to match.
        /// </summary>
        private PropertyInfo contractTypeProp
        {
            get
            {
                if (_contractTypeProp == null)
                {
                    _contractTypeProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "CONTRACT_TYPE_SC");
                }

                return _contractTypeProp;
            }
        }

        /// <summary>
        /// 需要验证的订单的财务对象实际值
        /// <para>根据不同的计费对象类型，值为：客户/供应商(字符串)/承运商(字符串)/主体(字符串)/货主(字符串)/Null</para>
        /// </summary>
        private PropertyInfo _chargeObjectProp;
        /// <summary>
        /// This is the id compared with that chosen column, for example a customer id when the type
        /// is Customer.
        /// </summary>
        private PropertyInfo chargeObjectProp
        {
            get
            {
                if (_chargeObjectProp == null)
                {
                    _chargeObjectProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "CHARGE_OBJECT_ID");
                }

                return _chargeObjectProp;
            }
        }

        /// <summary>
        /// 处理订单Id
        /// </summary>
        private PropertyInfo _billingOrderIdProp;
        private PropertyInfo billingOrderIdProp
        {
            get
            {
                if (_billingOrderIdProp == null)
                {
                    _billingOrderIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "BILLING_ORDER_ID");
                }

                return _billingOrderIdProp;
            }
        }

        /// <summary>
        /// 创建日期
        /// </summary>
        private PropertyInfo _createdDateProp;
        private PropertyInfo CreatedDateProp
        {
            get
            {
                if (_createdDateProp == null)
                {
                    _createdDateProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "CREATED_DATE");
                }

                return _createdDateProp;
            }
        }
    
        /// <summary>
        /// Each read returns a new item that excludes records whose flag field is already Y, the
        /// value UpdateFlag writes. A record that matched once is therefore left out of later
        /// searches that add this item.
        /// </summary>
        public ConditionItem FilterConditionItem
		{
			get
			{
				return new ConditionItem()
				{
					Field = FlagField,
					Method = QueryMethod.NotEqual,
					Value = "Y"
				};
			}
		}

		private QueryModel _updateFlagQueryModel;

		/// <summary>
		/// The key is read from _entity on every call, so Init must have run first.
		/// </summary>
		private string PrimaryValue { get => Convert.ToString(PrimaryKeyProp.GetValue(_entity)); }

        protected QueryModel UpdateFlagQueryModel
        {
            get
            {
                if (_updateFlagQueryModel == null)
                {
                    // UpdateFlag overwrites this blank value with the current key before each
                    // batch update.
                    _updateFlagQueryModel = new QueryModel()
					{
						Items = new List<ConditionItem>()
						{
							new ConditionItem(PrimaryKey,QueryMethod.Equal,"")
						}
					};
                }
				return _updateFlagQueryModel;
            }
        }


        private QueryModel _updateUdfQueryModel;
		/// <summary>
		/// 更新关联众的流水单字段的查询条件
		/// </summary>
        protected QueryModel UpdateUdfQueryModel
        {
            get
            {
                if (_updateUdfQueryModel == null)
                {
                    // UpdateInvHistoryUdf overwrites this GUID value once per history row and
                    // reuses the same model for every row.
                    _updateUdfQueryModel = new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem("GUID",QueryMethod.Equal,""),
                        }
                    };
                }
                return _updateUdfQueryModel;
            }
        }

        public void Init(string id)
		{
			_entity = _repo.GetByID<T>(id);
		}

		/// <summary>
		/// Appends the record's key to a comma list and caps the list. With key D: null or blank
		/// gives D; "A,B" gives "A,B,D"; "A,B" with key A stays "A,B"; "A,B,C" gives "A,B,C,..."
		/// because four entries exceed the cap. Once "..." is present, further keys are cut off the
		/// same way.
		/// </summary>
		protected string GeneratesNewRecord(string value)
		{
			if(string.IsNullOrWhiteSpace(value))
			{
				return SplitRecord(PrimaryValue);
			}

			var list = value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
			list.Add(PrimaryValue);
			return SplitRecord(string.Join(',', list.Distinct())); 
		}

		private string SplitRecord(string value)
		{
			var list = value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
			// Keeps the first three entries and adds "..." to show that more were dropped, so a
			// result holds at most four items.
			if (list.Count > 3)
			{
				list = list.GetRange(0, 3);
				list.Add("...");
			}

			return string.Join(',', list.Distinct());
		}


		/// <summary>
		/// 1. 匹配计费查询匹配订单成功的流水单(不执行保存)
		/// 2. 更新流水单(不执行保存)
		/// 3. 更新计费/应付订单明细(不执行保存)
		/// </summary>
		#region 计费查询匹配接口实现
		public void Execute()
		{
			// With no matching rows, nothing is written and nothing is committed.
			List<inventory_history> wmsInvHistoryList = Match();
			if (StringHelper.IsEmpty(wmsInvHistoryList))
			{
				return;
			}
						
			//命中订单号写入到流水单证检验标记字段
			UpdateInvHistoryUdf(wmsInvHistoryList);
			//已计费应付/应收订单明细命中标记已校验
			UpdateFlag();

			//提交事物
			_unitOfWorkWrap.ResetCommit();
			// The UDF updates and the flag update queued above are committed together here.
			_unitOfWorkWrap.Commit();
		}

		/// <summary>
		/// Adds the already-verified filter to the caller's condition list; subclasses override
		/// this to remove other conditions first.
		/// </summary>
		public virtual void AddConditionItem(List<ConditionItem> items)
        {
			items.Add(FilterConditionItem);
        }

		/// <summary>
		/// 需要更新的流水单的udf字段
		/// </summary>
		/// <param name="invHistorys"></param>
		protected abstract void UpdateInvHistoryUdf(List<inventory_history> invHistorys);

		/// <summary>
		/// 更新当前订单验证标记
		/// </summary>
		protected abstract void UpdateFlag();

		#endregion

		#region 匹配逻辑(验证计费订单是否命中)		

		/// <summary>
		/// 构建流水单动态查询字段(操作相关流水单)
		/// </summary>
		/// <returns></returns>
		protected Expression<Func<inventory_history, bool>> GetExpression()
		{
			//判断计费对象类型(客户,供应商,承运商,主体)
			string type = Convert.ToString(contractTypeProp.GetValue(_entity));
			//取出当前查询需要验证的流水计费账单的对象：客户/供应商/承运商/公司地址编码
			string chargeObject = Convert.ToString(chargeObjectProp.GetValue(_entity));			

			// Customer, Vendor, Carrier, Entity and Owner each map to their own history column,
			// and all are compared with the same charge object value.
			if (type == BillObjectType.Customer)
			{
				return x => x.CUSTOMER_ID == chargeObject;
			}
			else if (type == BillObjectType.Vendor)
			{
				return x => x.VENDOR_ID == chargeObject;
			}
			else if (type == BillObjectType.Carrier)
			{
				return x => x.CARRIER_ID == chargeObject;
			}
			else if (type == BillObjectType.Entity)
			{
				return x => x.BILLING_ENTITY_ID == chargeObject;
			}
			else if (type == BillObjectType.Owner)
			{
				return x => x.OWNER_ID == chargeObject;
			}

			// Any other contract type produces no expression.
			return null;
		}

		/// <summary>
		/// 动态拼接匹配条件语句
		/// <para>1.参数1：拼接app端定义TYPE和EXPRESSION规则的操作符</para>
		/// <para>2.参数2：拼接运算公式区域指定字段和操作符，值的规则</para>
		/// </summary>
		/// <param name="orderfilterList"></param>
		/// <param name="datafilterList"></param>
		/// <returns></returns>
		protected string GenerateConstraint(List<billing_rate_filter> orderfilterList, List<billing_rate_data_filter> datafilterList)
		{
			// Order filters and data filters are merged into one rule list. Each rule keeps its
			// GROUP, LOGIC, OPERATOR and value, with LINE_ID as SortId, and QtRuleSet turns the
			// list into a single where string.
			List<RuleSetValue> ruleValue = new List<RuleSetValue>();
			//取出所有定义的运算公式字段
			if (!StringHelper.IsEmpty(orderfilterList))
			{
				ruleValue.AddRange(orderfilterList.Select(ruleItem => new RuleSetValue()
				{
					FiledValue = ruleItem.FILTER_FIELD,
					Group = ruleItem.GROUP,
					Logic = ruleItem.LOGIC,
					Op = ruleItem.OPERATOR,
					Val = ruleItem.FILTER_VALUE,
					SortId = DataConver.GetInt(ruleItem.LINE_ID)
				}).ToList());
			}

			//取出所有定义的条件过滤字段
			if (!StringHelper.IsEmpty(datafilterList))
			{
				ruleValue.AddRange(datafilterList.Select(ruleItem => new RuleSetValue()
				{
					FiledValue = ruleItem.FILTER_FIELD,
					Group = ruleItem.GROUP,
					Logic = ruleItem.LOGIC,
					Op = ruleItem.OPERATOR,
					Val = ruleItem.FILTER_VALUE,
					SortId = DataConver.GetInt(ruleItem.LINE_ID)
				}).ToList());
			}

			return QtRuleSet.BuildSqlWhereByRule(ruleValue).ToString();
		}


		/// <summary>
		/// 命中匹配条件的流水单
		/// </summary>
		/// <returns></returns>
		protected List<inventory_history> Match()
		{	
			//业务订单Id
			string billingOrderIdValue = Convert.ToString(billingOrderIdProp.GetValue(_entity));
			//本条订单创建日期(只验证小于本单时间的订单)
			DateTime createdDateValue = Convert.ToDateTime(CreatedDateProp.GetValue(_entity));
			//取出订单日和订单相关的客户,已计费,存储类流水账单记录
			var invHistoryList = _repo.GetQueryableByQuery<inventory_history>(x => x.IS_BILLING == BoolString.Y && 
			x.INV_DAY == billingOrderIdValue && x.CREATED_DATE < createdDateValue).Where(GetExpression()).ToList();

			// Candidate rows must be billed (IS_BILLING Y), have INV_DAY equal to the record's
			// BILLING_ORDER_ID, be created before the record and match its charge object. If there
			// are none, the rate lookups below are skipped.
			if (StringHelper.IsEmpty(invHistoryList))
			{
				return invHistoryList;
			}
			//取出应收明细关联的rateId
			//根据匹配计费明细的主键PrimaryValue取应收明细

			var rateId = _repo.GetQueryableByQuery<billing_receivable_detail>(x => x.RECEIVABLE_ID == PrimaryValue).Select(x => x.RATE_ID).FirstOrDefault();
			// The rate id comes from the first receivable detail whose RECEIVABLE_ID equals the
			// record key; without one, the rows are returned unfiltered.
			if(string.IsNullOrEmpty(rateId))
            {
				return invHistoryList;
            }

			var orderfilterList = _repo.GetQueryableByQuery<billing_rate_filter>(x => x.RATE_ID == rateId).ToList();
			var datafilterList = _repo.GetQueryableByQuery<billing_rate_data_filter>(x => x.RATE_ID == rateId).ToList();
			// A rate with no filter rows of either kind also leaves every row matched; otherwise
			// the generated where string is applied to the in-memory list.
			if (StringHelper.IsEmpty(orderfilterList) && StringHelper.IsEmpty(datafilterList))
			{
				return invHistoryList;
			}
			//执行where 条件，筛选能匹配的计费流水账单  
			//示例://姓名=张三或(姓名=张三并且村名=张三庄)
			return invHistoryList.Where(GenerateConstraint(orderfilterList, datafilterList)).ToList();
		}
		#endregion
	}
}
