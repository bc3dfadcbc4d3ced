/*
 * Builds the data for a customizable print area from a rule held in the carrier interface's
 * CIS_UDF10. Init reads the rule's @key.value@ tokens into a table name and a field list, and
 * notes whether a FOREACH makes the output a list. Execute then finds the model class by that
 * table name and loads its rows for the given order id. It copies the chosen fields of each row
 * into JSON objects and returns them with the template URL. Execute returns null when the table,
 * fields or template are missing, or when no rows match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Copy;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.ThreeCarrierInterface.ExpandCustomize
{
    public partial class CustomizeModuleProcessor : ICustomizeModuleProcessor
    {
        private IWmsWorkContext _unity;
        private string _id;
        private BusinessOrderType _buinessModule;
        private CarrierInterfaceEditDTO _carrierInterface;
        private string _customizeTemplateUrl;
        private List<ConditionItem> _filter;
        private string _tableName;
        private List<string> _tableFields;
        private bool _isList;
        private bool isExcute;

        private Dictionary<BusinessOrderType, string> _businessPrintDictionary = new Dictionary<BusinessOrderType, string>() { { BusinessOrderType.出货, "SHIPPING_ORDER_ID" }, { BusinessOrderType.入货, "RECEIPT_ID" } };

        private Type _type;
        public Type MoudleType
        {
            get
            {
                // The class is looked up once by name in the model assembly, ignoring case because
                // Analysis uppercases table names, and the result is cached for later calls.
                if (_type == null)
                    _type = Type.GetType($"SCM.WMS7.Model.Models.{_tableName},SCM.WMS7.Model", false, true);

                if (_type == null)
                    throw new BusinessException(_tableName + C.R("不存在"));

                return _type;
            }
        }

        public CustomizeModuleProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
        }
        public void Init(CustomizeModuleInfo customizeModuleInfo)
        {
            _id = customizeModuleInfo.Id;
            _buinessModule = customizeModuleInfo.BusinessModule;
            _carrierInterface = customizeModuleInfo.carrierInterface;
            _customizeTemplateUrl = customizeModuleInfo.CustomizeTemplateUrl;
            _filter = customizeModuleInfo.Filter;
            _tableFields = new List<string>();
            Analysis();
            // Execute does nothing unless a table, at least one field and a template URL are all
            // known.
            isExcute = !string.IsNullOrEmpty(_tableName) && !_tableFields.IsEmpty() && !string.IsNullOrEmpty(_customizeTemplateUrl);
        }
        private void Analysis()
        {
            // With no rule, the table and fields stay empty, so Execute stays switched off.
            if (_carrierInterface == null || _carrierInterface.CIS_UDF10.IsEmpty())
                return;


            var exp = _carrierInterface.CIS_UDF10;

            _isList = exp.Contains("FOREACH", StringComparison.OrdinalIgnoreCase);

            // For "@TABLE.shipping_order@ @FIELD.sku@" the tokens are "TABLE.shipping_order" and
            // "FIELD.sku", which give table SHIPPING_ORDER and field SKU.
            foreach (var item in GetValue(_carrierInterface.CIS_UDF10, "@", "@"))
            {
                // A dot after the first character ensures a non-empty key. Only the parts before a
                // second dot are used, and a later TABLE token overwrites an earlier one.
                if (!string.IsNullOrEmpty(item) && item.Contains(".") && item.IndexOf('.') > 0)
                {
                    var split = item.Split('.');

                    var key = split[0].ToUpper();
                    var value = split[1].ToUpper();

                    if (key.Contains("TABLE", StringComparison.OrdinalIgnoreCase))
                        _tableName = value;

                    if (key.Contains("FIELD", StringComparison.OrdinalIgnoreCase) && !_tableFields.Contains(value))
                    {
                        _tableFields.Add(value);
                    }
                }
            }
        }

        private List<string> GetValue(string str, string s, string e)
        {
            List<string> list = new List<string>();
            // The lazy (.*?) stops at the nearest closing delimiter, so each pair of delimiters
            // yields one token; s and e go into the pattern unescaped.
            string pattern = s + "(.*?)" + e;

            foreach (Match item in Regex.Matches(str, pattern))
            {
                list.Add(item.Groups[1].Value);
            }
            return list;
        }
        public CustomizeAreaPrintInfo Execute()
        {
            if (!isExcute)
                return null;

            // Fails with the list of fields the model lacks before any data is read.
            CheckFieldsExist(_tableFields);

            IDynamicRepository repo = CreateRepo(MoudleType);

            IList list = GetData(repo);
            if (list.IsEmpty())
                return null;

            List<JObject> result = new List<JObject>();
            foreach (var item in list)
            {
                var jObject = new JObject();
                foreach (var key in _tableFields)
                {
                    // Property names are matched case-sensitively, so the uppercased field names
                    // must match the property names exactly.
                    var property = MoudleType.GetProperty(key);

                    if (property == null)
                        throw new BusinessException(C.R("字段" + key + "在表" + _tableName + "不存在"));

                    var value = property.GetValue(item);

                    // Null strings become empty, null decimals become 0 and null dates become
                    // default(DateTime); properties of any other type are left out of the object.
                    if (property.IsString())
                        jObject.Add(key, Convert.ToString(value));
                    else if (property.IsDecimal())
                        jObject.Add(key, value == null ? 0 : Convert.ToDecimal(value));
                    else if (property.IsDateTime())
                        jObject.Add(key, value == null ? default(DateTime) : Convert.ToDateTime(value));
                }
                result.Add(jObject);
            }

            return new CustomizeAreaPrintInfo()
            {
                Content = GetCustomizePrintContent(result),
                TemplateUrl = _customizeTemplateUrl,
            };
        }
        private string GetCustomizePrintContent(List<JObject> jsonObjects)
        {
            // List rules wrap all rows under Details; otherwise only the first row's object is
            // sent.
            if (_isList)
                return "{\"Details\":" + JsonConvert.JsonSerializer(jsonObjects, false) + "}";
            else
                return JsonConvert.JsonSerializer(jsonObjects.FirstOrDefault(), false);
        }

        private void CheckFieldsExist(List<string> fields)
        {
            // The fields reported are the ones with no same-named public property on the model.
            var exceptFileds = fields.Except(MoudleType.GetProperties().Where(x => fields.Contains(x.Name)).Select(x => x.Name)).ToList();
            if (!exceptFileds.IsEmpty())
                throw new BusinessException(MoudleType.Name + C.R("不包含") + C.R("字段") + exceptFileds.Plain());
        }

        /// <summary>
        /// A repository of the module's table type (MoudleType), chosen at run time.
        /// </summary>
        private IDynamicRepository CreateRepo(Type modelType)
        {
            // Closes DynamicRepository<> over the model type and asks the service provider for it;
            // GetService gives null when that type isn't registered.
            return (IDynamicRepository)_unity.ServiceProvider.GetService(typeof(DynamicRepository<>).MakeGenericType(modelType));
        }

        private IList GetData(IDynamicRepository repo)
        {
            // Rows are always limited to this order id under the module's key column. Only 出货 and
            // 入货 have an entry here, and any other module uses SHIPPING_ORDER_ID.
            var filters = new List<ConditionItem>
            {
                new ConditionItem { Field = _businessPrintDictionary.TryGetValue(_buinessModule, out var keyField) ? keyField : "SHIPPING_ORDER_ID", Value = _id }
            };

            if (!_filter.IsEmpty())
                filters.AddRange(_filter);

            return repo.Search(new QueryModel { Items = filters });
        }
    }
}
