/*
 * Wraps carrier data access around the injected BaseDataServiceEx. It deletes carriers by a list
 * of IDs, saves one carrier keyed on CARRIER_ID, loads one carrier for editing, and returns
 * carrier or multi-platform lists driven by SearchParameters. Static helpers copy carrier fields
 * from shipping-order and receipt edit DTOs into a CarrierEditDTO, and from a CarrierEditDTO into
 * the configuration module's service-provider DTO. Instance methods share the injected fields; the
 * static helpers use no state.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using AutoMapper.QueryableExtensions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.Framework.WebApp.Util;
using SCM.Log.DTO.Edit;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Carrier service resolved through ICarrierService; all data work is delegated to _baseDataEx,
    /// and the audit-field fill also uses _unity.
    /// </summary>
    public class CarrierService : BaseService, ICarrierService
    {
        /// <summary>
        /// Generic data helper that performs every carrier and multi-platform read, save and delete
        /// in this class.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Work context passed into CommonMethod.AutoFillModelData when models are filled.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public CarrierService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo) => (_baseDataEx, _unity, _repo) = (baseDataEx, unity, repo);

        #region 自动填充数据
        /// <summary>
        /// Runs the WMS fill with the work context first, then the base fill. Because the method is
        /// declared with new rather than override, a caller holding this object as BaseService
        /// reaches only the base version.
        /// </summary>
        public new void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        #region 删除承运商
        /// <summary>
        /// Deletes every carrier whose CARRIER_ID is in the list. An empty list matches no rows.
        /// The result is always true, so a failure reaches the caller only as an exception from the
        /// delete call.
        /// </summary>
        public bool DeleteCarrierById(List<string> carrierIDs)
        {
            _baseDataEx.Delete<carrier>(d => carrierIDs.Contains(d.CARRIER_ID));
            return true;
        }
        #endregion


        #region 保存承运商
        /// <summary>
        /// Always returns true once the save call returns; errors come back only as exceptions.
        /// </summary>
        public bool SaveCarrier(CarrierEditDTO customerDTO)
        {
            // Inserts a new carrier or updates the one with the same CARRIER_ID.
            _baseDataEx.SaveModel<carrier, CarrierEditDTO>(customerDTO, new object[] { customerDTO.CARRIER_ID });
            return true;
        }
        #endregion

        #region 获取单个承运商对象值
        /// <summary>
        /// Loads the carrier with the given key and maps it to the edit DTO.
        /// </summary>
        public CarrierEditDTO GetCarrierEditDTOById(string carrierID)
        {
            return _baseDataEx.GetEditModel<carrier, CarrierEditDTO>(carrierID);
        }
        #endregion

        #region 获取承运商集合

        /// <summary>
        /// Uses the same search helper as the carrier lists, but on multi_platform rows.
        /// </summary>
        public List<MultiPlatformQueryDTO> GetMultiPlatformQuery(SearchParameters search)
        {
            var data = _baseDataEx.GetQueryModeList<multi_platform, MultiPlatformQueryDTO>(search);
            return data;
        }

        /// <summary>
        /// Reads the carrier table into the query DTO shape used for lists.
        /// </summary>
        public List<CarrierQueryDTO> GetCarrierQueryDTOByParam(SearchParameters seachParameters)
        {
            var list = _baseDataEx.GetQueryModeList<carrier, CarrierQueryDTO>(seachParameters);

            return list;
        }

        /// <summary>
        /// Reads the same carrier rows as the method above with the same search parameters, but
        /// projects them into the fuller edit DTO shape.
        /// </summary>
        public List<CarrierEditDTO> GetCarrierEditDTOByParam(SearchParameters seachParameters)
        {
            var list = _baseDataEx.GetQueryModeList<carrier, CarrierEditDTO>(seachParameters);

            return list;
        }

        /// <summary>
        /// Builds a carrier from the single carrier fields held on a shipping order. Each email,
        /// fax, contact and phone goes into the "1" slot, and CARRIER_ADDRESS_BAR goes into
        /// ADDRESS_BAR. Fields the order lacks, such as the second contacts, short name and UDFs,
        /// stay at their defaults. Every result is marked IS_ACTIVE "Y" and DOMAIN_NAME "PUBLIC",
        /// whatever the order holds.
        /// </summary>
        public static CarrierEditDTO BuiltCarrierEditDtoFromShippingEditDto(ShippingOrderEditDTO shippingorderEditDTO)
        {
            return new CarrierEditDTO()
            {
                CARRIER_ID = shippingorderEditDTO.CARRIER_ID,
                CARRIER_NAME = shippingorderEditDTO.CARRIER_NAME,
                CARRIER_ADDRESS = shippingorderEditDTO.CARRIER_ADDRESS,
                ADDRESS_BAR = shippingorderEditDTO.CARRIER_ADDRESS_BAR,
                CARRIER_CITY = shippingorderEditDTO.CARRIER_CITY,
                CARRIER_COUNTY = shippingorderEditDTO.CARRIER_COUNTY,
                CARRIER_EMAIL1 = shippingorderEditDTO.CARRIER_EMAIL,
                CARRIER_FAX1 = shippingorderEditDTO.CARRIER_FAX,
                CARRIER_CONTACT1 = shippingorderEditDTO.CARRIER_CONTACT,
                CARRIER_PHONE1 = shippingorderEditDTO.CARRIER_PHONE,
                CARRIER_ZIP = shippingorderEditDTO.CARRIER_ZIP,
                CARRIER_COUNTRY = shippingorderEditDTO.CARRIER_COUNTRY,
                CARRIER_STATE = shippingorderEditDTO.CARRIER_STATE,
                IS_ACTIVE = "Y",
                DOMAIN_NAME = "PUBLIC"
            };
        }

        /// <summary>
        /// Uses the same field mapping and fixed IS_ACTIVE and DOMAIN_NAME values as the
        /// shipping-order builder. The two builders must be changed together to keep carriers built
        /// from receipts and from shipping orders alike.
        /// </summary>
        public static CarrierEditDTO BuiltCarrierEditDtoFromReceiptEditDto(ReceiptEditDTO receiptEditDTO)
        {
            return new CarrierEditDTO()
            {
                CARRIER_ID = receiptEditDTO.CARRIER_ID,
                CARRIER_NAME = receiptEditDTO.CARRIER_NAME,
                CARRIER_ADDRESS = receiptEditDTO.CARRIER_ADDRESS,
                ADDRESS_BAR = receiptEditDTO.CARRIER_ADDRESS_BAR,
                CARRIER_CITY = receiptEditDTO.CARRIER_CITY,
                CARRIER_COUNTY = receiptEditDTO.CARRIER_COUNTY,
                CARRIER_EMAIL1 = receiptEditDTO.CARRIER_EMAIL,
                CARRIER_FAX1 = receiptEditDTO.CARRIER_FAX,
                CARRIER_CONTACT1 = receiptEditDTO.CARRIER_CONTACT,
                CARRIER_PHONE1 = receiptEditDTO.CARRIER_PHONE,
                CARRIER_ZIP = receiptEditDTO.CARRIER_ZIP,
                CARRIER_COUNTRY = receiptEditDTO.CARRIER_COUNTRY,
                CARRIER_STATE = receiptEditDTO.CARRIER_STATE,
                IS_ACTIVE = "Y",
                DOMAIN_NAME = "PUBLIC"
            };
        }

        /// <summary>
        /// Maps a carrier onto the configuration module's service-provider DTO. CARRIER_ID fills
        /// both ServiceProviderID and ARRIVE_CODE, CARRIER_STATE becomes Province, and CARRIER_UDF1
        /// to CARRIER_UDF10 go into the SpUdf and SP_UDF fields in order. ADDRESS_BAR is not
        /// carried over.
        /// </summary>
        public static SCM.Configration.DTO.Edit.ServiceProviderEditDTO BuiltConfigrationServiceProviderEditDto(CarrierEditDTO carrierEditDTO)
        {
            return new SCM.Configration.DTO.Edit.ServiceProviderEditDTO
            {
                IsActive = carrierEditDTO.IS_ACTIVE,
                DomainName = carrierEditDTO.DOMAIN_NAME,
                CONTACT_EMAIL1 = carrierEditDTO.CARRIER_EMAIL1,
                Address = carrierEditDTO.CARRIER_ADDRESS,
                City = carrierEditDTO.CARRIER_CITY,
                COUNTY = carrierEditDTO.CARRIER_COUNTY,
                ContactName = carrierEditDTO.CARRIER_CONTACT1,
                CONTACT_NAME2 = carrierEditDTO.CARRIER_CONTACT2,
                COUNTRY = carrierEditDTO.CARRIER_COUNTRY,
                SERVICEPROVIDER_DESCRIPTION = carrierEditDTO.CARRIER_DESCRIPTION,
                CONTACT_EMAIL2 = carrierEditDTO.CARRIER_EMAIL2,
                CONTACT_FAX1 = carrierEditDTO.CARRIER_FAX1,
                CONTACT_FAX2 = carrierEditDTO.CARRIER_FAX2,
                ServiceProviderID = carrierEditDTO.CARRIER_ID,
                ARRIVE_CODE = carrierEditDTO.CARRIER_ID,
                ServiceProviderName = carrierEditDTO.CARRIER_NAME,
                ContactTel = carrierEditDTO.CARRIER_PHONE1,
                CONTACT_TEL2 = carrierEditDTO.CARRIER_PHONE2,
                Remark = carrierEditDTO.CARRIER_REMARK,
                SERVICEPROVIDER_SHORTNAME = carrierEditDTO.CARRIER_SHORT_NAME,
                Province = carrierEditDTO.CARRIER_STATE,
                SpUdf1 = carrierEditDTO.CARRIER_UDF1,
                SpUdf2 = carrierEditDTO.CARRIER_UDF2,
                SpUdf3 = carrierEditDTO.CARRIER_UDF3,
                SpUdf4 = carrierEditDTO.CARRIER_UDF4,
                SpUdf5 = carrierEditDTO.CARRIER_UDF5,
                SP_UDF6 = carrierEditDTO.CARRIER_UDF6,
                SP_UDF7 = carrierEditDTO.CARRIER_UDF7,
                SP_UDF8 = carrierEditDTO.CARRIER_UDF8,
                SP_UDF9 = carrierEditDTO.CARRIER_UDF9,
                SP_UDF10 = carrierEditDTO.CARRIER_UDF10,
                VAT = carrierEditDTO.CARRIER_VAT,
                ZIP = carrierEditDTO.CARRIER_ZIP
            };
        }
        #endregion
    }
}
