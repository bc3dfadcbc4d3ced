/*
 * Removes from a list of count detail rows every location and SKU pair that already has a first
 * count (InvCountType.FST) in a matching count order. Init must run first; it keeps the query DTO
 * and moves its end date forward one day. Because of that shift, the exclusive upper bound in the
 * query still covers the whole end day. Exceute collects the LOC and SKU_ID keys of those first
 * counts and returns only the input rows whose key is not among them.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.QUARETOR;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class InvCountGenFirstCountDetailFilterProcess : IDataFilter<inv_count_detail>
    {
        private InvCountFilterQueryDTO queryDTO;
        private CrudRepositoryBase repo;


        public InvCountGenFirstCountDetailFilterProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        public void Init(InvCountFilterQueryDTO queryDTO)
        {
            this.queryDTO = queryDTO;
            // END_INVCOUNT_DATE must have a value, and the shift is made on the caller's DTO
            // object itself.
            queryDTO.END_INVCOUNT_DATE = queryDTO.END_INVCOUNT_DATE.Value.AddDays(1);
        }

        public List<inv_count_detail> Exceute(List<inv_count_detail> data)
        {
            // Status and type arrive as comma-separated lists; every status part must parse as an
            // integer, or Convert.ToInt32 throws.
            int[] status = queryDTO.INVCOUNT_STATUS_SC.Split(",").Select(n => Convert.ToInt32(n)).ToArray();
            string[] type = queryDTO.INVCOUNT_TYPE_SC.Split(",");

            //获取盘点工单
            List<string> invCountIds = repo.GetQueryableByQuery<inv_count>(n => n.INVCOUNT_DATE >= queryDTO.BEGIN_INVCOUNT_DATE && n.INVCOUNT_DATE < queryDTO.END_INVCOUNT_DATE
            && status.Contains(n.INVCOUNT_STATUS_SC) && type.Contains(n.INVCOUNT_TYPE_SC))
                .Select(n => n.INVCOUNT_ID)
                .ToList();

            // With no matching count order nothing is filtered, and the input list itself is
            // returned.
            if (invCountIds.Count == 0)
            { return data; }

            //获取盘点工单明细
            var _invCountDetail = repo.GetQueryableByQuery<inv_count_detail>(n => invCountIds.Contains(n.INVCOUNT_ID) && n.INVCOUNT_DETAIL_TYPE == InvCountType.FST);

            var _data = _invCountDetail.GroupBy(n =>new
                {
                     n.LOC
                    ,n.SKU_ID
                })
                .Select(n => new
                {
                     n.Key.LOC
                    ,n.Key.SKU_ID
                }).ToList();

            var invCountLocSkus = _data.Select(n => CommonMethod.GenerateUniqueKey(n.LOC, n.SKU_ID)).ToHashSet();

            // Example: rows (A1,S1), (A1,S1), (B2,S9) with A1/S1 already counted leave only the
            // B2/S9 row; rows of a kept key stay together, in the order their keys first appear.
            var models = data.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOC, n.SKU_ID));
            var result = new List<inv_count_detail>(data.Count);
            foreach (var item in models)
            {
                if(!invCountLocSkus.Contains(item.Key))
                {
                    result.AddRange(item);
                }
            }

            return result;
        }
    }
}
