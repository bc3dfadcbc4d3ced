/*
 * Pulls ERP stock through the HTTP interface configured in the compare set and stores it as
 * erp_inv_compare_erp_inv rows for CompareProcessor. Init must be called before Execute, because
 * the request body is built from the edit DTO it keeps. The request is rendered from
 * ERP_REQUEST_PARAMETER, the JSON array is cut out of the response, and each element's values are
 * copied onto entity properties through ERP_FIELD_MAPPING. Existing ERP rows are deleted and the
 * new ones inserted only after at least one row was read, so a pull that throws or returns nothing
 * leaves the previous rows in place.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.ThreeCarrierInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Inv.InvCompare
{
    public class PullERPInvProcessor
    {

        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        ICacheInvCompareRelatedData relatedData;
        ParseTemplateData parseTemplateData;
        BaseService baseService;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PullERPInvProcessor(UnitOfWorkWrap<scmwmsContext> unitOfWork, ICacheInvCompareRelatedData relatedData, ParseTemplateData parseTemplateData, BaseService baseService)
        {
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.parseTemplateData = parseTemplateData;
            this.baseService = baseService;
        }

        ERPInvCompareEditDTO editDTO;
        erp_inv_compare_set CompareSet => relatedData.GetCompareSet();

        public void Init(ERPInvCompareEditDTO editDTO)
        {
            this.editDTO = editDTO;
        }

        public void Execute()
        {
            CheckCompareSetExist();
            var erpInvs = BuildERPInvs();

            CheckERPInvsExist(erpInvs);

            // Old rows are removed only here, after CheckERPInvsExist has passed.
            unitOfWork.DeleteAll<erp_inv_compare_erp_inv>();

            unitOfWork.Insert(erpInvs);
        }

        private List<erp_inv_compare_erp_inv> BuildERPInvs()
        {
            var data = GetERPInvData();

            // An empty response, or one without the array, gives an empty list, which
            // CheckERPInvsExist then rejects.
            if (string.IsNullOrEmpty(data))
            {
                return new List<erp_inv_compare_erp_inv>();
            }

            var fieldMap = GetFieldMap();

            var props = typeof(erp_inv_compare_erp_inv).GetProperties().ToDictionary(x => x.Name, x => x);

            var list = new List<erp_inv_compare_erp_inv>();

            foreach (var item in JArray.Parse(data))
            {
                var obj = JObject.Parse(item.ToString());
                var invItem = new erp_inv_compare_erp_inv();
                foreach (var map in fieldMap)
                {
                    // Mapping keys are ERP JSON names and values are entity property names; an
                    // entry with an empty or unknown property name is ignored.
                    if (!string.IsNullOrEmpty(map.Value) && props.ContainsKey(map.Value))
                    {
                        // A missing key or a null value converts to an empty string and leaves the
                        // property at its default.
                        var value = Convert.ToString(obj.GetValue(map.Key));
                        if (!string.IsNullOrEmpty(value))
                        {
                            var prop = props[map.Value];
                            // Each value is converted by the property's type: decimal and DateTime
                            // are parsed from the text, and a value that fails to parse throws and
                            // stops the whole pull before anything is deleted.
                            if (prop.PropertyType.IsDecimal())
                            {
                                prop.SetValue(invItem, Convert.ToDecimal(value));
                            }
                            else if (prop.PropertyType.IsDateTime())
                            {
                                prop.SetValue(invItem, Convert.ToDateTime(value));
                            }
                            else
                            {
                                prop.SetValue(invItem, value);
                            }
                        }
                    }
                }

                invItem.GUID = CommonMethod.GenerateGUID();
                baseService.AutoFillModelData(invItem);
                list.Add(invItem);
            }

            return list;
        }

        private string GetERPInvData()
        {
            var invRequestData = parseTemplateData.Parse(editDTO, CompareSet.ERP_REQUEST_PARAMETER);
            LogEx.LogInfo($"库存对比ERP请求报文:{invRequestData }");
            var respData = HttpRequestHelper.GetWebResponse(CompareSet.ERP_REQUEST_URL, invRequestData);
            LogEx.LogInfo($"库存对比ERP返回结果:{respData}");
            return GetResponseInvData(respData);
        }

        private string GetResponseInvData(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return string.Empty;
            }
            // The array is found by searching for the first mapping key, then taking the nearest [
            // before it and the first ] after it; e.g. with first key SKU,
            // {"data":[{"SKU":"A1","QTY":"5"}]} gives [{"SKU":"A1","QTY":"5"}].
            var idx = response.IndexOf(GetFieldMap().First().Key);
            if (idx == -1)
            {
                return string.Empty;
            }

            var start = response.LastIndexOf("[", idx);

            var end = response.IndexOf("]", idx);

            if (start == -1 || end == -1)
            {
                return string.Empty;
            }

            return response.Substring(start, end - start + 1);
        }

        private Dictionary<string, string> GetFieldMap()
        {
            // The mapping is deserialized again on every call; CreateCompareSet requires
            // ERP_FIELD_MAPPING to be non-empty.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(CompareSet.ERP_FIELD_MAPPING);
        }

        private void CheckCompareSetExist()
        {
            if (CompareSet == null)
            {
                throw new BusinessException("请先设置ERP接口信息");
            }
        }

        private void CheckERPInvsExist(List<erp_inv_compare_erp_inv> erpInvs)
        {
            if (!erpInvs.Any())
            {
                throw new BusinessException("没有获取到ERP库存");
            }
        }

    }
}
