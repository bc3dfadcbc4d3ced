/*
 * Splits shipping order detail lines into BOM component lines when a per-owner setting is on,
 * registers the system settings this service reads per owner, and rejects a shipping order whose
 * configured unique field values match a non-cancelled order. Settings are looked up in
 * _cacheSysSetting by the SKU owner, falling back to the owner. GetUniqueFields reads _vorder
 * without a null check, so Init must run before it and before CheckDuplicate, which calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using System.Transactions;
using SCM.Contract.WebWork.ConfigEntity;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Queue;
using SCM.Contract.RabbitMq;
using SCM.Contract.Cloud;
using SCM.WMS7.Service.Common.ConstFile;
using Quantum.FrameWorkCore.BaseClass;
using System.Reflection;
using System.Linq.Expressions;
using SCM.Contract.WebApi;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Excel;

namespace SCM.WMS7.Service
{
    public partial class ShippingOrderService : IShippingOrderService
    {
        /// <summary>
        /// 把某些明细根据BOM拆分
        /// </summary>
        /// <param name="shippingOrderDetailEditDTO"></param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> InitBomDetail(List<ShippingOrderDetailEditDTO> shippingOrderDetailEditDTO)
        {
            // When SYS-10180 is off for the owner, the same list instance is returned untouched.
            if (!IsSettingSwitchOn("SYS-10180"))
            {
                return shippingOrderDetailEditDTO;
            }
            IEnumerable<string> skuIds = shippingOrderDetailEditDTO.Select(s => s.SKU_ID);
            // Only BOMs for SKUs on these details whose SPLIT_CONTORL contains "20" take part in
            // the split.
            List<bom> bomList = _crud.GetByQuery<bom>(b => skuIds.Contains(b.SKU_ID) && b.SPLIT_CONTORL.Contains("20"), true, false);
            if (bomList == null || !bomList.Any())
            {
                return shippingOrderDetailEditDTO;
            }
            IEnumerable<string> bomIDList = bomList.Select(d => d.BOM_ID);
            List<bom_detail> bomDetailList = _crud.GetByQuery<bom_detail>(b => bomIDList.Contains(b.BOM_ID), true, false);
            List<ShippingOrderDetailEditDTO> newshippingOrderDetailEditDTOs = new List<ShippingOrderDetailEditDTO>();
            IEnumerable<string> bomsku = bomList.Select(d => d.SKU_ID);
            // Details whose SKU has no such BOM are kept as they are and come first in the result.
            var noBomList = shippingOrderDetailEditDTO.FindAll(d => !bomsku.Contains(d.SKU_ID));
            if (noBomList != null && noBomList.Any())
            {
                newshippingOrderDetailEditDTOs.AddRange(noBomList);
            }
            // Each matching detail becomes one line per component, and the parent line itself is
            // dropped. For example, a detail with ORDER_QTY 3 and a BOM with components of BOM_QTY
            // 2 and 1 yields lines of 6 and 3, each with BOM_SKU set to the parent SKU.
            bomList.ForEach(d =>
            {
                List<ShippingOrderDetailEditDTO> editDTOs = shippingOrderDetailEditDTO.FindAll(dt => dt.SKU_ID == d.SKU_ID);
                if (editDTOs == null || editDTOs.Count == 0)
                {
                    return;
                }
                List<bom_detail> bomDeatils = bomDetailList.FindAll(b => b.BOM_ID == d.BOM_ID);
                editDTOs.ForEach(bd =>
                {
                    bomDeatils.ForEach(bdl =>
                    {
                        // Each component line starts from the parent detail's fields, then gets
                        // its own SKU, name and scaled quantities.
                        ShippingOrderDetailEditDTO newEditDTO = bd.QtCopy();
                        newEditDTO.SKU_ID = bdl.COMPONENT_SKU_ID;
                        newEditDTO.SKU_NAME = bdl.COMPONENT_SKU_NAME;
                        newEditDTO.ORDER_QTY = bdl.BOM_QTY * newEditDTO.ORDER_QTY;
                        newEditDTO.ORIGINAL_QTY = bdl.BOM_QTY * newEditDTO.ORIGINAL_QTY;
                        newEditDTO.BOM_SKU = bd.SKU_ID;
                        newshippingOrderDetailEditDTOs.Add(newEditDTO);
                    });
                });
            });
            return newshippingOrderDetailEditDTOs;
        }

        private void RegisterSysSetting()
        {
            // The owner comes from the process order's SKU owner, then the order's SKU owner, then
            // the order's owner, and may end up null if none is set.
            string skuOwnerId = _processOrder?.SKU_OWNER_ID;
            if (string.IsNullOrEmpty(skuOwnerId)) {
                skuOwnerId = string.IsNullOrEmpty(order?.SKU_OWNER_ID) ? order?.OWNER_ID : order?.SKU_OWNER_ID;
            }
            _cacheSysSetting.Register(skuOwnerId, "SYS-10016", "SYS-10033", "SYS-10180", "SYS-10002", "SYS-Sony-10001", "SYS-10084", "SYS-10112", "SYS-MIVETRO-10004", "SYS-MIVETRO-10005");
        }
        private void FullSkuOwnerId()
        {
            // Fills an empty SKU_OWNER_ID with OWNER_ID so later owner-keyed lookups have a value.
            _processOrder.SKU_OWNER_ID = string.IsNullOrEmpty(_processOrder.SKU_OWNER_ID) ? _processOrder.OWNER_ID : _processOrder.SKU_OWNER_ID;
        }
        public void Init(v_shipping_list order)
        {
            this._vorder = order;
        }
        public List<string> GetUniqueFields()
        {
            List<string> fieldList = new List<string>();
            string ownerId = string.IsNullOrWhiteSpace(_vorder.SKU_OWNER_ID) ? _vorder.OWNER_ID : _vorder.SKU_OWNER_ID;
            string systemSettings = _cacheSysSetting.Get(ownerId, "SYS-10002")?.VALUE;
            // 如未设置或设定为查重使用系统自带的外部订单ID做唯一约束，则根据外部订单ID查重即可（即使出入库指令单输入了其他唯一字段，也不作为查重依据）
            if ("Y" == systemSettings || string.IsNullOrWhiteSpace(systemSettings))
            {
                return fieldList;
            }
            // "N" means only EXTERNAL_ORDER_ID is used. Any other value is a comma list, so
            // "PO_NO,PO_NO" becomes EXTERNAL_ORDER_ID followed by PO_NO.
            if ("N" != systemSettings)
            {
                var sfields = systemSettings.Split(',').RemoveNull().Distinct().ToList();
                fieldList.AddRange(sfields);
            }
            if (!fieldList.Contains("EXTERNAL_ORDER_ID"))
            {
                // EXTERNAL_ORDER_ID is always part of a non-empty field list and sits first.
                fieldList.Insert(0, "EXTERNAL_ORDER_ID");
            }
            fieldList = fieldList.Distinct().ToList();
            return fieldList;
        }
        public void CheckUniqueFields(List<string> uniqueFields)
        {
            if (uniqueFields == null || !uniqueFields.Any())
            {
                return;
            }
            // Names must match ShippingOrderEditDTO property names exactly, including case.
            List<PropertyInfo> propertyInfoList = typeof(ShippingOrderEditDTO).GetProperties().Where(p => uniqueFields.Contains(p.Name)).ToList();
            List<string> shippingOrderFields = propertyInfoList.Select(p=>p.Name).ToList();
            string notExistsField = uniqueFields.FirstOrDefault(p => !shippingOrderFields.Contains(p));
            // Only the first unmatched name is reported. An empty name does not throw, because the
            // string has no characters.
            if (notExistsField != null && notExistsField.Any())
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000009"), notExistsField));
            }
        }
        public void CheckDuplicate()
        {
            var uniqueFields = GetUniqueFields();
            if (uniqueFields == null || !uniqueFields.Any())
            {
                return;
            }
            // Configured names that are not properties of v_shipping_list are silently left out of
            // the query.
            var duplicatePropertyInfoList = typeof(v_shipping_list).GetProperties().ToList().Where(p => uniqueFields.Contains(p.Name)).ToList();
            // The search starts by excluding cancelled orders, and each unique field with a value
            // is appended to it.
            DefaultLambdaExpression<v_shipping_list> defaultLambdaExpression = new DefaultLambdaExpression<v_shipping_list>(p => p.ORDER_STATUS_SC != CommonStatus.Cancelled);
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
            foreach (PropertyInfo propertyInfo in duplicatePropertyInfoList)
            {
                var val = propertyInfo.GetValue(_vorder, null);
                // Null values and values CommonMethod.CheckIsNull treats as empty are not used as
                // conditions.
                if (val != null && !CommonMethod.CheckIsNull(val.ToString()))
                {
                    defaultLambdaExpression.Append(propertyInfo.Name, val);
                    keyValuePairs.Add(propertyInfo.Name, val.ToString());
                }
            }
            //为了兼容历史数据，设置的唯一索引，如果是空值，不做为删选条件存在
            if (keyValuePairs == null || !keyValuePairs.Any())
            {
                return;
            }
            var orderInfo = _crud.Get<v_shipping_list>(defaultLambdaExpression.GetExpression(), false);

            if (orderInfo != null)
            {
                // A match with the same SHIPPING_ORDER_ID is the order itself, for example when it
                // is being updated, so it is not a duplicate.
                if (_vorder != null && _vorder.SHIPPING_ORDER_ID == orderInfo.SHIPPING_ORDER_ID)
                {
                    return;
                }

                // After a duplicate is found, _vorder points to the existing order when the
                // exception is thrown.
                _vorder = orderInfo;

                string msg = string.Empty;
                foreach (KeyValuePair<string, string> keyValue in keyValuePairs)
                {
                    // The message lists each field's localized label with its value, followed by
                    // the existing order ID, and is thrown with code IN000006.
                    msg += C.R(keyValue.Key) + "：" + keyValue.Value + ",";
                }
                msg += string.Format(C.R("Inbound_000197"), orderInfo.SHIPPING_ORDER_ID);
                throw new BusinessException(msg, "IN000006");
            }
        }

        public bool IsServiceCreate { get; set; }

        public bool IsNewVersion { get; set; }

        /// <summary>
        /// 用於外部 WEBAPI 上傳訂單
        /// </summary>
        private bool isCreateOrder { get; set; }
    }
}
