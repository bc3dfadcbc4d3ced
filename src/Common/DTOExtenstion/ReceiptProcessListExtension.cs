/*
 * Fills a collection property on each receipt-list DTO with that receipt's process records. Each
 * DTO is mapped to v_receipt_list to read its RECEIPT_ID. The process rows for all those IDs are
 * fetched in one query, and each matching row is mapped into a new DtoType instance and appended
 * to its DTO's collection.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 收货单处理进程扩展
    /// </summary>
    public class ReceiptProcessListExtension : DTOExtensionAbstract<v_receipt_list>
    {
        public ReceiptProcessListExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TVReceiptListDTO>(CrudRepositoryBase repo, List<TVReceiptListDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // The mapped list keeps the order of objs, so index i in both refers to the same
            // receipt in the loop below.
            var receiptList = objs.Select(o => WmsAutoMapper.Mapper.Map<TVReceiptListDTO, v_receipt_list>(o)).Select(o => o).ToList<v_receipt_list>();
            // Only the first property whose type equals propType is filled; if there is none, the
            // DTOs stay unchanged.
            var prop = typeof(TVReceiptListDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (prop == null)
            {
                return;
            }
            var receiptIds = receiptList.Select(n => n.RECEIPT_ID).ToList();
            // Rows are ordered by SEQ_NO descending, so each DTO's collection receives its
            // processes highest sequence first.
            var list = repo.GetByQuery<receipt_process_list>(p => receiptIds.Contains(p.RECEIPT_ID)).OrderByDescending(p => p.SEQ_NO);
            if (list == null)
            {
                return;
            }
            for (var i = 0; i < receiptList.Count; i++)
            {
                var receipt = receiptList[i];
                var dto = objs[i];
                var listNew = list.Where(p => p.RECEIPT_ID == receipt.RECEIPT_ID).ToList();
                foreach (var detailProcess in listNew)
                {
                    if (prop.PropertyType == typeof(ArrayList))
                    {
                        if (prop.GetValue(dto) == null)
                        {
                            // The collection is created only when a matching process row exists,
                            // so a DTO without rows keeps its current value.
                            prop.SetValue(dto, new ArrayList());
                        }
                        var pList = (IList)prop.GetValue(dto);
                        //使用AutoMapper获得指定DTO类型的新的DTO对象
                        var mappedSourceObj = WmsAutoMapper.Mapper.Map(detailProcess, Activator.CreateInstance(DtoType));
                        pList.Add(mappedSourceObj);
                    }
                }
            }
        }
    }
}
