/*
 * Builds and runs a dynamic search over shipping orders, with shipping_order as the primary table
 * and other tables joined onto it. Init must run first, because the config field stays null until
 * then and every other method reads it. Init always joins shipping_process, then adds the order,
 * detail, SKU and customer tables that TableKind asks for. Search and GetSql replace the sort
 * columns on each call and join any sort table not already known. Both then hand the shared config
 * to RepositoryConditionUtil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;


namespace SCM.WMS7.Service.Common.Repository
{
	public class DynamicWaveTemplateRepository
	{
		/// <summary>
		/// Shared query definition: Init creates it, and the Include methods and sort building add
		/// to it. It persists across Search and GetSql calls.
		/// </summary>
		RepositoryConditionConfig config;
		private CrudRepositoryBase repo;

		public DynamicWaveTemplateRepository(CrudRepositoryBase repo)
		{
			this.repo = repo;
		}

		/// <summary>
		/// Replaces config outright, so any tables included before a second Init call are dropped.
		/// </summary>
		public void Init(TableKind tables)
		{
			var defaultTableDef = new TableDef
			{
				TableName = "shipping_order"
			};

			config = new RepositoryConditionConfig()
			{
				PrimaryTableDef = defaultTableDef, //业务数据表
				SelectFieldRelationTables = new List<FieldRelationTable>
				{
					new FieldRelationTable(){Table = "shipping_order",Field ="SHIPPING_ORDER_ID"},
					new FieldRelationTable(){Table = "shipping_order",Field ="OWNER_ID"},
					new FieldRelationTable(){Table = "shipping_order",Field ="SKU_COUNT"},
					new FieldRelationTable(){Table = "shipping_order",Field ="TOTAL_ORDER_QTY"},
					new FieldRelationTable(){Table = "shipping_process",Field ="IS_ORDER_WAVE"},
					new FieldRelationTable(){Table = "shipping_process",Field ="IS_ORDER_WAVE_AFTER_ALLOCATE"}
				},

			};

			// Always needed because the selected fields include two shipping_process columns; with
			// a null TableKind this is the only join.
			IncludeByOrderId<shipping_process>();
			if (tables != null)
			{
				IncludeOrder(tables.OrderTables.ToArray());//订单其他表
				IncludeDetail(tables.DetailTables.ToArray());
				IncludeSku(tables.SkuTables.ToArray());//商品表
				// Only the count of CustomerTables matters; the listed entries are never used, and
				// customer is always joined through shipping_trade_partner.
				if (tables.CustomerTables.Count > 0)
				{
					IncludeCustomer();
				}
			}


		}

		public void IncludeCustomer()
		{
			// Joins shipping_trade_partner only if it is not already present, so calling
			// IncludeCustomer twice does not add it twice.
			if (config.TableDefs == null || !config.TableDefs.Any(n => n.TableName == "shipping_trade_partner"))
			{
				IncludeByOrderId<shipping_trade_partner>();
			}
			RepositoryConditionUtil.IncludeTable(config, new TableDef()
			{
				TableName = "customer",
				Relations = new List<TableRelation>() { new TableRelation { Field = "CUSTOMER_ID", RelationTableName = "shipping_trade_partner", RelationField = "CUSTOMER_ID" } }
			});
		}

		public void IncludeOrder(params Type[] types)
		{
			foreach (Type type in types)
			{
				IncludeByOrderId(type);
			}
		}

		public void IncludeDetail(params Type[] types)
		{
			// With no detail tables, return before grouping is touched; otherwise grouping is
			// switched on and is never switched off again.
			if (types.Length == 0)
				return;
			foreach (var type in types)
			{
				IncludeByOrderId(type);
			}

			if (!config.IsGroup) config.IsGroup = true;
		}

		public void IncludeSku(params Type[] types)
		{
			foreach (Type type in types)
			{
				IncludeBySkuId(type);
			}
		}

		private void IncludeByOrderId<T>()
		{
			IncludeByOrderId(typeof(T));
		}

		/// <summary>
		/// The join column on the included table is SHIPPING_ORDER_ID, except for shipping_process,
		/// which uses ORDER_ID. For example, shipping_process gives ORDER_ID =
		/// shipping_order.SHIPPING_ORDER_ID. The table name is the CLR type's Name, so the type
		/// must be named exactly like its table.
		/// </summary>
		private void IncludeByOrderId(Type t)
		{
			string field = null;
			if (t == typeof(shipping_process))
			{
				field = "ORDER_ID";
			}

			RepositoryConditionUtil.IncludeTable(config, new TableDef
			{
				TableName = t.Name,
				Relations = new List<TableRelation>
				{
					new TableRelation
					{
						Field = field ?? "SHIPPING_ORDER_ID",
						RelationTableName = config.PrimaryTableDef.TableName,
						RelationField = "SHIPPING_ORDER_ID"
					}
				}
			});
		}

		/// <summary>
		/// SKU tables join through shipping_order_detail, so that table is joined first if missing.
		/// The SKU table is then matched on two columns: OWNER_ID = SKU_OWNER_ID and SKU_ID =
		/// SKU_ID.
		/// </summary>
		private void IncludeBySkuId(Type t)
		{
			if (config.TableDefs == null || !config.TableDefs.Any(n => n.TableName == "shipping_order_detail"))
			{
				IncludeByOrderId<shipping_order_detail>();
			}
			RepositoryConditionUtil.IncludeTable(config, new TableDef()
			{
				TableName = t.Name,
				Relations = new List<TableRelation>()
				{
					new TableRelation { Field = "OWNER_ID", RelationTableName = "shipping_order_detail", RelationField = "SKU_OWNER_ID"},
					new TableRelation { Field = "SKU_ID", RelationTableName = "shipping_order_detail", RelationField = "SKU_ID" }
				}
			});
		}

		/// <summary>
		/// A null orderBy yields an empty sort list. Otherwise each DTO becomes one sort column,
		/// and the distinct table names are checked for joins.
		/// </summary>
		private List<FieldRelationTableSort> BuildOrderBy(List<WaveTemplateRotationDTO> orderBy)
		{
			List<FieldRelationTableSort> sortFieldRelationTables = null;
			if (orderBy != null)
			{
				sortFieldRelationTables = orderBy.Select(n => new FieldRelationTableSort { Table = n.TABLE_NAME, Field = n.FIELD_NAME, Direction = n.SORT_DIRECTION }).ToList();
				OrderByAddTables(sortFieldRelationTables.Select(s => s.Table).Distinct().ToList());
			}

			return sortFieldRelationTables ?? new List<FieldRelationTableSort>();
		}

		/// <summary>
		/// A sort table counts as known if it matches any current table name, alias or relation
		/// target. For example, shipping_order is skipped because shipping_process relates to it.
		/// An unknown table t is appended with t.SHIPPING_ORDER_ID joined to the primary table's
		/// alias, or to its name if no alias is set.
		/// </summary>
		private void OrderByAddTables(List<string> tableNames)
		{
			var nowTables = new List<string>(config.TableDefs.Select(s => s.TableName).ToList().RemoveNull());
			nowTables = nowTables.Union(config.TableDefs.Select(s => s.TableAlias).ToList()).ToList().RemoveNull();
			nowTables = nowTables.Union(config.TableDefs.SelectMany(s => s.Relations.Select(s1 => s1.RelationTableName)).ToList().RemoveNull()).ToList();

			config.TableDefs.AddRange(tableNames.Where(w => !nowTables.Contains(w)).Select(
					f => new TableDef
					{
						TableName = f,
						Relations = new List<TableRelation> { new TableRelation { 
							Field = "SHIPPING_ORDER_ID", RelationTableName = string.IsNullOrEmpty(config.PrimaryTableDef.TableAlias) ? config.PrimaryTableDef.TableName : config.PrimaryTableDef.TableAlias, RelationField = "SHIPPING_ORDER_ID"
						}}
					}));
		}




		/// <summary>
		/// The sort list is overwritten on each call. The where string is passed through unchanged,
		/// and a null pageInfo is forwarded as is.
		/// </summary>
		public List<WaveRenturn> Search(string where,
		 List<WaveTemplateRotationDTO> orderBy, PageInfo pageInfo=null)
		{
			config.SortFieldRelationTables = BuildOrderBy(orderBy);
			return RepositoryConditionUtil.Search<WaveRenturn>(repo, null, config, pageInfo, where);
		}

		/// <summary>
		/// 返回查询的sql
		/// </summary>
		/// <param name="where"></param>
		/// <param name="orderBy"></param>
		/// <param name="pageInfo"></param>
		/// <param name="havingWhere"></param>
		/// <returns></returns>
		public string GetSql(string where,
		 List<WaveTemplateRotationDTO> orderBy, PageInfo pageInfo=null,string havingWhere = null)
		{
			// Builds the same config as Search but returns the generated SQL; havingWhere is
			// forwarded to RepositoryConditionUtil.
			config.SortFieldRelationTables = BuildOrderBy(orderBy);
			return RepositoryConditionUtil.GetSql<WaveRenturn>(repo, null, config, pageInfo, where,havingWhere);
		}
	}

}
