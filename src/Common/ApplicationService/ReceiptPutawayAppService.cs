/*
 * Holds the collaborators a receipt putaway flow is built from, each stored by its own setter,
 * plus small helpers for that flow. TrackingOrder registers a cached receipt's order, its process
 * record and all of its process rows with the unit-of-work wrapper. InitOptions builds a fresh set
 * of location-suggestion options. CheckHasPutawayDetails stops the flow with a business exception
 * when no putaway details were found.
 */
using System.Collections.Generic;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum.EnumType;
using Quantum.FrameWorkCore.EFEx.SQLExt;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Vo;
using OwnerCommon = SCM.WMS7.Service.Inbound.OwnerCommon;
using SCM.WMS7.Model.Enums;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceiptPutawayAppService : AppServiceBase
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private IDataProcessor<putaway_task_detail> additionalProcess;
        private IGeneratePutawayDetailProcess generateProcess;
        private IGeneratePutawayTaskProcess generateTaskProcess;

        private IGeneratePutawayTaskProcessExtra generateTaskExtraProcess;

        private IGeneratePutawayDetailProcessExtra generatePutawayDetailExtraProcess;
        private ICommandProcessor prePutawayProcess;
        private IGroupPutawayDetailSuggestLocProcess putawaySuggestLocProcess;
        private IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> preProcess;

        /// <summary>
        /// Each setter only stores its argument; a collaborator stays null until its setter has
        /// been called.
        /// </summary>
        public void SetPreProcess(IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>> preProcess)
        {
            this.preProcess = preProcess;
        } 
        
        public void SetGenerateProcess(IGeneratePutawayDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        /// <summary>
        /// SetGenerateProcess has three overloads, and the static type of the argument picks which
        /// field is filled, so passing a detail generator never touches the task generator fields.
        /// </summary>
        public void SetGenerateProcess(IGeneratePutawayTaskProcess generateProcess)
        {
            this.generateTaskProcess = generateProcess;
        }

        public void SetGenerateProcess(IGeneratePutawayTaskProcessExtra generateProcess)
        {
            generateTaskExtraProcess = generateProcess;
        }

        public void SetGeneratePutawayDetailProcessExtra(IGeneratePutawayDetailProcessExtra generateProcess)
        {
            generatePutawayDetailExtraProcess = generateProcess;
        }

        public void SetGroupPutawayDetailSuggestLocProcess(
            IGroupPutawayDetailSuggestLocProcess putawaySuggestLocProcess)
        {
            this.putawaySuggestLocProcess = putawaySuggestLocProcess;
        }

        public void SetAdditionalProcess(IDataProcessor<putaway_task_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetPrePutawayProcess(ICommandProcessor prePutawayProcess)
        {
            this.prePutawayProcess = prePutawayProcess;
        }

        /// <summary>
        /// All three objects come from the same cached receipt data; the process rows are
        /// registered as one collection through Trackings.
        /// </summary>
        private void TrackingOrder(CacheReceiptRelatedData receiptRelatedData)
        {
            UnitOfWorkWrap.Tracking(receiptRelatedData.GetOrder());
            UnitOfWorkWrap.Tracking(receiptRelatedData.GetOrderProcess());
            UnitOfWorkWrap.Trackings(receiptRelatedData.GetAllProcess());
        }

        private SuggestLocOptions InitOptions()
        {
            // A new options object is built on each call, so a caller that changes it does not
            // affect other callers: SuggestLocQty 1, SuggestLocBatchCount 500, with
            // IsLockInvSuggested and IsSameLpnToSameLoc both on.
            return new SuggestLocOptions
            {
                SuggestLocQty = 1,
                SuggestLocBatchCount = 500,
                IsLockInvSuggested = true,
                IsSameLpnToSameLoc = true,
            };
        }

        private void CheckHasPutawayDetails(List<putaway_detail> data)
        {
            // An empty list throws a BusinessException that ends the flow, while a null list fails
            // here with a NullReferenceException when Count is read.
            if (data.Count == 0)
            {
                throw new BusinessException("没有满足条件的上架明细");
            }
        }
    }
}
