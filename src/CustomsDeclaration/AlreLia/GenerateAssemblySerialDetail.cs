/*
 * Builds the serial-number rows to record for an assembly order, keyed by the pick line each
 * belongs to. It overrides the default generator. Init registers the assembly id with the shared
 * related-data object and stores the lot attribute and the assembly input. GenerateDatas then
 * filters the requested serials against those already recorded and loads the matching inventory
 * serials in one query. It fills one edit DTO per new serial from inventory, pick, lot and input
 * data, and returns null when there is nothing to generate.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblySerialDetailProcessor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class GenerateAssemblySerialDetail : DefaultGenerateAssemblySerialDetailProcessor
    {
        private string lotAttr09;

        private List<AssemblyOrderAssemblyApiDTO> assemblys;

        private IAssemblyOrderRelatedData relatedData;

        private CacheLotData lotData;

        private CrudRepositoryBase repo;




        public GenerateAssemblySerialDetail(IAssemblyOrderRelatedData relatedData,
           CacheLotData lotData, CrudRepositoryBase repo)
        {
            this.relatedData = relatedData;
            this.lotData = lotData;
            this.repo = repo;
        }
        /// <summary>
        /// Must run before GenerateDatas, which reads the lotAttr09 and assemblys values set here.
        /// </summary>
        public void Init(string assemblyId, string lotAttr09, List<AssemblyOrderAssemblyApiDTO> assemblys)
        {
            relatedData.Register(assemblyId);
            this.lotAttr09 = lotAttr09;
            this.assemblys = assemblys;
        }

        public override Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(AssemblyDetailList assemblyDetail)
        {
            // Returns null when there is no detail, no input, or no input entry with serial
            // numbers.
            if (assemblyDetail == null ||
                StringHelper.IsEmpty(assemblys) ||
                !assemblys.Any(a => !StringHelper.IsEmpty(a.SerialNos)))
            {
                return null;
            }
            var pick2SerialNosDic = new Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>>();

            // 已有的序列号（序号表的）排除掉
            var alreadySerialNos = GetSerialNos().Select(s => s.SERIAL_NO).ToList();

            // Flattens every requested serial number not yet recorded for this lot attribute. If
            // all of them are already recorded, nothing is generated.
            var assemblySerialNos = assemblys
                .Where(w => !StringHelper.IsEmpty(w.SerialNos))
                .SelectMany(s => s.SerialNos?.Where(w => !alreadySerialNos.Contains(w))).ToList();

            if (StringHelper.IsEmpty(assemblySerialNos))
            {
                return null;
            }

            if (string.IsNullOrEmpty(lotAttr09))
            {
                lotAttr09 = assemblyDetail.Detail?.Lot?.LOT_ATTR09;
            }
            var invSerials = repo.GetByQuery<inv_serial>(a => assemblySerialNos.Contains(a.SERIAL_NO)).ToList();

            // 已经生成的序列号
            var existSerialNos = relatedData.GetSerialDetails().Select(s => s.SERIAL_NO).ToList();
            // Picks are grouped by SKU and matched to the input entry with the same SkuId. Only
            // the first pick of each group receives that entry's serials. Here the exclusion list
            // holds all recorded serial details, whatever their lot attribute.
            foreach (var pickGr in assemblyDetail.Picks.Keys.GroupBy(g => g.SKU_ID))
            {
                var assembly = assemblys.FirstOrDefault(f => f.SkuId == pickGr.Key);
                if (StringHelper.IsEmpty(assembly.SerialNos))
                {
                    continue;
                }
                var pick = pickGr.FirstOrDefault();
                // Serials come from AssemblyExtendInfos, not from SerialNos. Entries with an empty
                // serial, or with one already recorded, are dropped.
                var serials = assembly.AssemblyExtendInfos.Where(w => !existSerialNos.Contains(w.SerialNo) && !string.IsNullOrEmpty(w.SerialNo)).Select(s =>
                {
                    AssemblySerialDetailEditDTO serial = new AssemblySerialDetailEditDTO();

                    var invSerial = invSerials.FirstOrDefault(f => f.SERIAL_NO == s.SerialNo);
                    serial.SERIAL_NO = s.SerialNo;
                    if (invSerial != null)
                    {
                        // Fields are applied in this order: inventory serial, pick, cached lot
                        // attributes, then the detail's lot. LOT_ATTR09 is then set to the
                        // resolved value, and EXTERNAL_LOT is taken from the input only when it is
                        // non-empty.
                        serial.Extend(invSerial);
                    }
                    serial.Extend(pick);

                    var lotAttribute = lotData.GetLot(pick.LOT);
                    if (lotAttribute != null)
                    {
                        serial.Extend(lotAttribute);
                    }
                    serial.Extend(assemblyDetail.Detail.Lot);
                    serial.LOT_ATTR09 = lotAttr09;

                    if (!string.IsNullOrEmpty(s.ExternalLot))
                    {
                        serial.EXTERNAL_LOT = s.ExternalLot;
                    }
                    return serial;
                });

                // ToList runs the projection here, so each DTO is built once and the list stored
                // under its pick.
                pick2SerialNosDic.Add(pick, serials.ToList());


            }
            return pick2SerialNosDic;
        }

        /// <summary>
        /// Returns the serial details already recorded through relatedData whose LOT_ATTR09 equals
        /// the current field value.
        /// </summary>
        private List<assembly_serial_detail> GetSerialNos()
        {

            return relatedData.GetSerialDetails().Where(w => w.LOT_ATTR09 == this.lotAttr09).ToList();

        }
    }
}
