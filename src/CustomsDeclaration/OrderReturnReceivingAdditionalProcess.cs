/*
 * Creates inventory serial records for the receipt history rows of a return, using the serial list
 * passed to Init. Init must run before Exceute, and Exceute does nothing when that list is null or
 * empty. Each generated serial detail takes its case ID from the matching input serial and is
 * tagged in its UDF fields before all the details are saved together.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class OrderReturnReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private List<ShippingSerialDetailHistoryQueryDTO> serialDtos;
        private SerialServiceNew serialServiceNew = null;
        private InvSerialService invSerialService = null;

        public OrderReturnReceivingAdditionalProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _unitofWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            serialServiceNew = unity.Resolve<SerialServiceNew>();
            invSerialService = unity.Resolve<InvSerialService>();
        }

        public void Init(List<ShippingSerialDetailHistoryQueryDTO> serialDtos)
        {
            this.serialDtos = serialDtos;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            if (serialDtos == null || !serialDtos.Any())
            {
                return;
            }

            // Owner and SKU come from the first receipt row only, so every row in data is treated
            // as belonging to that owner and SKU. An empty list throws here.
            var reipt_his = data.First();
            serialServiceNew.Init(reipt_his.OWNER_ID, reipt_his.SKU_ID, reipt_his.OWNER_ID);
            // Maps each serial number to its pack quantity, with a missing quantity counted as 0.
            // A serial number that appears twice makes ToDictionary throw.
            var serialQtyDictionay = serialDtos.ToDictionary(n => n.SERIAL_NO, n => n.PACK_QTY.GetValueOrDefault());
            var serialDetails = serialServiceNew.GenerateDetails(data, serialQtyDictionay);

            foreach (var item in serialDetails)
            {
                var serialData = serialDtos.FirstOrDefault(p => p.SERIAL_NO == item.SERIAL_NO);
                // The case ID is copied only when the matching input serial has a non-empty one.
                // Otherwise the generated value is kept.
                if (!string.IsNullOrEmpty(serialData?.CASE_ID))
                {
                    item.INV.CASE_ID = serialData.CASE_ID;
                }

                item.UDF = item.UDF ?? new UDFSettingDTO();
                item.UDF.UDF1 = item.REFERENCE_GUID;
                item.UDF.UDF2 = "R";
            }

            invSerialService.Create(serialDetails);
        }
    }
}
