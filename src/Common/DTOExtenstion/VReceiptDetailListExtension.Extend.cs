/*
 * Fills a list-typed property on each DTO with receipt detail view rows, matched by RECEIPT_ID or
 * by an external receipt id. The ids are read by reflection into a temporary receipt for each DTO
 * and collected into two lists. One query loads the rows that match either list. Each DTO then
 * takes the rows for its RECEIPT_ID when it has one, and for its external id otherwise; the rows
 * are sorted by LINE_ID and mapped to new DtoType instances.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Modules;
using SCM.WMS7.Service.Common.DTOExtenstion.DTO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class VReceiptDetailListExtension : DTOExtensionAbstract<v_receipt_detail_list>
    {
        public VReceiptDetailListExtension(Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TDetailDTO>(CrudRepositoryBase repo, List<TDetailDTO> objs)
        {
            if (objs == null)
                return;
            var detailDtoPropertyInfo = typeof(TDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (detailDtoPropertyInfo == null)
            {
                return;
            }
            var dtoReceiptPair = new Dictionary<TDetailDTO, receipt>();

            // Either id property may be absent. If both are missing, both id lists stay empty and
            // no DTO is filled.
            var receiptIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "RECEIPT_ID");
            // The external id may be named EXTERNAL_RECEIPT_ID or RECEIPT_EXTERNAL_ID. If the DTO
            // has both, the first name wins.
            var receiptExIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "EXTERNAL_RECEIPT_ID");
            if (receiptExIdProperty == null)
                receiptExIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "RECEIPT_EXTERNAL_ID");

            foreach (var item in objs)
            {
                // This receipt only carries the two ids used for matching and is not passed to the
                // repository.
                receipt receipt = new receipt();
                if (receiptIdProperty != null)
                {
                    var col = receiptIdProperty.GetValue(item);
                    receipt.RECEIPT_ID = Convert.ToString(col);
                }
                if (receiptExIdProperty != null)
                {
                    var col = (receiptExIdProperty.GetValue(item));
                    receipt.EXTERNAL_RECEIPT_ID = Convert.ToString(col);
                }
                // Keyed by the DTO instance, so Add throws if objs contains the same object twice.
                dtoReceiptPair.Add(item, receipt);
            }
            List<string> receiptIds = new List<string>();
            List<string> receiptExIds = new List<string>();
            dtoReceiptPair.Values.ToList().ForEach(f =>
            {
                // Null or empty ids are left out, so a DTO that lacks one id still adds its other
                // id to the query.
                if (!string.IsNullOrEmpty(f.RECEIPT_ID))
                    receiptIds.Add(f.RECEIPT_ID);
                if (!string.IsNullOrEmpty(f.EXTERNAL_RECEIPT_ID))
                    receiptExIds.Add(f.EXTERNAL_RECEIPT_ID);
            });
            // The two conditions are joined by OR, so rows found through an external id can sit
            // alongside rows found by RECEIPT_ID.
            List<v_receipt_detail_list> details = repo.GetByQuery<v_receipt_detail_list>(n => receiptIds.Contains(n.RECEIPT_ID) || receiptExIds.Contains(n.EXTERNAL_RECEIPT_ID), true);
            if (!details.Any())
                return;
            foreach (var pair in dtoReceiptPair)
            {
                receipt detail = pair.Value;
                List<v_receipt_detail_list> detailobjs = new List<v_receipt_detail_list>();
                // RECEIPT_ID takes precedence: a DTO with RECEIPT_ID R1 and external id E9
                // receives only R1 rows, even if E9 rows were loaded. The external id is used only
                // when RECEIPT_ID is empty. The non-empty checks on the rows stop blank row ids
                // from matching a DTO that has neither id.
                if (!string.IsNullOrEmpty(detail.RECEIPT_ID))
                    detailobjs = details.Where(n => n.RECEIPT_ID == detail.RECEIPT_ID && !string.IsNullOrEmpty(n.RECEIPT_ID)).ToList();
                else
                    detailobjs = details.Where(n => n.EXTERNAL_RECEIPT_ID == detail.EXTERNAL_RECEIPT_ID && !string.IsNullOrEmpty(n.EXTERNAL_RECEIPT_ID)).ToList();
                // A DTO with no matching rows keeps its property unchanged.
                if (detailobjs == null || detailobjs.Count == 0)
                    continue;
                detailobjs = detailobjs.OrderBy(p => p.LINE_ID).ToList();
                // propType must be an IList type with a parameterless constructor for this cast
                // and the Adds below to work.
                IList list = Activator.CreateInstance(this.propType) as IList;
                detailobjs.ForEach(detail =>
                {
                    list.Add(WmsAutoMapper.Mapper.Map(detail, Activator.CreateInstance(this.DtoType)));
                });
                detailDtoPropertyInfo.SetValue(pair.Key, list);
            }
        }

    }
}
