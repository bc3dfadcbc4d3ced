/*
 * Works out which table or view a billing price method reads its values from. The key stored by
 * SetBillingPriceMethod or SetValueTable is looked up in billing_table. If that row names a DTO
 * class, ConvertTableByTableDto maps it to a fixed view; otherwise the key itself is used.
 * GetFieldTableByClass returns a class name instead when a SKU property is given. A setter must
 * run before any lookup, because the key is instance state.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Receipt;
using SCM.WMS7.Service.Shipping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 根据数据源表约束
    /// </summary>
    public class BillingTableConstraintService
    {
        private CrudRepositoryBase _repo;
        private billing_price_method _priceMethodModel;
        /// <summary>
        /// Id of the billing_table row, and also the fallback table name when that row gives no
        /// DTO.
        /// </summary>
        private string _valueTable;

        public BillingTableConstraintService(CrudRepositoryBase repo)
        {
            this._repo = repo;
        }

        public void SetBillingPriceMethod(billing_price_method priceMethodModel)
        {
            this._priceMethodModel = priceMethodModel;
            SetValueTable(priceMethodModel.VALUE_TABLE);
        }

        public void SetValueTable(string valueTable)
        {
            this._valueTable = valueTable;
        }

        public string GetTableByBillingPriceMethod()
        {
            // If no row is found, tableModel is null, the null-conditional yields null, and the
            // key is used as the table name.
            var tableModel = this._repo.GetByID<billing_table>(_valueTable);

            var dataTable = tableModel?.VALUE_TABLE_DTO;
            // An empty or missing VALUE_TABLE_DTO falls back to the key; otherwise the DTO name is
            // converted, for example "ShippingOrderEditDTO" becomes "v_shipping_list".
            if (dataTable.IsNullOrEmpty())
            {
                dataTable = _valueTable;
            }
            else
            {
                dataTable = ConvertTableByTableDto(dataTable);
            }

            return dataTable;
        }

        /// <summary>
        /// 如果值为DTO类，则转换为表名
        /// </summary>
        /// <param name="tableDto"></param>
        /// <returns></returns>
        public string ConvertTableByTableDto(string tableDto)
        {
            //忽略值为表名的
            if (!tableDto.Contains("DTO"))
            {
                // Names without the exact, case-sensitive text "DTO" are treated as table names
                // and returned unchanged.
                return tableDto;
            }

            // Matches the exact class name through nameof, so renaming one of these DTO classes
            // changes the name that is matched.
            switch (tableDto)
            {
                case nameof(ReceiptEditDTO):
                    return "v_receipt_list";
                case nameof(ReceiptDetailEditDTO):
                    return "v_receipt_detail_list";
                case nameof(ReceiptDetailHistoryQueryDTO):
                    return "v_receipt_detail_history";

                case nameof(ShippingOrderEditDTO):
                    return "v_shipping_list";
                case nameof(ShippingOrderDetailEditDTO):
                    return "v_shipping_detail_list";
                case nameof(ShippingPickDetailQueryDTO):
                    return "v_shipping_pick_list";
                case nameof(ShippingDetailHistoryQueryDTO):
                    return "v_shipping_detail_history";

                default:
                    // Any other name containing "DTO" throws a BusinessException whose localized
                    // message names the missing mapping.
                    throw new BusinessException(C.R($"缺少{tableDto}的配置"));
            }
        }

        /// <summary>
        /// With a SKU property, the result is the name of the first class that declares fieldName,
        /// not a table name; without one, it is the value-table lookup above.
        /// </summary>
        public string GetFieldTableByClass(BillingPriceMethodDTO priceMethodModel, string fieldName, PropertyInfo skuPropInfo, params Type[] classTypes)
        {
            string tableName;
            //如果包含sku属性，就对sku的表名进行查找
            if (skuPropInfo != null)
            {
                //调整数据为对应表名
                tableName = GetModelName(fieldName, classTypes.ToList());

            }
            else
            {
                tableName = GetTableByBillingPriceMethod();
            }
            return tableName;
        }




        /// <summary>
        /// 根据对象列表，返回字段所在的类名
        /// </summary>
        /// <param name="field"></param>
        /// <param name="oraTypes"></param>
        /// <returns></returns>
        private string GetModelName(string field, List<Type> oraTypes)
        {
            // A null type list or an empty field name gives null rather than a class name.
            if (oraTypes == null || string.IsNullOrEmpty(field))
            {
                return null;
            }
            foreach (var item in oraTypes)
            {
                // Types are checked in the order given, and GetProperty matches public properties
                // by exact, case-sensitive name; the first type that has the property wins.
                if (item.GetProperty(field) != null)
                {
                    return item.Name;
                }
            }

            // If no type has the field, the first type's name is returned; an empty list makes
            // First throw an InvalidOperationException.
            return oraTypes.First().Name;
        }



    }
}
