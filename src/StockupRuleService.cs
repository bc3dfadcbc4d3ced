/*
 * Maintains stockup rules, each a header row in stockup_rule with detail rows in
 * stockup_rule_detail, using one shared unit of work and a CRUD repository. Reads either go
 * through the base-data helper, which maps entities to query or edit DTOs, or go straight to the
 * repository for entities. Writes stage their changes and end with one Commit on the unit of work.
 * Saving also clears the cached copies of both tables after the commit. Deleting removes the
 * detail rows before the header for each key.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.BaseClass;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using SCM.WMS7.Service.BaseClass;
using SCM.WMS7.Service.Common;
using System.Text;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    internal class StockupRuleService : BaseService, IStockupRuleService
    {
        private BaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _crud;

        /// <summary>
        /// Shared unit of work whose DataContext both write methods reconfigure and commit; the
        /// change-detection flag they turn off stays off on this context after they return.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        private IWmsWorkContext _unity;

        public StockupRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
        }

        /// <summary>
        /// Fills entity fields in two passes: first CommonMethod with the work context, then the
        /// base service's own fill. SaveStockupRule calls it on every header and kept detail row
        /// before staging them.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, this._unity);
            base.AutoFillModelData(oraModel);
        }

        public bool DeleteStockupRuleById(List<object[]> keylist)
        {
            // Turns off EF Core's automatic change detection on the shared context before the
            // deletes run; nothing here turns it back on.
            this._unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            foreach (object[] keys in keylist)
            {
                // The first element of each key array is taken as the rule ID and any further
                // elements are ignored; the detail rows for that ID are deleted before the header
                // row.
                CommonMethod.ExecuteDeleteSqlCommand(this._unitofWork, "STOCKUP_RULE_DETAIL", "STOCKUP_RULE_ID", keys[0].ToString(), (StringBuilder)null);
                CommonMethod.ExecuteDeleteSqlCommand(this._unitofWork, "STOCKUP_RULE", "STOCKUP_RULE_ID", keys[0].ToString(), (StringBuilder)null);
            }
            // One commit follows the loop for all keys; an empty list just commits and returns
            // true.
            this._unitofWork.Commit(true);
            return true;
        }

        public StockupRuleEditDTO GetStockupRuleEditDTOById(string StockupRuleId)
        {
            return this._baseDataEx.GetEditModel<stockup_rule, StockupRuleEditDTO>(new object[]
            {
                StockupRuleId
            });
        }

        public stockup_rule GetStockupRuleById(string StockupRuleId)
        {
            return this._crud.GetByID<stockup_rule>(new object[]
            {
                StockupRuleId
            });
        }

        public List<StockupRuleQueryDTO> GetStockupRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<stockup_rule, StockupRuleQueryDTO>(seachParameters, "");
        }

        public List<StockupRuleDetailEditDTO> GetStockupRuleDetailEditDTOParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<stockup_rule_detail, StockupRuleDetailEditDTO>(seachParameters, "");
        }

        /// <summary>
        /// Upserts a rule. The flags are first derived from STOCK_SETTING, then the header is
        /// updated or inserted, and then the detail set is replaced.
        /// </summary>
        public bool SaveStockupRule(StockupRuleEditDTO MainDto)
        {
            this._unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            this.SetRuleEditDTOSettingValue(MainDto);
            stockup_rule stockupRuleList = this._crud.GetByID<stockup_rule>(new object[]
            {
                MainDto.STOCKUP_RULE_ID
            });
            // If a rule with this ID is found, the DTO is mapped onto the loaded entity and
            // updated. Otherwise a new entity is mapped from the DTO and inserted.
            if (stockupRuleList != null)
            {
                WmsAutoMapper.Mapper.Map<StockupRuleEditDTO, stockup_rule>(MainDto, stockupRuleList);
                this.AutoFillModelData<stockup_rule>(stockupRuleList);
                this._crud.Update<stockup_rule>(stockupRuleList);
            }
            else
            {
                stockupRuleList = new stockup_rule();
                WmsAutoMapper.Mapper.Map<StockupRuleEditDTO, stockup_rule>(MainDto, stockupRuleList);
                this.AutoFillModelData<stockup_rule>(stockupRuleList);
                this._crud.Insert<stockup_rule>(stockupRuleList);
            }
            // Details are replaced only when the DTO carries some. An empty list leaves the stored
            // details as they are, while a non-empty one deletes all stored details of the rule
            // first.
            if (MainDto.StockupRuleDetailList.Count > 0)
            {
                this._crud.Delete<stockup_rule_detail>(d => d.STOCKUP_RULE_ID == MainDto.STOCKUP_RULE_ID);
                List<stockup_rule_detail> stockuprule_details = WmsAutoMapper.Mapper.Map<List<StockupRuleDetailEditDTO>, List<stockup_rule_detail>>(MainDto.StockupRuleDetailList);
                // Walks backwards so RemoveAt(i) shifts only rows already visited. A row is kept
                // only if at least one of its four flags is exactly "Y"; e.g. three rows where the
                // middle one is all "N" leave two rows, each stamped with the rule ID and
                // auto-filled.
                for (int i = stockuprule_details.Count - 1; i > -1; i--)
                {
                    stockuprule_details[i].STOCKUP_RULE_ID = MainDto.STOCKUP_RULE_ID;
                    if (stockuprule_details[i].IS_STOCKUP_SCAN.Equals("Y") || stockuprule_details[i].IS_STOCKUP_TRACKING.Equals("Y") || stockuprule_details[i].IS_STOCKUP_SHOW.Equals("Y") || stockuprule_details[i].IS_STOCKUP_LOTATTR.Equals("Y"))
                    {
                        this.AutoFillModelData<stockup_rule_detail>(stockuprule_details[i]);
                    }
                    else
                    {
                        stockuprule_details.RemoveAt(i);
                    }
                }
                // Kept rows are added directly to the context's DbSet rather than through the
                // repository's Insert.
                this._unitofWork.DataContext.stockup_rule_detail.AddRange(stockuprule_details);
            }
            // Caches are cleared only after the commit, so a reload sees the saved header and
            // details.
            this._unitofWork.Commit(true);
            CacheMethod.ClearCache<stockup_rule>(true, null);
            CacheMethod.ClearCache<stockup_rule_detail>(true, null);
            return true;
        }

        /// <summary>
        /// Rebuilds the two Y/N flags from the comma-separated STOCK_SETTING: both start as "N",
        /// and a token turns one to "Y" only on an exact, case-sensitive match. E.g.
        /// "WholeOrderStocking,GenerateDeviceTask" sets both, "WholeOrderStocking" sets only the
        /// first, and null or empty leaves both "N". Tokens are not trimmed one by one, so they
        /// must be written without spaces.
        /// </summary>
        private void SetRuleEditDTOSettingValue(StockupRuleEditDTO MainDto)
        {
            MainDto.IS_WHOLE_ORDER_STOCK = "N";
            MainDto.IS_GENERATE_DEVICE_TASK = "N";
            if (!string.IsNullOrEmpty(MainDto.STOCK_SETTING))
            {
                string[] stocksettings = MainDto.STOCK_SETTING.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < stocksettings.Length; i++)
                {
                    switch (stocksettings[i])
                    {
                        case "WholeOrderStocking":
                            MainDto.IS_WHOLE_ORDER_STOCK = "Y";
                            break;
                        case "GenerateDeviceTask":
                            MainDto.IS_GENERATE_DEVICE_TASK = "Y";
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the rule's detail rows. It returns an empty list, never null, when the ID is
        /// null or empty or when the query yields null.
        /// </summary>
        public List<stockup_rule_detail> GetTrackFiltersDetails(string stockupRuleId)
        {
            List<stockup_rule_detail> lis_StockupRuleDetail = null;
            if (!string.IsNullOrEmpty(stockupRuleId))
            {
                lis_StockupRuleDetail = this._crud.GetByQuery<stockup_rule_detail>(f => f.STOCKUP_RULE_ID == stockupRuleId, true, false);
            }
            if (lis_StockupRuleDetail != null)
            {
                return lis_StockupRuleDetail;
            }
            return new List<stockup_rule_detail>();
        }

        /// <summary>
        /// Fetches one page of rule entities by the given search parameters and materializes that
        /// page as a list.
        /// </summary>
        public List<stockup_rule> Search(SearchParameters searchParameters)
        {
            return this._crud.GetByPage<stockup_rule>(searchParameters, "", false).ToList<stockup_rule>();
        }
    }
}
