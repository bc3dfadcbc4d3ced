/*
 * Sets up default-rule processing for INV_OTRANSFER_DETAIL lines, with the detail table as both
 * the current table and the only constraint table. The detail DTO reaches the base class through
 * SetInvOtransferDetailData. GetPrimaryData resolves the parent INV_OTRANSFER header, either from
 * the value found under that key or by the detail's OTRANSFER_ID.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Tools;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleInvOtransferDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                // This is an iterator, so each enumeration produces a fresh single-item sequence.
                yield return "INV_OTRANSFER_DETAIL";
            }
        }

        protected override string PrimaryOrderType
        {
            get
            {
                return "InvOtransfer";
            }
        }

        public DataDefaultRuleInvOtransferDetailProcessor(IWmsWorkContext unity) :
            base(unity)
        {

        }

        protected override string Type
        {
            get
            {
                return "InvOtransferDetail";
            }
        }

        protected override List<string> ConstraintsTableNames
        {
            get
            {
                // A new list is built on each access, so a caller that changes it does not affect
                // later reads.
                return new List<string>
                {
                    "INV_OTRANSFER_DETAIL"
                };
            }
        }

        public void SetInvOtransferDetailData(InvOtransferDetailEditDTO dto)
        {
            SetConditionProcessorData(dto);
        }


        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // A non-null result is returned for any table name, before the item is even checked.
            var keyData = GetPrimaryDataByProcessorDataKey("INV_OTRANSFER");
            if (keyData != default(object))
            {
                return keyData;
            }

            // Any other item type, or null, gives null.
            if (!(item is InvOtransferDetailEditDTO dto))
            {
                return null;
            }

            // Only INV_OTRANSFER is accepted, compared after ToUpper; every other name throws a
            // BusinessException.
            switch (tableName.ToUpper())
            {
                case "INV_OTRANSFER":
                    return crud.GetByID<inv_otransfer>(dto.OTRANSFER_ID);
                default:
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("GOODS_RIGHT_TRANSFER_DETAIL"), tableName));
            }

        }
    }
}
