/*
 * Builds shipping equipment detail rows by joining equipment records with order headers, order
 * details and pick records, and provides private helpers for owner attachment work. The helpers
 * check an owner ID list, confirm each owner exists through the configuration client, fetch owner
 * attachments of related types 1 to 3 and list the types an owner lacks. They also collect
 * contract attachments per owner. All methods read through the shared _repo, and contract keys
 * also use the warehouse GID taken from _unity.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Threading.Tasks;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.Configuration;
using SCM.CFGService;
using SCM.CFGService.IService;
using SCM.Compliance.DTO.DCR;
using SCM.Compliance.DTO.DCR.Dec;
using SCM.Compliance.DTO.DCR.Ims;
using SCM.Compliance.DTO.DCR.InventoryAdjust;
using SCM.Compliance.DTO.SHR.Shipment;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.APIParam;
using SCM.WMS7.DTO.CM;
using SCM.WMS7.DTO.CS;
using SCM.WMS7.DTO.Enumeration;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.InventoryTransaction;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WorkOrder;
using SCM.WMS7.DTO.Stock;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.H110Provider;
using SCM.WMS7.Service.CustomsDeclaration.H56Provider;
using SCM.WMS7.Service.IService;
using SCM.WMS7.SHR;
using SCM.WMS7.SHR.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.InBound;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Contract.WMS7.DTO;
using SCM.WMS7.Service.Stock;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Core.Extensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库单列表查询
    /// </summary>
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        /// <summary>
        /// 查询发货装箱明细列表
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="sedLineIds"></param>
        /// <returns></returns>
        public List<v_shipping_equipment_detail> GetVshippingEquipmentList(List<string> orderIds, List<decimal> sedLineIds, List<string> equNos, List<string> equStatus)
        {
            // The four inputs are logged as JSON before any query runs, so the values sent by the
            // caller are recorded even when the method later throws.
            LogEx.LogInfo($"GetVshippingEquipmentList 传入参数:orderIds【{JsonConvert.SerializeObject(orderIds)}】,sedLineIds【{JsonConvert.SerializeObject(sedLineIds)}】,equNos【{JsonConvert.SerializeObject(equNos)}】,equStatus【{JsonConvert.SerializeObject(equStatus)}】");
            // Only the order ID filter is always applied; each of the three optional filters below
            // narrows the query only when its list is non-null and non-empty.
            var orderEquipmentDatasQuery = _repo.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_equipment_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);

            if (sedLineIds != null && sedLineIds.Any())
            {
                orderEquipmentDatasQuery = orderEquipmentDatasQuery.Where(w => sedLineIds.Contains(w.LINE_ID));
            }
            if (equNos != null && equNos.Any())
            {
                orderEquipmentDatasQuery = orderEquipmentDatasQuery.Where(w => equNos.Contains(w.EQUIPMENT_NO));
            }
            if (equStatus != null && equStatus.Any())
            {
                orderEquipmentDatasQuery = orderEquipmentDatasQuery.Where(w => equStatus.Contains(w.EQIPMENT_STATUS));
            }
            // The composed query runs once here; every later equipment lookup matches against this
            // in-memory list.
            var orderEquipmentDatas = orderEquipmentDatasQuery.ToList();
            LogEx.LogInfo($"GetVshippingEquipmentList orderEquipmentDatas:{orderEquipmentDatas.Count()}");
            // With no matching equipment the method returns an empty list before the header,
            // detail, pick and area views are queried.
            if (orderEquipmentDatas == null || !orderEquipmentDatas.Any())
            {
                return new List<v_shipping_equipment_detail>();
            }

            // Headers, details and picks are loaded for all given orders regardless of the line,
            // equipment number or status filters; those filters take effect only through the
            // equipment match further down.
            var orderDatas = _repo.GetByQuery<v_shipping_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true);

            var orderDetailDatas = _repo.GetByQuery<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true);


            var orderPickDatas = _repo.GetByQuery<v_shipping_pick_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true);

            var zoneIds = orderPickDatas.Select(s => s.ZONE_ID).Distinct().ToList();

            var zoneAreaDatas = _repo.GetByQuery<v_area_detail_distinct>(q => zoneIds.Contains(q.ZONE_ID), true, true);

            var renDetailDataList = new List<v_shipping_equipment_detail>();

            // Each pick record is changed in place. When PICK_UDF8 is blank and PICK_UDF3 parses
            // as a decimal, SED_LINE_ID is taken from it, for example "12" gives 12. When
            // PICK_UDF9 is blank, AREA_ID is filled from PICK_UDF2 in the same way. A value that
            // does not parse leaves the field unchanged.
            orderPickDatas.ForEach(pd =>
            {
                if (string.IsNullOrWhiteSpace(pd.PICK_UDF8))
                {
                    if (pd.PICK_UDF3.ToDecimalOrNull().HasValue)
                    {
                        pd.SED_LINE_ID = pd.PICK_UDF3.ToDecimalOrNull().Value;
                    }
                }

                if (string.IsNullOrWhiteSpace(pd.PICK_UDF9))
                {
                    if (pd.PICK_UDF2.ToDecimalOrNull().HasValue)
                    {
                        pd.AREA_ID = pd.PICK_UDF2.ToDecimalOrNull().Value.ToString();
                    }
                }
            });

            // Picks without a SED_LINE_ID are dropped, and picks sharing line, order, PICK_UDF3
            // and PICK_UDF9 collapse to the first one, so the quantities below come from that
            // single pick and not a sum.
            var orderPickDataList = orderPickDatas.Where(w => w.SED_LINE_ID.HasValue).GroupBy(g => new { g.LINE_ID, g.SHIPPING_ORDER_ID, g.PICK_UDF3, g.PICK_UDF9 }).Select(s => s.First()).ToList();

            foreach (var item in orderDatas)
            {
                // Orders with no qualifying pick produce no output row.
                if (orderPickDataList.Any(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID))
                {
                    var renData = new v_shipping_equipment_detail();
                    // Detail lines are reduced to one per LINE_ID for this order.
                    var orderDetailData = orderDetailDatas.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).GroupBy(g => g.LINE_ID).Select(s => s.First()).ToList();
                    // The header is applied once to a template, and each pick row below starts
                    // from a copy of it so rows do not share state.
                    renData.Extend(item);

                    foreach (var ditem in orderPickDataList.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID))
                    {
                        var renDetailData = renData.QtCopy<v_shipping_equipment_detail>();
                        renDetailData.SED_LINE_ID = ditem.SED_LINE_ID.Value;

                        // A row is emitted only when an equipment record exists for the same order
                        // and SED_LINE_ID.
                        if (orderEquipmentDatas.Any(w => w.SHIPPING_ORDER_ID == ditem.SHIPPING_ORDER_ID && w.SED_LINE_ID == ditem.SED_LINE_ID.Value))
                        {
                            renDetailData.Extend(ditem);
                            // First throws if the pick's LINE_ID has no detail line in this order.
                            renDetailData.Extend(orderDetailData.First(w => w.LINE_ID == ditem.LINE_ID));
                            // The totals are set from the one pick row after the pick and detail
                            // are applied.
                            renDetailData.TOTAL_ALLOCATED_QTY = ditem.ALLOCATED_QTY;
                            renDetailData.TOTAL_PICKED_QTY = ditem.PICKED_QTY;
                            renDetailData.TOTAL_SHIPPED_QTY = ditem.SHIPPED_QTY;
                            // AREA_ID is taken from PICK_UDF9.
                            renDetailData.AREA_ID = ditem.PICK_UDF9;

                            // When several equipment records match the same order and line, only
                            // the first contributes. ACTUAL_SHIP_DATE is set afterwards from the
                            // pick's shipped date.
                            renDetailData.Extend(orderEquipmentDatas.FirstOrDefault(w => w.SHIPPING_ORDER_ID == ditem.SHIPPING_ORDER_ID && w.SED_LINE_ID == ditem.SED_LINE_ID.Value));
                            renDetailData.ACTUAL_SHIP_DATE = ditem.SHIPPED_DATE;

                            renDetailDataList.Add(renDetailData);

                        }
                    }
                }
            }


            return renDetailDataList;
        }

        private void CheckSyncAttachmentParams(List<string> ownerIds)
        {
            // Null and empty lists are rejected with a business error.
            if (ownerIds == null || !ownerIds.Any())
            {
                throw new BusinessException("货主参数不能为空");
            }
            // At most 100 owners are accepted per call, so 101 IDs throw.
            if (ownerIds.Count > 100)
            {
                throw new BusinessException("货主附件处理量每次不能大于100");
            }
        }

        private List<OwnerQueryDTO> CheckGetByOwner(List<string> ownerIds)
        {

            // A single page of up to 500 owners is requested with an IN condition on OwnerID.
            var searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 500;
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "OwnerID", Method = QueryMethod.In, Value = ownerIds.ToArray() });
            var ownerDatas = SCMConfigrationClinet.GetInstance().GetQueryOwnerModeListNoCache(ref searchParameters);

            var tempOwnerIds = ownerDatas.Select(s => { return s.OwnerID; }).Distinct().ToList();

            // Every requested ID must appear in the result. The error message lists each missing
            // ID, and an ID given twice appears twice.
            if (ownerIds.Any(a => !tempOwnerIds.Contains(a)))
            {
                throw new BusinessException("货主:" + string.Join(",", ownerIds.Where(a => !tempOwnerIds.Contains(a)).ToArray()) + "系统中不存在");
            }

            searchParameters = null;
            return ownerDatas;
        }

        private List<AttachmentQueryDTO> GetOwnerAttachment(List<string> ownerIds)
        {
            // The three related types are kept as strings and are the same three checked in
            // BuildSyncAttatchementDatas.
            var relatedTypes = new List<string> { "1", "2", "3" };

            var spAttach = new SearchParameters();
            spAttach.PageInfo.PageSize = 500;
            // Duplicate owner IDs are removed before the IN condition is built, and one page of up
            // to 500 attachments is requested.
            spAttach.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_KEY", Method = QueryMethod.In, Value = ownerIds.Distinct().ToArray() });
            spAttach.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_TYPE", Method = QueryMethod.In, Value = relatedTypes.ToArray() });
            var attachMentDatas = SCMConfigrationClinet.GetInstance().GetAttatchmentByQuery(spAttach);
            spAttach = null;

            return attachMentDatas;
        }

        private List<Tuple<int, string>> BuildSyncAttatchementDatas(List<OwnerQueryDTO> ownerDatas, List<AttachmentQueryDTO> attachMentDatas)
        {
            var needSyncAttchMentDatas = new List<Tuple<int, string>>();
            // For each owner, attachments are matched on OwnerGID, and one tuple of type and
            // OwnerID is added for each of types 1, 2 and 3 that has none. An owner with no
            // attachments therefore yields three tuples.
            foreach (var ownerData in ownerDatas)
            {
                var attachMentData = attachMentDatas.Where(w => w.RELATED_KEY == ownerData.OwnerGID).ToList();
                if (!attachMentData.Any(a => a.RELATED_TYPE == "1"))
                {
                    needSyncAttchMentDatas.Add(new Tuple<int, string>(1, ownerData.OwnerID));
                }
                if (!attachMentData.Any(a => a.RELATED_TYPE == "2"))
                {
                    needSyncAttchMentDatas.Add(new Tuple<int, string>(2, ownerData.OwnerID));
                }
                if (!attachMentData.Any(a => a.RELATED_TYPE == "3"))
                {
                    needSyncAttchMentDatas.Add(new Tuple<int, string>(3, ownerData.OwnerID));
                }
            }

            return needSyncAttchMentDatas;
        }

        private List<Tuple<string, AttachmentQueryDTO>> GetContractAttachment(List<string> ownerIds)
        {
            var ownerAttachments = new List<Tuple<string, AttachmentQueryDTO>>();

            // The warehouse GID prefixes every contract key, giving keys of the form
            // "{whgid}.{CONTRACT_ID}", which are used both in the query and in the matching below.
            var whgid = CommonMethod.GetWhGid(_unity);

            // Contracts are selected where the charged object is one of the owner IDs, and an
            // empty result returns early without calling the attachment service.
            var contracts = _repo.GetByQuery<billing_contract>(q => ownerIds.Contains(q.CHARGE_OBJECT_ID), true, true);

            if (contracts == null || !contracts.Any())
            {
                return new List<Tuple<string, AttachmentQueryDTO>>();
            }
            var spAttach = new SearchParameters();
            // One page of up to 1000 attachments is requested for all contract keys at once.
            spAttach.PageInfo.PageSize = 1000;
            spAttach.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_KEY", Method = QueryMethod.In, Value = contracts.Select(s => { return string.Format("{0}.{1}", whgid, s.CONTRACT_ID); }).ToArray() });
            spAttach.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_TYPE", Method = QueryMethod.EQ, Value = "600" });//600为合同附件
            var contractAttachDatas = SCMConfigrationClinet.GetInstance().GetAttatchmentByQuery(spAttach);
            // When no contract has an attachment, an empty list is returned.
            if (contractAttachDatas == null || !contractAttachDatas.Any())
            {
                return new List<Tuple<string, AttachmentQueryDTO>>();
            }

            spAttach = null;

            // Output follows the order of ownerIds, and within an owner the most recently updated
            // contract comes first. Each contract contributes at most its first attachment,
            // contracts without one are skipped, and a repeated owner ID produces repeated
            // entries.
            foreach (var item in ownerIds)
            {
                foreach (var citem in contracts.Where(w => w.CHARGE_OBJECT_ID == item).OrderByDescending(o => o.UPDATED_DATE).ToList())
                {
                    var attachData = contractAttachDatas.FirstOrDefault(f => f.RELATED_KEY == string.Format("{0}.{1}", whgid, citem.CONTRACT_ID));
                    if (attachData != null)
                    {
                        ownerAttachments.Add(new Tuple<string, AttachmentQueryDTO>(item, attachData));
                    }
                }
            }
            return ownerAttachments;
        }
    }
}
