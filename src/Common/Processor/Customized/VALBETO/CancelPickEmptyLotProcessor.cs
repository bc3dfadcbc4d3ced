/*
 * Guard checks and an inventory lookup for one shipping pick detail, all held in instance fields.
 * CheckExist must come first, because the other checks dereference the pick. The checks require
 * status New, PICK_UDF10 not "Y" and an empty LOT. SearchInvs loads inventory rows matching the
 * pick that still have allocated quantity, and CheckInvs requires their allocation to cover the
 * pick's. Each failure throws a BusinessException with a localised message.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Model;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Customized;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.VALBETO
{
    /// <summary>
    /// 取消空库位旧位置库存
    /// </summary>
    public class CancelPickEmptyLotProcessor : IProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase crud;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private shipping_pick_detail pick;

        private string pickId;

        private void CheckPickInfo()
        {
            // Only picks still in New status pass; the message names the pick by its PICK_ID.
            if(pick.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000001"), C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckInvs(List<vinventory> invs)
        {
            // For example, inventory allocations of 3 and 4 cover a pick allocation of 7 but not
            // one of 8.
            if(invs==null || invs.Count==0 || invs.Sum(n => n.ALLOCATED_QTY) < pick.ALLOCATED_QTY)
            {
                throw new BusinessException(C.R("Processor_Customized_VALBETO_000002"));
            }
        }

        private List<vinventory> SearchInvs()
        {
            // The pick's matching fields are copied onto a vinventory model, which becomes the
            // query conditions. KEY_LOT is overwritten before that.
            var model = CommonMethod.MapData<shipping_pick_detail, vinventory>(pick, new vinventory());
            model.KEY_LOT = string.Empty;
            var para = CommonMethod.GetSearchParaByModel<vinventory>(model);
            // Only inventory rows that still carry allocated quantity are returned.
            para.QueryModel.Items.Add(new ConditionItem { Field = "ALLOCATED_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            // The rows are read without change tracking, so editing them does not mark context
            // entities as modified.
            return unitOfWork.DataContext.vinventory.AsNoTracking().Where(para.QueryModel).ToList();
        }

        private void CheckDpsPushed()
        {
            // A pick whose PICK_UDF10 is "Y" is rejected.
            if(pick.PICK_UDF10 == "Y")
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000003"),C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckPieceLocEmptyLot()
        {
            // Only picks with a null or empty LOT pass.
            if(!string.IsNullOrEmpty(pick.LOT))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000004"), C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckExist()
        {
            if(pick == null)
            {
                // The message uses pickId because the pick record itself could not be loaded.
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"),C.R("PICK_ID"),pickId));
            }
        }
    }
}
