/*
 * Builds assembly serial detail edit DTOs for assembly pick lines from the serial history of
 * earlier receipts. Init supplies a delegate that returns receipt detail histories grouped under
 * string keys. GenerateDatas looks up the group for the current assembly order and loads the
 * serial histories belonging to those histories. It then pairs them with pick lines that share the
 * same inventory position. Init must be called before GenerateDatas.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class ReceiptHistoryGenerateAssemblySerialDetailProcessor: Common.Processor.GenerateAssemblySerialDetailProcessor.DefaultGenerateAssemblySerialDetailProcessor
    {
        private  IAssemblyOrderRelatedData relatedData;

        private CrudRepositoryBase repo;

        private Func<Dictionary<string, List<receipt_detail_history>>> searchReceiptDetailHistorys;

        /// <summary>
        /// These field names are handed to GenerateUniqueKey for both picks and serial histories,
        /// so both sides are grouped by the same inventory position.
        /// </summary>
        private readonly string[] ivnKeyField = new string[] { "CASE_ID", "KEY_LOT", "LOC", "LOT", "LPN_ID" };

        public ReceiptHistoryGenerateAssemblySerialDetailProcessor(IAssemblyOrderRelatedData assemblyOrderRelatedData,CrudRepositoryBase repo)
        {
            this.relatedData = assemblyOrderRelatedData;
            this.repo = repo;
        }

        public void Init(Func<Dictionary<string, List<receipt_detail_history>>> searchReceiptDetailHistorys)
        {
            this.searchReceiptDetailHistorys = searchReceiptDetailHistorys;
        }

        public override Dictionary<assembly_pick_detail, List<DTO.Edit.AssemblySerialDetailEditDTO>> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails)
        {
            var resultDic = new Dictionary<assembly_pick_detail, List<DTO.Edit.AssemblySerialDetailEditDTO>>();
            var receiptDetailHistoryDic = searchReceiptDetailHistorys();
            var order = relatedData.GetOrder();
            // Example: SKU_ID "S1" and ASSEMBLY_UDF1 "U1" look up "S1-U1"; if no such key exists,
            // the result is empty.
            var key = order.SKU_ID + "-" + order.ASSEMBLY_UDF1;
            if (!receiptDetailHistoryDic.ContainsKey(key))
            {
                return resultDic;
            }
            List<receipt_detail_history> rdhs = receiptDetailHistoryDic[key];
            var implantSerialDetailHistorys = GetReceiptDetialSeraialHistorys(rdhs);
            if (implantSerialDetailHistorys.IsEmpty())
            {
                return new Dictionary<assembly_pick_detail, List<DTO.Edit.AssemblySerialDetailEditDTO>>();
            }
            var implantSerialDetailHistoryDic = implantSerialDetailHistorys.GroupBy(g => g.GenerateUniqueKey(ivnKeyField)).ToDictionary(t => t.Key, v => v.ToList());
            // Only the first pick of each group receives DTOs, one per serial history with the
            // same key. Other picks in the group, and picks without a match, are left out.
            foreach (var item in assemblyPickDetails.GroupBy(g => g.GenerateUniqueKey(ivnKeyField)))
            {
                if (implantSerialDetailHistoryDic.ContainsKey(item.Key))
                {
                    var serialHistorys = implantSerialDetailHistoryDic[item.Key];
                    var pick = item.FirstOrDefault();
                    resultDic.Add(pick, new List<DTO.Edit.AssemblySerialDetailEditDTO>());
                    resultDic[pick] = serialHistorys.Select(s =>
                    {
                        var dto = new DTO.Edit.AssemblySerialDetailEditDTO();
                        // The pick is mapped first and the serial history second, so any member
                        // that both map takes the history's value.
                        WmsAutoMapper.Mapper.Map(pick, dto);
                        WmsAutoMapper.Mapper.Map(s, dto);
                        return dto;
                    }).ToList();
                }
            }
            return resultDic;
        }

        private List<receipt_serial_detail_history> GetReceiptDetialSeraialHistorys(List<receipt_detail_history> detailHistorys)
        {
            var guIds = detailHistorys.Select(s => s.GUID).ToList();
            // Serial histories are matched by RDH_GUID to the GUIDs of the receipt detail
            // histories in the group.
            return repo.GetByQuery<receipt_serial_detail_history>(r => guIds.Contains(r.RDH_GUID));
        }
    }
}
