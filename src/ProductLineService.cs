/*
 * Looks up production lines in three ways: a search-driven list of ProductionLineQueryDTO built by
 * _baseDataEx from production_line rows, a single row by key through _repo, and a batch of rows by
 * key through _repo. Every dependency these calls use is handed in through the constructor.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum;
using Quantum.Config;
using Quantum.Diagnostics;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FWBaseClass;
using Quantum.Model.FW.Authority;
using SCM.Contract.Common.WMS7.Exceptions;
using SCM.Contract.Message.IService;
using SCM.Contract.Message.MessageDTO;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ProductionManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
	public class ProductionPick
	{
		public Type type { get; set; }
		public decimal pickQty { get; set; }
		public List<decimal> pickQtys { get; set; }
	}

	public class ProductLineService : BaseService, IProductLineServiceService
	{
		private IWmsWorkContext _unity;
		private UnitOfWork<scmwmsContext> _unitOfWork;
		private BaseDataServiceEx _baseDataEx;
		private CrudRepositoryBase _repo;

	    /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
	    public ProductLineService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, BaseDataServiceEx baseDataEx, CrudRepositoryBase repo)
	    {
	        this._unity = unity;
	        this._unitOfWork = unitOfWork;
	        this._baseDataEx = baseDataEx;
	        this._repo = repo;
	    }
		private InvCommonMethod _invcommonMethod;
		private NextNumGenService _nextNumService;
		private DTO_LOGIN_USER_INFO _user;



		/// <summary>
		/// 查资料档所有
		/// </summary>
		/// <returns></returns>
		public List<ProductionLineQueryDTO> GetProductLine(SearchParameters searchParameters)
		{
			// Filtering and the mapping from production_line to ProductionLineQueryDTO both happen
			// inside _baseDataEx, driven by searchParameters; the other three arguments are fixed
			// for every call.
			return _baseDataEx.GetQueryModeList<production_line, ProductionLineQueryDTO>(searchParameters, "", null, "PC");
		}

		/// <summary>
		/// 根据ID取得单笔数据
		/// </summary>
		/// <param name="productionLineId"></param>
		/// <returns></returns>
		public production_line Get(string productionLineId)
		{
			// The lookup is by primary key, so the ID is passed straight through as given.
			return _repo.GetByID<production_line>(productionLineId);
		}

		public List<production_line> Get(IEnumerable<string> productionLineIds)
		{
			// A null collection returns an empty list without querying. An empty collection still
			// runs the query but matches no rows. Duplicate IDs do not duplicate results, because
			// each row is tested once against the set (for example, {"A","A"} returns row A once).
			if (productionLineIds != null)
				return _repo.GetByQuery<production_line>(n => productionLineIds.Contains(n.PRODUCTION_LINE_ID), true, false);
			return new List<production_line>();
		}
	}
}
