/*
 * Attaches a receipt_detail_lot to each receipt detail DTO. Every DTO is mapped to a
 * receipt_detail, and lots for all of their receipt IDs are loaded in one query. The lot matching
 * both RECEIPT_ID and LINE_ID is mapped into a new dtoType object and set on the DTO's property of
 * that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 入库明细批次属性补全
    /// </summary>
    public class ReceiptDetailLotExtension : DTOExtensionAbstract<receipt_detail>
    {
        public ReceiptDetailLotExtension(Type dtoType) : base(dtoType)
        {
        }

        /// <summary>
        /// 业务DTO扩展通用方法
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="objs"></param>
        public override void Extend<TReceiptDetailDTO>(CrudRepositoryBase repo, List<TReceiptDetailDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            var propInfo = typeof(TReceiptDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propInfo == null)
            {
                return;
            }
            Dictionary<receipt_detail, TReceiptDetailDTO> dic = new Dictionary<receipt_detail, TReceiptDetailDTO>();
            foreach (var dto in objs)
            {
                // Mapping errors are not caught here, so a single DTO that fails to map ends the
                // whole call.
                dic.Add(WmsAutoMapper.Mapper.Map<TReceiptDetailDTO, receipt_detail>(dto), dto);
            }
            var receiptIds = dic.Keys.Select(n => n.RECEIPT_ID).ToList();
            var details = repo.GetByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID), true, false);
            foreach (var pair in dic)
            {
                var detail = pair.Key;
                // Only the first lot with the same receipt and line is used; a DTO without a lot
                // keeps its property unchanged.
                var lot = details.FirstOrDefault(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);
                if (lot != null)
                {
                    var objDto = WmsAutoMapper.Mapper.Map<receipt_detail_lot, object>(lot, Activator.CreateInstance(dtoType));
                    propInfo.SetValue(pair.Value, objDto);
                }
            }
        }
    }
}
