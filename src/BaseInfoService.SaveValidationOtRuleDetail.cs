/*
 * Saves one validation rule detail line and, when given, replaces its order and SKU filter rows
 * with rows parsed from JSON. The detail is looked up by rule ID and line ID, then updated if
 * found or inserted if not. Each non-empty filter string deletes that line's existing filter rows,
 * deserializes into a list of ConstraintSetValue, and builds new rows numbered from 1. All work
 * ends in a single Commit on the resolved unit of work, followed by clearing the cached copies of
 * all three entity types.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using Autofac; 
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.COR;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Enums;
using SCM.Contract.Configration;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Tools;
using Quantum.Applications;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Base;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
		/// <summary>
		/// A null or empty filter string leaves that line's existing filter rows untouched, but an
		/// empty JSON array such as "[]" is non-empty text, so it deletes the existing rows and
		/// adds none.
		/// </summary>
		public void SaveValidationOtRuleDetail(ValidationOtRuleDetailEditDTO DetailDto, string orderfilter, string skufilter)
		{
			var cache = CacheManager.GetCache();
			var warehouse = CommonHelper.GetWarehouseFromSession();
			var unitOfwork = UnityTool.GetUnityContainer();
			var ruleDeatilRepository = unitOfwork.Resolve<CrudRepository<validation_ot_rule_detail>>();
			var orderFilterRepository = unitOfwork.Resolve<CrudRepository<validation_ot_rule_o_filter>>();
			var SkuFilterRepository = unitOfwork.Resolve<CrudRepository<validation_ot_rule_sku_filter>>();
			var Context = unitOfwork.Resolve<UnitOfWork<scmwmsContext>>();
			// The composite key of rule ID and line ID decides whether the detail is updated or
			// inserted.
			var _DetailModel = ruleDeatilRepository.GetByID(DetailDto.VALIDATION_OT_RULE_ID, DetailDto.LINE_ID);
			if (_DetailModel != null)
			{
				// Mapping onto the loaded entity keeps its key, and AutoFillModelData runs before
				// Update so the filled values are saved too.
				WmsAutoMapper.Mapper.Map(DetailDto, _DetailModel);
				AutoFillModelData(_DetailModel);
				ruleDeatilRepository.Update(_DetailModel);
			}
			else
			{
				_DetailModel = new validation_ot_rule_detail();
				WmsAutoMapper.Mapper.Map(DetailDto, _DetailModel);
				AutoFillModelData(_DetailModel);
				ruleDeatilRepository.Insert(_DetailModel);
			}

			var user = UserContext.GetLoginUser();
			if (!string.IsNullOrEmpty(orderfilter))
			{
				// Deleting first makes the JSON list replace the whole filter set for this rule
				// line rather than merge with it.
				orderFilterRepository.Delete(d => d.VALIDATION_OT_RULE_ID == DetailDto.VALIDATION_OT_RULE_ID && d.LINE_ID == (decimal)DetailDto.LINE_ID);
				var OrderConstraintSetValueList = JsonConvert.DeserializeObject<List<SCM.WMS7.DTO.Other.ConstraintSetValue>>(orderfilter);
				if (OrderConstraintSetValueList != null && OrderConstraintSetValueList.Count > 0)
				{
					List<validation_ot_rule_o_filter> children = new List<validation_ot_rule_o_filter>();
					// SEQ_NO follows the position in the JSON list, starting at 1, so three
					// entries get 1, 2 and 3.
					var index = 1;
					foreach (var item in OrderConstraintSetValueList)
					{
						var _newItem = new validation_ot_rule_o_filter();
						// When the session holds no warehouse, WH_ID becomes an empty string
						// instead of null.
						_newItem.WH_ID = warehouse == null ? string.Empty : warehouse.WH_GID;
						// The "N" format gives 32 hex digits with no hyphens.
						_newItem.GUID = Guid.NewGuid().ToString("N");
						_newItem.VALIDATION_OT_RULE_ID = DetailDto.VALIDATION_OT_RULE_ID;
						_newItem.LINE_ID = DetailDto.LINE_ID;
						_newItem.SEQ_NO = index;
						_newItem.OPERATOR = item.op;
						_newItem.FILTER_TABLE = item.tableValueSC;
						_newItem.FILTER_FIELD = item.filedValue;
						_newItem.GROUP = item.group;
						_newItem.LOGIC = item.logic;
						_newItem.FILTER_VALUE = item.val;
						AutoFillModelData(_newItem);
						// ConvertNULL runs after AutoFillModelData, so it also sees the values
						// that call filled in.
						CommonMethod.ConvertNULL(_newItem, true);
						children.Add(_newItem);
						index++;
					}
					// The rows are added to the context in one batch and are written only at
					// Commit.
					Context.DataContext.validation_ot_rule_order_filter.AddRange(children);
				}
			} 
			if (!string.IsNullOrEmpty(skufilter))
			{
				// The SKU filters follow the same delete-then-rebuild steps as the order filters,
				// with their own sequence starting again at 1.
				SkuFilterRepository.Delete(d => d.VALIDATION_OT_RULE_ID == DetailDto.VALIDATION_OT_RULE_ID && d.LINE_ID == (decimal)DetailDto.LINE_ID);
				var SKUConstraintSetValueList = JsonConvert.DeserializeObject<List<SCM.WMS7.DTO.Other.ConstraintSetValue>>(skufilter);
				if (SKUConstraintSetValueList != null && SKUConstraintSetValueList.Count > 0)
				{
					List<validation_ot_rule_sku_filter> children = new List<validation_ot_rule_sku_filter>();
					var index = 1;
					foreach (var item in SKUConstraintSetValueList)
					{
						var _newItem = new validation_ot_rule_sku_filter();
						_newItem.WH_ID = warehouse == null ? string.Empty : warehouse.WH_GID;
						_newItem.GUID = Guid.NewGuid().ToString("N");
						_newItem.VALIDATION_OT_RULE_ID = DetailDto.VALIDATION_OT_RULE_ID;
						_newItem.LINE_ID = DetailDto.LINE_ID;
						_newItem.SEQ_NO = index;
						_newItem.OPERATOR = item.op;
						_newItem.FILTER_TABLE = item.tableValueSC;
						_newItem.FILTER_FIELD = item.filedValue;
						_newItem.GROUP = item.group;
						_newItem.LOGIC = item.logic;
						_newItem.FILTER_VALUE = item.val;
						AutoFillModelData(_newItem);
						CommonMethod.ConvertNULL(_newItem, true);
						children.Add(_newItem);
						index++;

					}
					Context.DataContext.validation_ot_rule_sku_filter.AddRange(children);
				}
			}
			// Commit comes after all inserts, updates and deletes are staged.
			Context.Commit();
			// If Commit throws, the caches are not cleared.
			CacheMethod.ClearCache<validation_ot_rule_detail>();
			CacheMethod.ClearCache<validation_ot_rule_o_filter>();
			CacheMethod.ClearCache<validation_ot_rule_sku_filter>();
		}
	}
}
