/*
 * Builds an inventory transfer from a set of source rows of type T and confirms it in one call,
 * keeping only the rows whose target location's LOC_FLAG differs from their lot's SKU_PROPERTY.
 * InitData must run first, because the confirm step reads the filtered Datas. The inventory and
 * detail lists can be supplied beforehand; otherwise the subclass builds them on first use.
 * Subclasses also name the module and fill in the finished order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.SysModule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Module = SCM.WMS7.DTO.Enum.SysModule.Module;

namespace SCM.WMS7.Service.Inv
{
    public abstract class InvTrasferByLocFlagProcess<T> : IInvTrasferByLocFlagProcess
    {
        private IWmsWorkContext _unity; private IInvTransferServiceNew _invTransferService; protected CacheLocationData _locationData; protected CacheLotData _lotData; private CrudRepositoryBase _repo;
        protected abstract Module ModuleName { get; }

        protected string OrderId { get; private set; }
        protected List<T> Datas { get; private set; }
        private List<vinventory> _invs;
        /// <summary>
        /// The subclass builds this list on first read unless SetInventorys has supplied one, and
        /// setting it to null makes the next read rebuild it. InvTransferDetails below follows the
        /// same pattern.
        /// </summary>
        protected List<vinventory> Invs
        {
            get
            {
                if (_invs == null)
                {
                    _invs = BuildInventory();
                }
                return _invs;
            }
        }
        private List<InvTransferDetailEditDTO> _invTransferDetails;
        protected List<InvTransferDetailEditDTO> InvTransferDetails
        {
            get
            {
                if (_invTransferDetails == null)
                {
                    _invTransferDetails = BuildTransferDetail();
                }
                return _invTransferDetails;
            }
        }

        protected abstract List<vinventory> BuildInventory();
        protected abstract void FullInvTransfer(InvTransferEditDTO order);
        protected abstract List<InvTransferDetailEditDTO> BuildTransferDetail();

        public InvTrasferByLocFlagProcess(IWmsWorkContext unity, IInvTransferServiceNew invTransferService, CacheLocationData locationData, CacheLotData lotData, CrudRepositoryBase repo)
        {
            _unity = unity;
            _invTransferService = invTransferService;
            _locationData = locationData;
            _lotData = lotData;
            _repo = repo;
        }

        /// <summary>
        /// datas must be a List&lt;T&gt; of this class's row type. Filtering happens immediately
        /// and queries the location and lot caches for each row.
        /// </summary>
        public void InitData(string orderId, IList datas)
        {
            OrderId = orderId;
            Datas = FilterByLocFlag(datas as List<T>);
        }

        public void SetInventorys(List<vinventory> invs)
        {
            _invs = invs;
        }

        public void SetInvTransferDetails(List<InvTransferDetailEditDTO> invTransferDetails)
        {
            _invTransferDetails = invTransferDetails;
        }

        public void InvTrasferOneKeyConfirm()
        {
            // Nothing happens when no rows survived filtering or when the system setting for this
            // module does not allow changing the SKU property.
            if (Datas.IsEmpty() || !CommonMethod.IsChangeSkuPropertyBySysSetting(ModuleName, _unity)) { return; }

            InvTransferEditDTO org = BuildTransfer();
            _invTransferService.SetInvs(Invs);
            _invTransferService.SetOptions(new InvTransferServiceOptions
            {
                IsIgnoreStatusCheck = true
            });
            _invTransferService.CreateAndOneClickConfirm(org);
        }

        private InvTransferEditDTO BuildTransfer()
        {
            // The owner comes from the first detail, and First throws on an empty list, so at
            // least one detail is required. The source order id becomes the external transfer id.
            InvTransferEditDTO order = new InvTransferEditDTO
            {
                OWNER_ID = InvTransferDetails.First().OWNER_ID,
                TRANSFER_MODE_SC = "OrderTransfer",
                ORDER_FROM_SC = "FromSystem",
                EXTERNAL_TRANSFER_ID = OrderId,
                InvTransferDetails = this.InvTransferDetails
            };
            FullInvTransfer(order);
            return order;
        }

        /// <summary>
        /// TO_LOC and LOT are read by reflection by name. Rows are gathered per distinct TO_LOC in
        /// first-seen order, so rows at A, B, A come back as A, A, B, minus any row whose location
        /// and lot properties match.
        /// </summary>
        protected virtual List<T> FilterByLocFlag(List<T> datas)
        {
            PropertyInfo tolocProp = typeof(T).GetPropertyInfoFromCache("TO_LOC");
            PropertyInfo lotProp = typeof(T).GetPropertyInfoFromCache("LOT");
            List<string> toLocs = datas.Select(n => Convert.ToString(tolocProp.GetValue(n))).Distinct().ToList();
            List<T> filterResult = new List<T>();
            foreach (var toLoc in toLocs)
            {
                filterResult.AddRange(from n in datas where Convert.ToString(tolocProp.GetValue(n)) == toLoc && !IsLocLotSkuPropertySame(Convert.ToString(tolocProp.GetValue(n)), Convert.ToString(lotProp.GetValue(n))) select n);
            }
            return filterResult;
        }

        /// <summary>
        /// Returns true, and so drops the row, when the location or the lot is not found, when
        /// LOC_FLAG is empty, or when the two values are equal. For example, LOC_FLAG X with
        /// SKU_PROPERTY Y keeps the row.
        /// </summary>
        protected bool IsLocLotSkuPropertySame(string toLoc, string lotId)
        {
            _locationData.Register(toLoc);
            _lotData.Register(lotId);
            location toLocation = _locationData.GetLocation();
            lot_attribute lot = _lotData.GetLot();
            if (toLocation is null || lot is null)
            {
                return true;
            }
            return string.IsNullOrEmpty(toLocation.LOC_FLAG) || lot.SKU_PROPERTY == toLocation.LOC_FLAG;
        }
    }
}
