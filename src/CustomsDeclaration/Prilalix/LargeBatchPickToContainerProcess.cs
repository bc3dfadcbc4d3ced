/*
 * Carries the input for picking a large batch into a container: a list of pick ids and one picked
 * quantity, set together through Init. CheckPickQty rejects any picked quantity that is not
 * positive, and it reads the value Init stored. The class also holds a work context and a
 * repository field alongside this input, but none of the shown members read them.
 */
using LinqKit;
using Microsoft.AspNetCore.Mvc;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.Common.Processor.MileStakeProcessProps;
using SCM.WMS7.Service.Common.Processor.MilestoneProcessor;
using SCM.WMS7.Service.Common.Processor.QuantityConfirmProcessor;
using SCM.WMS7.Service.Common.Processor.QuantityConfirmProcessor.QuantityConfirmAttrProcessor;
using SCM.WMS7.Service.Common.UntityExtend;
using SCM.WMS7.Service.Common.Util;
using SCM.WMS7.Service.Common.Util.ObjectCopy;
using SCM.WMS7.Service.Common.Util.Pep_Codec;
using SCM.WMS7.Service.DeliveryOrder.Rsp;
using SCM.WMS7.Service.Service.Pick.MiddleProcessor.BeforeProcess;
using SCM.WMS7.Service.Service.Pick.MiddleProcessor.BeforeProcess.Rsp;
using SCM.WMS7.Service.Service.Pick.MiddleProcessor.ChildProcess;
using SCM.WMS7.Service.Service.Pick.Req;
using SCM.WMS7.Service.Service.Pick.Rsp;
using SCM.WMS7.Service.Service.PickProcessProps;
using SCM.WMS7.Service.Service.PickProcessProps.Assembler;
using SCM.WMS7.Service.Service.PickProcessProps.Rsp;
using SCM.WMS7.Service.Stock.Rsp.Allow;
using SCM.WMS7.Service.Stock.Service.ClearReserveQty;
using SCM.WMS7.Service.Stock.Service.Deduct;
using SCM.WMS7.Service.Stock.Service.OccupyReserveQty;
using System.Collections.Generic;
using System.Web;
using Quantum.FrameWorkCore.EFEx.Repository;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.DTO.Query;
using ThoughtWorks.Microsoft.Practices.ServiceLocation;
using static Dapper.SqlMapper;
using SCM.WMS7.Service.Service.FrontWindow;
using Quantum.Framework.Util;
using SCM.WMS7.Service.Service.Device.Req;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    public class LargeBatchPickToContainerProcess : IGenerateShippingPickDetailProcess
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;

        /// <summary>
        /// One quantity for the whole call, shared across all ids in pickIds rather than kept per
        /// pick.
        /// </summary>
        decimal pickedQty;
        List<string> pickIds;

        /// <summary>
        /// Stores both values without checking them, so validation happens only when CheckPickQty
        /// runs afterwards.
        /// </summary>
        public void Init(List<string> pickIds, decimal pickedQty)
        {
            this.pickIds = pickIds;
            this.pickedQty = pickedQty;
        }

        /// <summary>
        /// Throws a BusinessException for zero or negative quantities, with the rejected value in
        /// brackets in the message. For example, 0 fails and 0.5 passes.
        /// </summary>
        private void CheckPickQty()
        {
            if (pickedQty<=0)
            {
                throw new BusinessException($"拣货量[{pickedQty}]必须大于0");
            }
        }
    }
}
