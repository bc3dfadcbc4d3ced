/*
 * Reads and deletes SKU replenishment settings, each keyed by owner, SKU and line number. The list
 * query goes through the generic base-data helper over the view v_sku_replenishment. A single
 * fetch loads the edit model by the same three keys and adds the SKU name from the sku table.
 * Delete removes each named row and commits once.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using static Dapper.SqlMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.SkuManage
{
    public class SkuReplenishmentService : BaseService, ISkuReplenishmentService
    {
        BaseDataServiceEx _baseDataEx;
        CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        IWmsWorkContext _unity;
        Common.UdfMethod _udfmethod;
        InvCommonMethod _invCommonMethod;
        public SkuReplenishmentService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            _unity = unity;
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
        }

        /// <summary>
        /// Runs the CommonMethod fill with the work context first, then the base class fill, so the
        /// base values are applied last.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }


        public List<SkuReplenishmentListQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters)
        {
            // Rows come from the view v_sku_replenishment, not the sku_replenishment table, so the
            // fields the DTO receives depend on that view.
            var data = this._baseDataEx.GetQueryModeList<v_sku_replenishment, SkuReplenishmentListQueryDTO>(seachParameters);
            return data;
        }

        public SkuReplenishmentListEditDTO GetSkuReplenishmentById(SkuReplenishmentListQueryDTO skuReplenishmentQueryDTO)
        {
            string OWNER_ID = skuReplenishmentQueryDTO.OWNER_ID;
            string SKU_ID = skuReplenishmentQueryDTO.SKU_ID;
            decimal LINE_ID = skuReplenishmentQueryDTO.LINE_ID;

            // The keys are passed in the order owner, SKU, line, the same order that GetByID uses
            // in the delete path.
            SkuReplenishmentListEditDTO odata = _baseDataEx.GetEditModel<sku_replenishment, SkuReplenishmentListEditDTO>(OWNER_ID, SKU_ID, LINE_ID);
            var skuData = _crud.GetByID<sku>(OWNER_ID, SKU_ID);
            // If no sku row exists for the owner and SKU, skuData is null and this line throws
            // instead of returning a model without a name.
            odata.SKU_NAME = skuData.SKU_NAME;
            return odata;
        }

        /// <summary>
        /// Deletes the replenishment rows named by owner, SKU and line number, in one commit. Rows
        /// that no longer exist are skipped.
        /// </summary>
        public bool DeleteSkuReplenishment(List<SkuReplenishmentQueryDTO> list)
        {
            foreach (var item in list)
            {
                var row = _crud.GetByID<sku_replenishment>(item.OWNER_ID, item.SKU_ID, item.LINE_ID.GetValueOrDefault());
                if (row != null)
                {
                    _crud.Delete(row);
                }
            }
            _unitofWork.Commit();
            // The result is always true; failures reach the caller only as exceptions, such as one
            // thrown by the commit.
            return true;
        }
    }
}
