/*
 * Runs read queries for billing rates and their detail lines, passing each search to
 * BaseDataServiceEx.GetQueryModeList with the "PC" argument. GetBillingRateByParam reads rows from
 * the contract-rate view. For each row it loads that rate's detail lines and maps them into the
 * row's billingratedetail list, then sets the charge-type description from the charge-type code
 * setting. The constructor receives all dependencies.
 */
using System;
using System.Collections.Generic;


using Quantum.FrameWorkCore.EFEx;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using Quantum.Framework.NucleusAdapter;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.RequestDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TableDTO;

using SCM.WMS7.Service.Common;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Billing
{
    public class BillingRateService : BaseService, IBillingRateService
    {
        private BaseDataServiceEx _baseDataEx;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;


        public BillingRateService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            this._baseDataEx = baseDataEx;
            this._unitofWork = unitOfWork;
            this._crud = _crud;
            this._unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// Runs the common fill with flags false and true first, then the base service fill on the
        /// same model.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            base.AutoFillModelData((object)oraModel);
        }

        public List<BillingRateQueryDTO> GetBillingRateQueryDTOByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<billing_rate, BillingRateQueryDTO>(searchParameters, "", null, "PC");
        }
        public List<BillingRateDetailQueryDTO> GetBillingRateDetailQueryDTOByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<billing_rate_detail, BillingRateDetailQueryDTO>(searchParameters, "", null, "PC");
        }

        public List<BillingRateQueryDTO> GetBillingRateByParam(SearchParameters searchParameters)
        {
            var vContractRateList = _baseDataEx.GetQueryModeList<v_contract_rate_list, BillingRateQueryDTO>(searchParameters, "", null, "PC");

            // Built once and reused for every row in the loop below.
            SysCodeSetting typeCode = new SysCodeSetting(SysCodeSetting.CHARGETYPE, _unity);

            foreach (var item in vContractRateList)
            {
                // Runs one detail query for each view row, so N rows cost N extra queries.
                List<billing_rate_detail> detailsLines = _crud.GetByQuery<billing_rate_detail>(c => c.RATE_ID.Equals(item.RATE_ID));

                // Maps into the row's existing billingratedetail list instead of assigning a new
                // one.
                WmsAutoMapper.Mapper.Map<List<billing_rate_detail>, List<BillingRateDetailQueryDTO>>(detailsLines, item.billingratedetail);
                item.CHARGE_TYPE_DESCR = typeCode.GetDetailName(item.CHARGE_TYPE_SC);
            }
            return vContractRateList;
        }
    }

}
