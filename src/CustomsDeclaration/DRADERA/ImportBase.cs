/*
 * Imports rows of type T into orders of type OT. SetData loads the SKUs, vendors, customers and
 * existing orders that the rows name, using four parallel tasks. It then stamps each row with its
 * SKU's owner and groups the rows into _processDataDic by the key built from KeyFields. Exceute
 * then runs FilterData, RemoveOpenOrder, BuildOrders and CreatOrders in that order, so SetData
 * must be called first. Failing rows are recorded in _results as IS_OK "N" entries keyed by their
 * GUID, and their groups are dropped from _processDataDic so that later steps skip them.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA
{
    public abstract partial class ImportBaseService<T, OT, RET> where T : ImportBaseDTO
        where RET : class
    {
        protected IWmsWorkContext _unity;

        /// <summary>
        /// Collects only error results, and nothing here clears it; Results exposes this same list.
        /// </summary>
        protected List<SyncResult> _results;

        protected List<SkuInfo> _skuInfos;

        protected List<CustomerInfo> _customerInfos;

        protected List<VendorInfo> _vendorInfos;

        /// <summary>
        /// Filled by the subclass's LoadOrderInfo; FilterData removes from it the rows that
        /// CheckOrder returned for a rejected group.
        /// </summary>
        protected List<OT> _orderInfo;

        /// <summary>
        /// Maps each group key to the rows sharing it; a group is accepted or rejected as a whole.
        /// </summary>
        protected Dictionary<string, List<T>> _processDataDic;

        /// <summary>
        /// Must name a public property of T, because its value is read by reflection in SetData and
        /// in the external-id overload of AddErrorResults.
        /// </summary>
        protected abstract string ExternalIdField { get; }

        protected abstract string[] KeyFields { get; }

        public List<SyncResult> Results
        {
            get
            {
                return _results;
            }
        }

        public ImportBaseService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._results = new List<SyncResult>();
        }

        public void SetData(List<T> datas)
        {
            List<string> skuIds = datas.Select(x => x.SKU_ID).ToList();

            // The external id is read through reflection, so the property can differ per subclass,
            // and a null value would fail on ToString.
            List<string> externalIds = datas.Select(x => typeof(T).GetProperty(ExternalIdField).GetValue(x).ToString()).ToList();

            List<string> vendorIds = datas.Select(x => x.VENDOR_ID).RemoveNull().ToList();

            List<string> customerIds = datas.Select(x => x.CUSTOMER_ID).RemoveNull().ToList();

            // Each load gets its own context from MultiTaskFactory, and each load writes a
            // different field, so the four tasks share no writes; Wait blocks until all four have
            // finished before any field is read.
            Task.WhenAll(new List<Task>
                         {
                             MultiTaskFactory.RunTask(_unity,taskUnity=>{ LoadSkuInfo(taskUnity,skuIds);}),
                             MultiTaskFactory.RunTask(_unity,taskUnity=>{ LoadOrderInfo(taskUnity,externalIds);}),
                             MultiTaskFactory.RunTask(_unity,taskUnity=>{ LoadVendorInfo(taskUnity,vendorIds);}),
                             MultiTaskFactory.RunTask(_unity,taskUnity=>{ LoadCustomerInfo(taskUnity,customerIds);})
                         }).Wait();


            // A row whose SKU was not found gets its own error result and is taken out before
            // grouping, so it never reaches FilterData.
            List<T> unExistsSkuDatas = datas.Where(x => !_skuInfos.Select(y => y.SKU_ID).Contains(x.SKU_ID)).ToList();

            if (!unExistsSkuDatas.IsEmpty())
            {
                datas.RemoveAll(unExistsSkuDatas);

                unExistsSkuDatas.ForEach(d =>
                {
                    AddErrorResult(d, C.R("货品[" + d.SKU_ID + "]不存在"));
                });
            }

            foreach (var data in datas)
            {
                // Only rows with a known SKU remain at this point, so FirstOrDefault finds a match
                // and the row inherits that SKU's owner.
                data.OWNER_ID = _skuInfos.FirstOrDefault(x => x.SKU_ID == data.SKU_ID).OWNER_ID;
            }

            _processDataDic = datas.GroupBy(x => x.GenerateUniqueKey(KeyFields)).ToDictionary(x => x.Key, y => y.ToList());
        }

        public void Exceute()
        {
            FilterData();

            RemoveOpenOrder();

            BuildOrders();

            AddErrorResults<RET>(CreatOrders());
        }

        protected abstract void LoadOrderInfo(IWmsWorkContext unity, List<string> externalIds);

        /// <summary>
        /// The SKUs the imported rows name (owner, code, name), read like LoadOrderInfo in the task's own context.
        /// </summary>
        protected virtual void LoadSkuInfo(IWmsWorkContext unity, List<string> skuIds)
        {
            this._skuInfos = unity.Resolve<CrudRepositoryBase>()
                .GetQueryableByQuery<sku>(x => skuIds.Contains(x.SKU_ID), false)
                .Select(x => new SkuInfo { OWNER_ID = x.OWNER_ID, SKU_ID = x.SKU_ID, SKU_NAME = x.SKU_NAME })
                .ToList();
        }

        /// <summary>
        /// The vendors the imported rows name, with their active flag for FilterData.
        /// </summary>
        protected virtual void LoadVendorInfo(IWmsWorkContext unity, List<string> vendorIds)
        {
            this._vendorInfos = unity.Resolve<CrudRepositoryBase>()
                .GetQueryableByQuery<vendor>(x => vendorIds.Contains(x.VENDOR_ID), false)
                .Select(x => new VendorInfo { VENDOR_ID = x.VENDOR_ID, VENDOR_NAME = x.VENDOR_NAME, IS_ACTIVE = x.IS_ACTIVE })
                .ToList();
        }

        /// <summary>
        /// The customers the imported rows name, with their active flag for FilterData.
        /// </summary>
        protected virtual void LoadCustomerInfo(IWmsWorkContext unity, List<string> customerIds)
        {
            this._customerInfos = unity.Resolve<CrudRepositoryBase>()
                .GetQueryableByQuery<customer>(x => customerIds.Contains(x.CUSTOMER_ID), false)
                .Select(x => new CustomerInfo { CUSTOMER_ID = x.CUSTOMER_ID, CUSTOMER_NAME = x.CUSTOMER_NAME, IS_ACTIVE = x.IS_ACTIVE })
                .ToList();
        }

        /// <summary>
        /// Validates each group on its first row only. Rejected groups are collected in filter and
        /// removed after the loop, since the dictionary cannot change while it is being enumerated.
        /// </summary>
        protected virtual void FilterData()
        {
            List<string> filter = new List<string>();
            foreach (var group in _processDataDic)
            {
                List<string> errorMsgs = new List<string>();

                T item = group.Value.FirstOrDefault();

                // Starts as an empty VendorInfo, so a row without a vendor id passes the vendor
                // check and gets a null VENDOR_NAME.
                VendorInfo vendor = new VendorInfo();
                if (item.VENDOR_ID.IsNotNullOrEmpty())
                {
                    vendor = _vendorInfos.FirstOrDefault(x => x.VENDOR_ID == item.VENDOR_ID);

                    if (vendor == null || vendor.IS_ACTIVE != "Y")
                    {
                        errorMsgs.Add(C.R("供应商[" + item.VENDOR_ID + "]在系统中不存在或未启用"));
                    }
                }

                // Unlike the vendor check, this one always runs, so a row with no customer id
                // finds no match and is rejected.
                CustomerInfo customer = _customerInfos.FirstOrDefault(x => x.CUSTOMER_ID == item.CUSTOMER_ID);
                if (customer == null || customer.IS_ACTIVE != "Y")
                {
                    errorMsgs.Add(C.R("客户[" + item.CUSTOMER_ID + "]在系统中不存在或未启用"));
                }

                List<OT> orderRows = new List<OT>();
                // An exception from CheckOrder becomes one more error message for the group, so
                // the other groups keep being processed.
                try
                {
                    CheckOrder(item, ref orderRows);
                }
                catch (System.Exception ex)
                {
                    errorMsgs.Add(ex.Message);
                }

                if (!errorMsgs.IsEmpty())
                {
                    if (!orderRows.IsEmpty())
                    {
                        // Any order rows that CheckOrder picked up for a rejected group are
                        // dropped, which keeps later steps from acting on them.
                        _orderInfo.RemoveAll(orderRows);
                    }

                    filter.Add(group.Key);

                    // All the messages are joined into one string, and every row of the group
                    // receives the same error.
                    AddErrorResults(group.Value, errorMsgs.Plain(100, ","));
                }
                else
                {
                    group.Value.ForEach(x =>
                    {
                        x.VENDOR_NAME = vendor?.VENDOR_NAME;
                        x.CUSTOMER_NAME = customer?.CUSTOMER_NAME;
                    });
                }
            }
            RemoveDic(filter);
        }

        protected abstract void CheckOrder(T item, ref List<OT> orders);

        protected abstract void RemoveOpenOrder();

        protected abstract void BuildOrders();

        protected abstract List<SyncResult> CreatOrders();

        /// <summary>
        /// Maps failed results back to rows by external id rather than by group key. Each distinct
        /// external id is handled once; all its rows get the result's message, and every group
        /// whose key begins with that id followed by "|" is removed.
        /// </summary>
        protected void AddErrorResults(List<SyncResult> results, System.Func<SyncResult, string> getExternalId)
        {
            List<SyncResult> errorResults = results.Where(x => x.IS_OK == "N").ToList();
            if (errorResults.IsEmpty())
            {
                return;
            }

            List<string> filterKeys = new List<string>();
            List<string> dealExternal = new List<string>();

            foreach (var result in errorResults)
            {
                var externalId = getExternalId(result);
                if (!dealExternal.Contains(externalId))
                {
                    dealExternal.Add(externalId);
                    filterKeys.AddRange(_processDataDic.Keys.Where(x => x.StartsWith(externalId + "|")).ToList());
                    // Scans all remaining groups, so rows that share the external id but sit under
                    // other keys are marked too.
                    var processDatas = _processDataDic.SelectMany(x => x.Value).Where(x => typeof(T).GetProperty(ExternalIdField).GetValue(x).ToString() == externalId).ToList();
                    AddErrorResults(processDatas, result.ERROR_MSG);
                }
            }

            RemoveDic(filterKeys);
        }

        /// <summary>
        /// Maps each failed result to its group by rebuilding the key from result.DATA cast to TR.
        /// Two failed results with the same key make ToDictionary throw.
        /// </summary>
        protected void AddErrorResults<TR>(List<SyncResult> syncResults) where TR : class
        {
            List<SyncResult> errorResults = syncResults.Where(x => x.IS_OK == "N").ToList();
            if (errorResults.IsEmpty())
            {
                return;
            }

            foreach (var group in errorResults.ToDictionary(x => (x.DATA as TR).GenerateUniqueKey(KeyFields), x => x.ERROR_MSG))
            {
                var pDic = _processDataDic.Where(x => x.Key == group.Key).FirstOrDefault();
                // FirstOrDefault on a dictionary yields a default pair with a null key when
                // nothing matches, so this comparison tests whether the group still exists.
                if (!pDic.Equals(new KeyValuePair<string, List<T>>()))
                {
                    _processDataDic.Remove(group.Key);
                    AddErrorResults(pDic.Value, group.Value);
                }
            }
        }

        protected void AddErrorResults(List<T> datas, string errorMsg)
        {
            if (datas.IsEmpty())
            {
                return;
            }

            datas.ForEach(r =>
            {
                _results.Add(new SyncResult { DATA_ID = r.GUID, IS_OK = "N", ERROR_MSG = errorMsg });
            });
        }

        protected void AddErrorResult(T data, string errorMsg)
        {
            _results.Add(new SyncResult { DATA_ID = data.GUID, IS_OK = "N", ERROR_MSG = errorMsg });
        }

        /// <summary>
        /// Does nothing on an empty key list or an empty dictionary; duplicate keys are removed
        /// once, and keys that are not present are ignored.
        /// </summary>
        protected void RemoveDic(List<string> filterKeys)
        {
            if (filterKeys.IsEmpty() || _processDataDic.IsEmpty())
            {
                return;
            }

            foreach (var filterKey in filterKeys.Distinct())
            {
                _processDataDic.Remove(filterKey);
            }
        }
    }

    public class ReceiptInfo
    {
        public string RECEIPT_ID { get; set; }

        public string EXTERNAL_RECEIPT_ID { get; set; }

        public int RECEIPT_STATUS_SC { get; set; }
    }

    public class ShippingOrderInfo
    {
        public string SHIPPING_ORDER_ID { get; set; }

        public string EXTERNAL_ORDER_ID { get; set; }

        public int ORDER_STATUS_SC { get; set; }
    }

    /// <summary>
    /// Projection of a SKU used to check that a row's SKU exists and to copy its owner.
    /// </summary>
    public class SkuInfo
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        public string SKU_NAME { get; set; }
    }

    public class VendorInfo
    {
        public string VENDOR_ID { get; set; }

        public string VENDOR_NAME { get; set; }

        /// <summary>
        /// FilterData accepts a vendor only when this is "Y".
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }

    public class CustomerInfo
    {
        public string CUSTOMER_ID { get; set; }

        public string CUSTOMER_NAME { get; set; }

        /// <summary>
        /// FilterData accepts a customer only when this is "Y".
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
