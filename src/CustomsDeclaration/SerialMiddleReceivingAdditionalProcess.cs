/*
 * Builds inventory serial records for a batch of receipt detail history rows from a list of serial
 * middle rows. Init must run first to supply that list, then Exceute generates serial details,
 * adds carton, pallet and reference values to each, and saves them through the inventory serial
 * service.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.Applications;
using SCM.Contract.WMS7;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DataExchange.Secord;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Inbound;
using System.Collections.Generic;
using System.Linq;
using Configration = SCM.Configration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SerialMiddleReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {

        private IWmsWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private List<Configration.DTO.Query.TTCalvinixSerialMiddleQueryDTO> serialMiddles;
        private SerialServiceNew serialServiceNew;
        private InvSerialService invSerialService;

        public SerialMiddleReceivingAdditionalProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            serialServiceNew = unity.Resolve<SerialServiceNew>();
            invSerialService = unity.Resolve<InvSerialService>();
        }


        public void Init(List<Configration.DTO.Query.TTCalvinixSerialMiddleQueryDTO> serialMiddles)
        {
            this.serialMiddles = serialMiddles;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // With no list, or an empty one, nothing is generated or saved.
            if (serialMiddles == null || !serialMiddles.Any())
            {
                return;
            }
            // Owner and SKU for the whole batch come from the first row, so an empty data list
            // throws here.
            var first = data.First();
            serialServiceNew.Init(first.OWNER_ID, first.SKU_ID, first.OWNER_ID);
            // Keyed by bag code with its quantity; a repeated bag code makes ToDictionary throw
            // before anything is generated.
            var dataDic = serialMiddles.ToDictionary(n => n.BAGCODE, n => n.QTY);
            var serials = serialServiceNew.GenerateDetails(
                data,
                dataDic,
                null,
                null);
            foreach (var item in serials)
            {
                // Each generated serial is matched back to its middle row by serial number equals
                // bag code.
                var ele = serialMiddles.FirstOrDefault(p => p.BAGCODE == item.SERIAL_NO);
                if (!string.IsNullOrEmpty(ele?.CARTON))
                {
                    // The case id is replaced only when the matched row has a non-empty carton.
                    item.INV.CASE_ID = ele.CARTON;
                }
                item.UDF = item.UDF ?? new UDFSettingDTO();
                // The serial's reference guid is copied into UDF1, and the pallet goes into UDF3.
                item.UDF.UDF1 = item.REFERENCE_GUID;
                item.UDF.UDF2 = "M";
                item.UDF.UDF3 = ele.PALLET;
            }
            invSerialService.Create(serials);
        }
    }
}
