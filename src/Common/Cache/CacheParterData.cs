/*
 * Caches customer, carrier, vendor and transport mode records by id for the life of the object.
 * Each Get method returns null for an empty id; otherwise it fills a miss through the matching
 * Register method and then reads the map. The Register methods accept many ids, query only the
 * ones not yet cached in a single call, and store null for ids with no match, so those ids are not
 * queried again.
 */
using System.Linq;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public partial class CacheParterData
    {
        private readonly IWmsWorkContext _unity;
        protected CrudRepositoryBase _repo;
        /// <summary>
        /// Values in these maps may be null, because an id stays cached with null when its query
        /// found no record.
        /// </summary>
        private  Dictionary<string, customer> _customerMap;
        private Dictionary<string, carrier> _carrierMap;
        private Dictionary<string, vendor> _vendorMap;
        private Dictionary<string, TransportModeQueryDTO> _transportMap;

        public CacheParterData(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _customerMap = new Dictionary<string, customer>();
            _carrierMap = new Dictionary<string, carrier>();
            _vendorMap = new Dictionary<string, vendor>();
            _transportMap = new Dictionary<string, TransportModeQueryDTO>();
        }
        public customer GetCustomer(string customerId)
        {
            if (string.IsNullOrEmpty(customerId)) { return null; }
            if (!_customerMap.ContainsKey(customerId))
            {
                RegisterCustomer(customerId);
            }
            return _customerMap[customerId];
        }

        public void RegisterCustomer(params string[] customerIds)
        {
            if(customerIds.Length >0)
            {
                List<string> newCustomerIds = new List<string>();
                foreach (var item in customerIds)
                {
                    // Ids already cached or repeated in the argument are skipped, so the Add calls
                    // below never meet a duplicate key.
                    if (!_customerMap.ContainsKey(item) && !newCustomerIds.Contains(item))
                    {
                        newCustomerIds.Add(item);
                    }
                }
                if (newCustomerIds.Count>0)
                {
                    var customers = _repo.GetByQuery<customer>(n => newCustomerIds.Contains(n.CUSTOMER_ID),true,false);
                    foreach (string cusId in newCustomerIds)
                    {
                        // The match is looked up for each requested id, so an id with no row is
                        // stored as null. For ids A and B where only A exists, the map gets A→row
                        // and B→null.
                        customer model = customers.FirstOrDefault(n=>n.CUSTOMER_ID == cusId);
                        _customerMap.Add(cusId, model);
                    }
                }
            }
        }
        

        public carrier GetCarrier(string carrierId)
        {
            if (string.IsNullOrEmpty(carrierId)) { return null; }
            if (!_carrierMap.ContainsKey(carrierId))
            {
                RegisterCarrier(carrierId);
            }
            return _carrierMap[carrierId];
        }

        public void RegisterCarrier(params string[] carrierIds)
        {
            // Unlike RegisterCustomer, repeated ids are not removed here. Except below returns
            // distinct ids, so a missing id passed twice is still added only once.
            List<string> newCarrierIds = new List<string>();
            foreach (string item in carrierIds)
            {
                if (!_carrierMap.ContainsKey(item))
                {
                    newCarrierIds.Add(item);
                }
            }
            if (newCarrierIds.Count > 0)
            {
                var carriers = _repo.GetByQuery<carrier>(n => newCarrierIds.Contains(n.CARRIER_ID),true,false);

                // Found rows are keyed by their own CARRIER_ID rather than by the requested id.
                foreach (carrier model in carriers)
                {
                    _carrierMap.Add(model.CARRIER_ID, model);
                }
                // A count mismatch means some ids had no row or were repeated. With [X, X] and X
                // found, the counts are 1 and 2, but Except yields nothing, so no entry is added.
                if (carriers.Count != newCarrierIds.Count)
                {
                    foreach (string item in newCarrierIds.Except(carriers.Select(n=>n.CARRIER_ID)))
                    {
                        _carrierMap.Add(item, null);
                    }
                }
            }
        }

        public vendor GetVendor(string vendorId)
        {
            if (string.IsNullOrEmpty(vendorId)) { return null; }
            if (!_vendorMap.ContainsKey(vendorId))
            {
                RegisterVendor(vendorId);
            }
            return _vendorMap[vendorId];
        }

        public void RegisterVendor(params string[] vendorIds)
        {
            List<string> newIds = new List<string>();
            foreach (string item in vendorIds)
            {
                if (!_vendorMap.ContainsKey(item))
                {
                    newIds.Add(item);
                }
            }
            if (newIds.Count > 0)
            {
                var vendors = _repo.GetByQuery<vendor>(n => newIds.Contains(n.VENDOR_ID),true,false);

                foreach (vendor model in vendors)
                {
                    _vendorMap.Add(model.VENDOR_ID, model);
                }
                // Same handling as carriers: ids the query did not return are cached as null.
                if (vendors.Count != newIds.Count)
                {
                    foreach (string item in newIds.Except(vendors.Select(n => n.VENDOR_ID)))
                    {
                        _vendorMap.Add(item, null);
                    }
                }
            }
        }

        public TransportModeQueryDTO GetTransport(string transportModeGid)
        {
            if (string.IsNullOrEmpty(transportModeGid)) { return null; }
            if (!_transportMap.ContainsKey(transportModeGid))
            {
                RegisterTransport(transportModeGid);
            }
            return _transportMap[transportModeGid];
        }

        public void RegisterTransport(params string[] transportModeGids)
        {
            // Distinct keeps the Add calls below from meeting a duplicate key when the same id is
            // passed twice.
            var newIds = transportModeGids.Where(n => !_transportMap.ContainsKey(n)).Distinct().ToList();
            if (newIds.Count == 0) { return; }
            var search = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            // The page size equals the number of requested ids, so one page can hold a mode for
            // each of them.
            search.PageInfo.PageSize = newIds.Count;
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "TransportModeGID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = newIds.ToArray()
            });
            // A null result from the proxy is treated as no matches.
            var modes = SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref search) ?? new List<TransportModeQueryDTO>();
            // Ids with no matching mode are cached as null, so they are not looked up again.
            foreach (var id in newIds)
            {
                _transportMap.Add(id, modes.FirstOrDefault(n => n.TransportModeGID == id));
            }
        }
    }
}
