/*
 * Manages SKU maintenance rows keyed by owner and SKU: it pages them as query DTOs, inserts new
 * ones, and audits, deletes and imports them. Audited moves a row from OrderStatus.New to status
 * 20, and only New rows may be deleted or overwritten by an import. Save, Audited and Delete throw
 * a BusinessException at the first item they cannot handle and commit once after the loop. The
 * import instead collects a message for each rejected row and still commits the rows that passed.
 * All writes go through the unit of work held in _punitOfWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;

using Quantum.FrameWorkCore.BaseClass.Service.Interface;
using Dapper;
using System.Data.Common;
using Quantum.FrameWorkCore.WebUI.Controllers;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;

using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Inv
{
    public class SkuMaintenanceService : BaseService, ISkuMaintenanceService
    {

        private readonly CrudRepository<sku_maintenance> _sku_maintenance_Repository;
        private readonly CrudRepository<sys_code_detail> _sys_code_detailRepository;

        //用于非业务service的DB操作
        private UnitOfWork<Model.Models.scmwmsContext> _punitOfWork;
        //公共方法的变量
        IWmsWorkContext pubunity;
        private CrudRepositoryBase _crud;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuMaintenanceService(CrudRepository<sku_maintenance> sku_maintenance_Repository, CrudRepository<sys_code_detail> sys_code_detailRepository, UnitOfWork<Model.Models.scmwmsContext> punitOfWork, CrudRepositoryBase crud)
        {
            this._sku_maintenance_Repository = sku_maintenance_Repository;
            this._sys_code_detailRepository = sys_code_detailRepository;
            this._punitOfWork = punitOfWork;
            this._crud = crud;
        }


        /// <summary>
        /// 查询商品维护查询数据
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SkuMaintenanceQueryDTO> SearchSkuMaintenance(SearchParameters queryparameters)
        {
            var data = _sku_maintenance_Repository.GetByPage(queryparameters).ToList();
            // Returns one page of rows chosen by the search parameters, mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<sku_maintenance>, List<SkuMaintenanceQueryDTO>>(data);
        }

        /// <summary>
        /// 保存商品维护数据
        /// </summary>
        /// <param name="skuMaintenanceList"></param>
        /// <returns></returns>
        public bool SaveSkuMaintenance(List<SkuMaintenanceEditDTO> skuMaintenanceList)
        {
            foreach (var data in skuMaintenanceList)
            {
                // Looks up the row by its owner/SKU pair; an existing row is rejected here, never
                // overwritten.
                var dbItem = _sku_maintenance_Repository.GetByID(data.OWNER_ID,data.SKU_ID);
                if (dbItem == null)
                {
                    dbItem = new sku_maintenance();
                    WmsAutoMapper.Mapper.Map(data, dbItem);
                    // New rows always start at New, whatever status the DTO carried.
                    dbItem.SKU_MAINTENANCE_STATUS_SC = OrderStatus.New;
                    AutoFillModelData(dbItem);
                    _sku_maintenance_Repository.Insert(dbItem);
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("Inv_000259"), data.OWNER_ID, data.SKU_ID));
                }
            }

            // The single commit is reached only when every item was new, so a duplicate anywhere
            // in the list throws before it.
            _punitOfWork.Commit(true);

            return true;
        }

        public bool Audited(List<SkuMaintenanceEditDTO> skuMaintenanceList)
        {
            // The login user is read once and stamped as auditor on every row changed in this
            // call.
            var user = UserContext.GetLoginUser();
            foreach (var data in skuMaintenanceList)
            {
                var dbItem = _sku_maintenance_Repository.GetByID(data.OWNER_ID,data.SKU_ID);
                if (dbItem == null)
                {
                    throw new BusinessException(string.Format(C.R("Inv_000260"), data.OWNER_ID, data.SKU_ID));
                }
                // Only New rows are audited; rows already past New are left as they are without an
                // error, so auditing the same list twice changes nothing the second time.
                if (dbItem.SKU_MAINTENANCE_STATUS_SC == OrderStatus.New)
                {
                    // Moves the row to status 20 and records the current auditor and time.
                    dbItem.SKU_MAINTENANCE_STATUS_SC = 20;
                    dbItem.AUDITED_BY = user.UserID;
                    dbItem.AUDITED_DATE = DateTime.Now;
                    AutoFillModelData(dbItem);
                    _sku_maintenance_Repository.Update(dbItem);
                }
            }
            _punitOfWork.Commit(true);
            return true;
        }

        public bool Delete(List<SkuMaintenanceEditDTO> skuMaintenanceList)
        {
            foreach(var data in skuMaintenanceList)
            {
                var dbItem = _sku_maintenance_Repository.GetByID(data.OWNER_ID, data.SKU_ID);
                if (dbItem != null)
                {
                    if (dbItem.SKU_MAINTENANCE_STATUS_SC == OrderStatus.New)
                    {
                        // Deletes by the same owner/SKU pair; the continue skips the throw below,
                        // which is reached for a missing row or a row that is not New.
                        _sku_maintenance_Repository.Delete(n => data.OWNER_ID.Equals(n.OWNER_ID) && data.SKU_ID.Equals(n.SKU_ID));
                        continue;
                    }
                }
                throw new BusinessException(string.Format(C.R("Inv_000261"), data.OWNER_ID, data.SKU_ID));
            }
            _punitOfWork.Commit(true);
            return true;
        }

        /// <summary>
        /// Imports rows given as objects and returns the rejected ones as pairs of the row and its
        /// message; an empty result means every row was saved. For example, take three rows: one
        /// lacks SKU_ID, one names a SKU whose IS_MAINTENANCE is N, and one is a valid pair with no
        /// existing row. Two pairs come back, and the third row is inserted with status New.
        /// </summary>
        public List<object> SaveImportSkuMaintenance(List<object> Data)
        {
            List<object> Details = new List<object>();
            List<SkuMaintenanceEditDTO> List = new List<SkuMaintenanceEditDTO>();
            foreach (var item in Data)
            {
                // Each item is cast with as, so an item of another type becomes a null entry in
                // the list.
                var d = item as SkuMaintenanceEditDTO;
                List.Add(d);
            }
            try
            {
                if (List == null || List.Count < 1)
                {
                    // An empty import throws inside the try, so the catch turns it into a single
                    // pair with a null row.
                    throw new Exception(C.R("Inv_000239"));
                }
                foreach (var data in List)
                {
                    if (string.IsNullOrEmpty(data.SKU_ID))
                    {
                        Details.Add(new List<object> { data, C.R("Inv_000262") });
                        continue;
                    }
                    if (string.IsNullOrEmpty(data.OWNER_ID))
                    {
                        Details.Add(new List<object> { data, C.R("Inv_000263") });
                        continue;
                    }
                    var sku = _crud.GetByID<sku>(data.OWNER_ID, data.SKU_ID);
                    if (sku == null)
                    {
                        Details.Add(new List<object> { data, string.Format(C.R("Inv_000264"), data.OWNER_ID, data.SKU_ID) });
                        continue;
                    }
                    // Only SKUs flagged Y for maintenance may be imported; an empty flag is
                    // rejected like any other value.
                    if (string.IsNullOrEmpty(sku.IS_MAINTENANCE) || sku.IS_MAINTENANCE != "Y")
                    {
                        Details.Add(new List<object> { data, string.Format(C.R("Inv_000265"), data.OWNER_ID, data.SKU_ID) });
                        continue;
                    }
                    var dbItem=_sku_maintenance_Repository.GetByID(data.OWNER_ID,data.SKU_ID);
                    if (dbItem == null)
                    {
                        dbItem = new sku_maintenance();
                        WmsAutoMapper.Mapper.Map(data, dbItem);
                        dbItem.SKU_MAINTENANCE_STATUS_SC = OrderStatus.New;
                        AutoFillModelData(dbItem);
                        _sku_maintenance_Repository.Insert(dbItem);
                    }
                    else
                    {
                        // An existing row is overwritten only while it is still New; once it has
                        // moved on, it is reported and left as is.
                        if (dbItem.SKU_MAINTENANCE_STATUS_SC != OrderStatus.New)
                        {
                            Details.Add(new List<object> { data, string.Format(C.R("Inv_000266"), dbItem.OWNER_ID, dbItem.SKU_ID) });
                            continue;
                        }
                        WmsAutoMapper.Mapper.Map(data, dbItem);
                        // Setting New after the mapping keeps the row New whatever the imported
                        // data held.
                        dbItem.SKU_MAINTENANCE_STATUS_SC = OrderStatus.New;
                        AutoFillModelData(dbItem);
                        _sku_maintenance_Repository.Update(dbItem);
                    }
                }
                // One commit covers all rows that passed; rejected rows were only recorded, so
                // they do not stop the others.
                _punitOfWork.Commit(true);
            }
            catch(Exception exp)
            {
                // Any exception, including one from the commit, adds one pair holding the first
                // row (or null if there is none) and the message, and it is returned with the
                // rejections gathered so far.
                Details.Add(new List<object> { List.Count > 0 ? List[0] : null, exp.Message });
                return Details;
            }
            return Details;
        }
    }
}
