/*
 * Maintains vendor master records for the warehouse system: search, edit and query projections,
 * bulk deletion, and create-or-update saves, plus static helpers that build vendor DTOs from
 * receipt data and map them to the configuration service's vendor DTO. Reads and deletes go
 * through _baseDataEx, while saves go through _crud and the unit of work, then store UDF data and
 * clear the vendor cache. BatchSaveVendors opens a read-committed transaction on the same
 * DataContext that each SaveVendor call commits through, and rolls it back if any save throws.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Helpers;
using SCM.Contract.ConvertValue.Helpers;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Data;
using SCM.WMS7.DTO;

using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;

using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.ConstantManager;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 供应商服务接口类，基础数据
    /// </summary>
    public class VendorService : BaseService, SCM.WMS7.Service.IService.IVendorService
    {
        #region
        /// <summary>
        /// 数据库访问对象
        /// </summary>
        readonly CrudRepositoryBase _crud;
        /// <summary>
        /// Supplies the DataContext used for the batch transaction and UDF saving, and is committed
        /// at the end of every SaveVendor call.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;
       
        /// <summary>
        /// All collaborators are injected and only stored here; no work happens until a method is
        /// called.
        /// </summary>
        public VendorService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity,CrudRepositoryBase crud, UnitOfWork<scmwmsContext> UnitofWork, UdfMethod Udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
            _crud = crud;
            _unitofWork = UnitofWork;
            _udfmethod = Udfmethod;
        }
        #endregion
        #region
        /// <summary>
        /// Stamps shared fields on an entity before it is persisted; SaveVendor calls it after
        /// mapping and before insert or update.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            // The base fill runs second, so where both fills assign the same field, the base value
            // is what remains.
            base.AutoFillModelData(oraModel);
        }
        #endregion
        /// <summary>
        /// 根据供应商id删除
        /// </summary>
        public bool DeleteVendorById(List<String> vendorIDs)
        {
            //删除wms 供应商表
            _baseDataEx.Delete<vendor>(d => vendorIDs.Contains(d.VENDOR_ID));

            // Returns true once the delete call finishes, without reporting how many rows matched;
            // with an empty id list the delete predicate matches nothing.
            return true;
        }
        #region 供应商搜索

         public List<vendor> Search(SearchParameters searchParam)
        {
            return _baseDataEx.Search<vendor>(searchParam);
        }
        #endregion

        public VendorEditDTO GetVendorEditDTOById(string vendorID)
        {
            return _baseDataEx.GetEditModel<vendor,VendorEditDTO>(vendorID);
        }

        public List<VendorQueryDTO> GetVendorQueryDTOByParam(SearchParameters seachParameters)
        {
            // The extra arguments are fixed, so every caller gets the same projection settings.
            return _baseDataEx.GetQueryModeList<vendor, VendorQueryDTO>(seachParameters, "", null, "PC");
        }

        #region 新建/修改供应商
        /// <summary>
        /// 批量保存供应商，前台创建新入库单自动创建供应商
        /// </summary>
        public void BatchSaveVendors(List<VendorEditDTO> vendorDTOs)
        {
            // The transaction sits on the unit of work's DataContext, so each SaveVendor's commit
            // runs inside it rather than separately.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Vendors are saved in list order; if the third of five throws, the remaining
                    // two are never attempted and the transaction is rolled back.
                    foreach (var item in vendorDTOs)
                    {
                        SaveVendor(item);
                    }
                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    // Rethrows after rollback so the caller still sees the failure.
                    throw e;
                }
            }
        }

        /// <summary>
        /// 保存供应商
        /// </summary>
        /// <param name="vendorDTO"></param>
        public bool SaveVendor(SCM.WMS7.DTO.Edit.VendorEditDTO vendorDTO)
        {

            // VENDOR_ID decides between insert and update: no existing row means a new vendor is
            // created with that id.
            var targetVendor = _crud.GetByID<vendor>(vendorDTO.VENDOR_ID);
            if (targetVendor == null)
            {
                //添加供应商
                targetVendor = new vendor();
                // Mapping onto the fresh entity copies the DTO fields before shared fields are
                // auto-filled.
                WmsAutoMapper.Mapper.Map(vendorDTO, targetVendor);
                this.AutoFillModelData(targetVendor);
                // Runs after auto-fill so it also covers fields that the fill left empty.
                CommonMethod.ConvertNULL(targetVendor, true);

                // Set again after mapping, auto-fill and null conversion so that none of those
                // steps can leave a different examine rate in place.
                targetVendor.EXAMINE_RATE = vendorDTO.EXAMINE_RATE;

                _crud.Insert(targetVendor);
            }
            else //修改供应商
            {
                // Maps onto the tracked entity, so fields the DTO carries overwrite the stored
                // values.
                WmsAutoMapper.Mapper.Map(vendorDTO, targetVendor);
                this.AutoFillModelData(targetVendor);
                CommonMethod.ConvertNULL(targetVendor, true);

                targetVendor.EXAMINE_RATE = vendorDTO.EXAMINE_RATE;

                _crud.Update(targetVendor);
            }

            //保存UDF栏位数据
            _udfmethod.SaveUdfData(targetVendor, vendorDTO, _unitofWork.DataContext);

            // Commits before the cache is cleared, so a reload triggered by the clear reads the
            // saved data.
            _unitofWork.Commit(true);


            //新建 供应商清理缓存
            CacheMethod.ClearCache<vendor>(true, null);

            // Returns true on every path that completes; failures surface only as exceptions.
            return true;
        }
        #endregion
        #region 配置服务使用
        /// <summary>
        /// Builds a vendor from a new receipt's vendor fields so it can be saved alongside the
        /// receipt; fields the receipt does not carry, such as second contacts and UDFs, keep their
        /// defaults.
        /// </summary>
        public static VendorEditDTO BuiltVendorEditDtoFromReceiptEditDto(ReceiptEditDTO receiptEditDTO)
        {
            // Receipt field names differ from vendor field names (for example VENDOR_EMAIL becomes
            // VENDOR_EMAIL1), and every vendor built here is active and in the PUBLIC domain.
            VendorEditDTO vendorEditDTO = new VendorEditDTO() {
                VENDOR_ID = receiptEditDTO.VENDOR_ID,
                VENDOR_NAME = receiptEditDTO.VENDOR_NAME,
                VENDOR_ADDRESS = receiptEditDTO.VENDOR_ADDRESS,
                ADDRESS_BAR = receiptEditDTO.VENDOR_ADDRESS_BAR,
                VENDOR_CITY = receiptEditDTO.VENDOR_CITY,
                VENDOR_COUNTY = receiptEditDTO.VENDOR_COUNTY,
                VENDOR_EMAIL1 = receiptEditDTO.VENDOR_EMAIL,
                VENDOR_FAX1 = receiptEditDTO.VENDOR_FAX,
                VENDOR_CONTACT1 = receiptEditDTO.VENDOR_CONTACT,
                VENDOR_PHONE1 = receiptEditDTO.VENDOR_PHONE,
                VENDOR_ZIP = receiptEditDTO.VENDOR_ZIP,
                VENDOR_COUNTRY = receiptEditDTO.VENDOR_COUNTRY,
                VENDOR_STATE = receiptEditDTO.VENDOR_STATE,
                IS_ACTIVE = "Y",
                DOMAIN_NAME = "PUBLIC"
            };
            return vendorEditDTO;
        }
       
        /// <summary>
        /// 构造配置服务供应商参数
        /// </summary>
        /// <param name="vendorEditDTO"></param>
        /// <returns></returns>
        public static SCM.Configration.DTO.Edit.VendorEditDTO BuiltConfigrationVendorEditDto(VendorEditDTO vendorEditDTO)
        {
            // Renames WMS vendor fields to the configuration service's field names; for example
            // VENDOR_PHONE1 becomes ContactTel and VENDOR_STATE becomes PROVINCE, and the UDF1 to
            // UDF10 values pass through unchanged.
            var confmodel = new SCM.Configration.DTO.Edit.VendorEditDTO
            {

              IS_ACTIVE = vendorEditDTO.IS_ACTIVE,
              DomainName = vendorEditDTO.DOMAIN_NAME,
              IS_SKIP_QC = vendorEditDTO.IS_SKIP_QC,
              CONTACT_EMAIL1 = vendorEditDTO.VENDOR_EMAIL1,
              Address = vendorEditDTO.VENDOR_ADDRESS,
              CITY = vendorEditDTO.VENDOR_CITY,
              COUNTY = vendorEditDTO.VENDOR_COUNTY,
              ContactName = vendorEditDTO.VENDOR_CONTACT1,
              CONTACT_NAME2 = vendorEditDTO.VENDOR_CONTACT2,
              COUNTRY = vendorEditDTO.VENDOR_COUNTRY,
              VENDOR_DESCRIPTION = vendorEditDTO.VENDOR_DESCRIPTION,
              CONTACT_EMAIL2 = vendorEditDTO.VENDOR_EMAIL2,
              CONTACT_FAX1 = vendorEditDTO.VENDOR_FAX1,
              CONTACT_FAX2 = vendorEditDTO.VENDOR_FAX2,
              VendorID = vendorEditDTO.VENDOR_ID,
              VendorName = vendorEditDTO.VENDOR_NAME,
              ContactTel = vendorEditDTO.VENDOR_PHONE1,
              CONTACT_TEL2 = vendorEditDTO.VENDOR_PHONE2,
              Remark = vendorEditDTO.VENDOR_REMARK,
              VendorShortName = vendorEditDTO.VENDOR_SHORT_NAME,
              PROVINCE = vendorEditDTO.VENDOR_STATE,//wms只到state没有省
              VENDOR_UDF1 = vendorEditDTO.VENDOR_UDF1,
              VENDOR_UDF2 = vendorEditDTO.VENDOR_UDF2,
              VENDOR_UDF3 = vendorEditDTO.VENDOR_UDF3,
              VENDOR_UDF4 = vendorEditDTO.VENDOR_UDF4,
              VENDOR_UDF5 = vendorEditDTO.VENDOR_UDF5,
              VENDOR_UDF6 = vendorEditDTO.VENDOR_UDF6,
              VENDOR_UDF7 = vendorEditDTO.VENDOR_UDF7,
              VENDOR_UDF8 = vendorEditDTO.VENDOR_UDF8,
              VENDOR_UDF9 = vendorEditDTO.VENDOR_UDF9,
              VENDOR_UDF10 = vendorEditDTO.VENDOR_UDF10,
              VAT = vendorEditDTO.VENDOR_VAT,
              ZIP = vendorEditDTO.VENDOR_ZIP,
              IS_APPOINTMENT= vendorEditDTO.IS_APPOINTMENT,
              EXAMINE_RATE= vendorEditDTO.EXAMINE_RATE,
              IS_SHIPPING_VOUCHER = vendorEditDTO.IS_SHIPPING_VOUCHER


            };
            return confmodel;
        }
        #endregion








    }
}
