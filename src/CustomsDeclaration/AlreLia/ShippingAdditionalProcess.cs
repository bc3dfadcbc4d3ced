/*
 * Finishes shipping for a set of orders given to Init. Exceute first writes the trailer number and
 * the logged-in user's name onto the shipping_transport rows of those orders in one batch update.
 * It then saves a shipping message for each order id. Init must run before Exceute, since both
 * steps read orderIds.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.AlreLiaWcfSer;
using SCM.WMS7.Service.WHApp;
using SCM.WMS7.Service.WHApp.Inbound;
using SCM.WMS7.Service.WHApp.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class ShippingAdditionalProcess : IDataProcessor<shipping_detail_history>
    {
        private Quantum.Framework.IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private List<string> orderIds;
        private string trailerNumber;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser;

        /// <summary>
        /// Read from the user context on first use and cached after that.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser => loginUser ?? (loginUser = UserContext.GetLoginUser());

        public ShippingAdditionalProcess(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        public void Init(List<string> orderIds, string trailerNumber)
        {
            this.orderIds = orderIds;
            this.trailerNumber = trailerNumber;
        }

        /// <summary>
        /// The data argument is not read. Only the orderIds and trailerNumber from Init are used.
        /// </summary>
        public void Exceute(List<shipping_detail_history> data)
        {
            SetTrailerNumber();

            SaveMessage();
        }

        private void SetTrailerNumber()
        {
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Contain, Value = orderIds });
            // The login user's name is stored as DRIVER_NAME.
            var driverName = LoginUser.UserName;
            // Updates every shipping_transport row whose SHIPPING_ORDER_ID is in orderIds.
            unitOfWork.BatchUpdate<shipping_transport>(queryModel, x => new shipping_transport
            {
                TRAILER_NUMBER = trailerNumber,
                DRIVER_NAME = driverName,
            });
        }

        /// <summary>The shipping message (OUT_POST_SHIPPING) of each order, as OutboundFunction.SaveShippingMessage saves it.</summary>
        private void SaveMessage()
        {
            var outboundFunction = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>();
            // One message per id, in list order, including any repeated ids.
            orderIds.ForEach(id => outboundFunction.SaveShippingMessage(unity, id));
        }
    }
}
