/*
 * Declares another shape of the transfer order service. Options are set and an order is either
 * initialised by id or created. Details are then added, and the order is allocated, confirmed or
 * closed. Create and confirm can also be done in one call, inventory rows can be supplied
 * directly, and a detail's lot attributes can be updated.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.Framework.Common.Core.Validation;
using SCM.WMS7.DataAccess.Sqlmaps;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.WebWork.Communication;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.IDataAccess;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RecombinedService;
using SCM.WMS7.Service.Asn;
using SCM.WMS7.Service.BaseInforService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Export.Model;
using SCM.WMS7.Service.Shipping;
using System.Collections.Generic;
using Quantum.Framework.EFExtend.Common;
using SCM.Contract.WMS7;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.Common;
using SCM.WMS7.IDataAccess.ISql;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tso;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tms;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库存转移订单服务
    /// </summary>
    public interface IInvTransferServiceNew
    {

        /// <summary>
        /// Sets options on the instance; they are not passed with each call.
        /// </summary>
        void SetOptions(InvTransferServiceOptions options);

        /// <summary>
        /// Takes an existing transfer id. Create returns a string for a new order instead.
        /// </summary>
        void Init(string transferId);

        string Create(InvTransferEditDTO dto);

        /// <summary>
        /// Takes only detail DTOs and no order id, so the order comes from the instance.
        /// </summary>
        void CreateDetails(List<InvTransferDetailEditDTO> detailDtos);

        void Allocate();

        void Confirm();

        void Close(CloseOrderInfo closeOrderInfo = null);

        void CreateAndOneClickConfirm(InvTransferEditDTO dto);

        /// <summary>
        /// Supplies vinventory rows to the instance from outside.
        /// </summary>
        void SetInvs(List<vinventory> invs);

        /// <summary>
        /// The key is a transfer detail and the value is its pick details.
        /// </summary>
        void UpdateTranferDetailToLotAttribute(KeyValuePair<inv_transfer_detail, List<inv_transfer_pick_detail>> processData, InvtransferDetailToData toLotAttr);
    }
}
