/*
 * Copies each receipt detail's user-defined-field row onto a property of its DTO. Extend maps
 * every DTO to a receipt_detail to get its receipt and line ids. It loads the receipt_detail_udf
 * rows for those receipts in one query, then matches the rows back to the DTOs in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.Logging;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 收货单Extension
    /// 被用于收货单数据扩充
    /// </summary>
    public class ReceiptDetailUdfExtension : DTOExtensionAbstract<receipt_detail>
    {
        public ReceiptDetailUdfExtension(Type dtoType)
            : base(dtoType)
        {
        }

        /// <summary>
        /// extend
        /// </summary>
        public override void Extend<TReceiptDetailDTO>(CrudRepositoryBase repo, List<TReceiptDetailDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            //判断是否需要进行属性赋值
            PropertyInfo propertyInfo = typeof(TReceiptDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propertyInfo == null)
            {
                return;
            }

            //讲相应的Dto的值转换为Entity
            Dictionary<receipt_detail, TReceiptDetailDTO> properties = new Dictionary<receipt_detail, TReceiptDetailDTO>();
            foreach (var obj in objs)
            {
                properties.Add(WmsAutoMapper.Mapper.Map<TReceiptDetailDTO, receipt_detail>(obj), obj);
            }

            var receiptIds = properties.Keys.Select(n => n.RECEIPT_ID).ToList();

            //根据收货单Ids查询所有相应的收货单明细
            List<receipt_detail_udf> details = repo.GetByQuery<receipt_detail_udf>(c => receiptIds.Contains(c.RECEIPT_ID));

            foreach (var prop in properties)
            {
                receipt_detail receipt = prop.Key;
                receipt_detail_udf detailUdf = details.FirstOrDefault(n => n.RECEIPT_ID == receipt.RECEIPT_ID && n.LINE_ID == receipt.LINE_ID);
                if (detailUdf == null)
                {
                    continue;
                }

                object tDto = WmsAutoMapper.Mapper.Map<receipt_detail_udf, object>(detailUdf, Activator.CreateInstance(dtoType));
                propertyInfo.SetValue(prop.Value, tDto);
            }
        }
    }
}
