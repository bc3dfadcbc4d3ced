/*
 * Checks received lines against the emergency-lack-material records of the receipt's owner and
 * reports the lines that match. InitData must run first. It registers the receipt in
 * CacheReceiptRelatedData, loads the view rows for the inspected line IDs, and loads the lack
 * records for the owner and the receipt's SKUs. Excute then walks the inspection lines and returns
 * the matching ones.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class UrgentMaterialProcess
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        private CacheReceiptRelatedData _relatedData;
        private Common.CacheOwnerInfo _ownerInfo;


        public UrgentMaterialProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this._ownerInfo = unity.Resolve<Common.CacheOwnerInfo>();
        }
        private List<ReceiptDetailInspectionDTO> _rInspectionDetails;
        private List<tt_valvatra_emergency_lack_material> _eLackMaterials;
        private List<v_receipt_detail> vReceiptDetails;




        public void InitData(string ReceiptId, List<ReceiptDetailInspectionDTO> RInspectionDetails)
        {
            // The cache is registered for this receipt before GetDetails and GetOrder are called
            // on it below.
            _relatedData.Register(ReceiptId, null, null, null);



            _rInspectionDetails = RInspectionDetails;

            var LineIds = _rInspectionDetails.Select(x => x.LINE_ID);

            vReceiptDetails = _repo.GetByQuery<v_receipt_detail>(x => x.RECEIPT_ID == ReceiptId && LineIds.Contains(x.LINE_ID));





            // SKUs come from all cached details of the receipt, not only the inspected lines, so
            // _eLackMaterials may include records for other lines. Excute still matches line by
            // line.
            var skuIds = _relatedData.GetDetails().Select(x => x.SKU_ID).Distinct();

            _eLackMaterials = _repo.GetByQuery<tt_valvatra_emergency_lack_material>(x => (x.OWNER_ID == _relatedData.GetOrder().OWNER_ID && skuIds.Contains(x.SKU_ID)));


        }

        public List<object> Excute()
        {

            List<object> nokDetails = new List<object>();

            var vendorId = _relatedData.GetOrder().VENDOR_ID;

            foreach (var item in _rInspectionDetails)
            {

                var detail = vReceiptDetails.FirstOrDefault(x => x.LINE_ID == item.LINE_ID);

                // A lack record matches only when both SKU_ID and LOT_ATTR03 equal the line's
                // values. The first such record is used.
                var material = _eLackMaterials.FirstOrDefault(x => x.SKU_ID == detail.SKU_ID && x.LOT_ATTR03 == detail.LOT_ATTR03);

                if (material != null)
                {
                    // The vendor check passes when either vendor is blank, or when both are equal
                    // by ordinal, case-sensitive comparison. E.g. receipt vendor "V1" with record
                    // vendor "" is reported; with record vendor "V2" it is not.
                    if (string.IsNullOrEmpty(vendorId) || string.IsNullOrEmpty(material.VENDOR_ID) || vendorId.Equals(material.VENDOR_ID))
                    {
                        // Each reported line becomes an anonymous object with skuId, skuName and
                        // lineId. The list is empty when nothing matches.
                        nokDetails.Add(new { skuId = detail.SKU_ID, skuName = detail.SKU_NAME, lineId = detail.LINE_ID });
                    }
                }


            }





            return nokDetails;



        }

    }

}
