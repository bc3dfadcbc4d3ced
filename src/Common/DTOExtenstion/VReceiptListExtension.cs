/*
 * Attaches a v_receipt_list row to each receipt DTO, on the DTO's first property whose type equals
 * dtoType. Receipt IDs and external receipt IDs are read from each DTO by reflection into a
 * temporary receipt. The non-empty IDs are gathered into two lists, and one query fetches the view
 * rows that match either list. Each DTO is then matched by RECEIPT_ID when it has one, and
 * otherwise by its external ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 列表视图属性补全
    /// </summary>
    public class VReceiptListExtension : DTOExtensionAbstract<v_receipt_list>
    {
        public VReceiptListExtension(Type dtoType) : base(dtoType)
        {
        }

        /// <summary>
        /// 业务DTO扩展通用方法
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="objs"></param>
        public override void Extend<TReceiptDTO>(CrudRepositoryBase repo, List<TReceiptDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            var propInfo = typeof(TReceiptDTO).GetProperties().FirstOrDefault(n =>
                n.PropertyType == dtoType);
            if (propInfo == null)
            {
                return;
            }

            Dictionary<TReceiptDTO, receipt> dic = new Dictionary<TReceiptDTO, receipt>();
            var receiptIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TReceiptDTO), "RECEIPT_ID");
            // The external ID is read from EXTERNAL_RECEIPT_ID, falling back to
            // RECEIPT_EXTERNAL_ID; if neither exists, only RECEIPT_ID is used.
            var exReceiptIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TReceiptDTO), "EXTERNAL_RECEIPT_ID");
            if (exReceiptIdProp == null)
            {
                exReceiptIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TReceiptDTO), "RECEIPT_EXTERNAL_ID");
            }
            foreach (var dto in objs)
            {
                var receipt = new receipt();
                if (receiptIdProp != null)
                {
                    var id = receiptIdProp.GetValue(dto);
                    // Convert.ToString turns a null value into an empty string, and the emptiness
                    // checks below then skip it.
                    receipt.RECEIPT_ID = Convert.ToString(id);
                }
                if (exReceiptIdProp != null)
                {
                    var exId = exReceiptIdProp.GetValue(dto);
                    receipt.EXTERNAL_RECEIPT_ID = Convert.ToString(exId);
                }
                dic.Add(dto, receipt);
            }
            var receiptIds = new List<string>();
            var receiptExIds = new List<string>();
            dic.Values.ToList().ForEach((f) =>
            {
                if (!string.IsNullOrEmpty(f.RECEIPT_ID))
                {
                    receiptIds.Add(f.RECEIPT_ID);
                }
                if (!string.IsNullOrEmpty(f.EXTERNAL_RECEIPT_ID))
                {
                    receiptExIds.Add(f.EXTERNAL_RECEIPT_ID);
                }
            });
            // A row is fetched when either its receipt ID or its external ID is listed, so one
            // query covers DTOs identified either way.
            var receipts = repo.GetByQuery<v_receipt_list>(n => receiptIds.Contains(n.RECEIPT_ID) || (receiptExIds.Contains(n.EXTERNAL_RECEIPT_ID)), true, false);
            if (!receipts.Any())
            {
                return;
            }
            foreach (var pair in dic)
            {
                var detail = pair.Value;
                v_receipt_list receipt = new v_receipt_list();
                // The branch depends on the DTO's own RECEIPT_ID: e.g. a DTO with an empty
                // RECEIPT_ID and external ID X1 gets the first row whose EXTERNAL_RECEIPT_ID is
                // X1. The row-side non-empty check keeps a DTO without an external ID from
                // matching a row that also lacks one.
                if (!string.IsNullOrEmpty(detail.RECEIPT_ID))
                {
                    receipt = receipts.FirstOrDefault(n => n.RECEIPT_ID == detail.RECEIPT_ID && !string.IsNullOrEmpty(n.RECEIPT_ID));
                }
                else
                {
                    //RECEIPT_ID为空，只要EXTERNAL_RECEIPT_ID
                    receipt = receipts.FirstOrDefault(n => n.EXTERNAL_RECEIPT_ID == detail.EXTERNAL_RECEIPT_ID && !string.IsNullOrEmpty(n.EXTERNAL_RECEIPT_ID));
                }
                // With no matching row the DTO's property is left as it was; otherwise it gets a
                // new dtoType object mapped from the row.
                if (receipt != null)
                {
                    propInfo.SetValue(pair.Key, WmsAutoMapper.Mapper.Map<v_receipt_list, object>(receipt, Activator.CreateInstance(dtoType)));
                }
            }
        }
    }
}
