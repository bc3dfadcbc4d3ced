namespace SCM.WMS7.Service.Inv
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EcmaScript;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Pick;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using WMS7;

    public class InvTransferService : BaseService, IInvTransferService
    {
        protected readonly IWmsWorkContext _unity;
        protected readonly CrudRepositoryBase _repo;
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;
        protected inv_transfer _order;
        private Dictionary<inv_transfer_detail, decimal> _detailDic;

        protected List<inv_transfer_detail> Details { get; }

        private void CheckWavePickTaskDoing()
        {
            // Taking the PickTask lock for this warehouse, with one retry, makes the call fail
            // while wave picking holds it; the lock is released straight away, so this is only a
            // check.
            var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            try
            {
                lockManager.SetWhId((CommonMethod.GetWhGid(_unity)));
                // The expire time bounds how long the lock can stay held if release never happens.
                lockManager.SetExpireTime(10);
                lockManager.SetRelatedCondition(true);

                lockManager.Lock();

            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        private void CheckTransferDetail()
        {
          
            // Null and empty detail lists are both rejected.
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
         
        }

        public List<inv_transfer> Search(SearchParameters searchParam)
        {
            return _repo.GetByPage<inv_transfer>(searchParam).ToList();
        }

        private void CheckSyncBillingTransfer(inv_transfer transfer)
        {
          

            // Any value other than exactly "Y", including null, is rejected as not a billing
            // transfer.
            if ("Y" != transfer.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000220"), transfer.TRANSFER_ID));
            }

         
        }

        private void CheckDetails()
        {
        
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }

        
        }

        /// <summary>
        /// With a TRANSFER_ID, "N" creates an order under that ID, while any other value loads the
        /// existing order and copies it back into the DTO. Without an ID an order is created only
        /// when isCreate is true; otherwise _order is left unchanged.
        /// </summary>
        public void SetData(InvTransferEditDTO transferDto, bool isCreate = false, string autoCreateTransferID = "Y")
        {
            if (!string.IsNullOrEmpty(transferDto.TRANSFER_ID))
            {
                if (autoCreateTransferID == "N")
                {
                    _order = Create(transferDto, autoCreateTransferID);
                    SetData(_order);
                }
                else
                {
                    _order = _repo.GetByID<inv_transfer>(transferDto.TRANSFER_ID);
                    SetData(_order);

                    WmsAutoMapper.Mapper.Map<inv_transfer, InvTransferEditDTO>(_order, transferDto);
                }

            }
            else
            {
                if (isCreate)
                {
                    _order = Create(transferDto, "Y");
                    SetData(_order);
                }
            }

        }

        public void SetDetailQty(Dictionary<inv_transfer_detail, decimal> detailDic)
        {
            _detailDic = detailDic;
        }

        /// <summary>
        /// Splits each requested line across matching stock records into detail lines carrying
        /// FROM_ values from the record and TO_ values from the record and the request.
        /// </summary>
        public List<InvTransferDetailEditDTO> BuildDetails(List<InvTransferDetailEditDTO> details, bool isAllTransfer, string autoCreateID = "Y")
        {
            var s = LogEx.GetTransactionId();
            // A null or empty request returns an empty list instead of throwing.
            if (details == null || !details.Any())
            {
                return new List<InvTransferDetailEditDTO>();
            }
         
            decimal lineID = 1;
            List<InvTransferDetailEditDTO> detailDtos = new List<InvTransferDetailEditDTO>();

            foreach (var inv in details)
            {
               

                var dtnow = DateTime.Now;
                // A positive quantity is required only when not transferring everything, because
                // all-transfer mode derives the quantity from stock.
                if (!isAllTransfer)
                {
                    if (inv.TRANSFER_QTY == null || inv.TRANSFER_QTY <= 0)
                    {
                        throw new Exception(C.R("Inv_000221"));
                    }
                }
                
                //查询inventory
                SearchParameters search = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<InvTransferDetailEditDTO, vinventory>(search, inv, "", false, true, false, true, null, false);
                // When the input line yields no filter conditions, nothing is queried and the line
                // produces no detail rows, so an unfiltered scan of all inventory never happens.
                if (search.QueryModel.Items.Any())
                {
                    search.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));
                    // Records are ordered by INV_QTY ascending, so the smallest stock records are
                    // consumed first; only records with AVAILABLE_QTY above zero are considered.
                    var invInfoDto = _unitofWork.DataContext.vinventory.Where(search.QueryModel).OrderBy(q => q.INV_QTY).ToList();
                    LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-查询vinventory:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                    var invInfos = AutoMapperTool.Map<List<vinventory>, List<InvQueryDTO>>(invInfoDto);
                    LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-Map转换:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                    var allUsableQty = invInfos.Sum(q => q.USABLE_QTY);
                    // In all-transfer mode the requested quantity is overwritten with the total
                    // usable quantity, which also rewrites the caller's DTO.
                    if (isAllTransfer)
                    {
                        inv.TRANSFER_QTY = allUsableQty;
                    }

                    var transQty = inv.TRANSFER_QTY ?? 0;
                    // The whole line fails before any detail is built when stock cannot cover it,
                    // so a line is never partially split.
                    if (allUsableQty < transQty)
                    {
                        LogEx.LogInfo("查询条件" + search.QueryModel.JsonSerializer());
                        LogEx.LogInfo("查询结果" + invInfoDto.JsonSerializer());
                        LogEx.LogInfo("转换数据" + invInfos.JsonSerializer());
                        throw new Exception(" " + C.R("Inv_000156") +
                                            " (" + allUsableQty + ") " + C.R("Inv_000157") + " ");
                    }
                    
                    foreach (var item in invInfos)
                    {                                                                           
                        // lineID is shared across all input lines, so numbering keeps increasing
                        // over the whole request, and it is written to the input line rather than
                        // the new detail.
                        inv.LINE_ID = lineID++;
                        var detail = CommonMethod.MapData(item, new InvTransferDetailEditDTO(), prefix: "FROM_");
                        LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-MapData转换:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                        detail = CommonMethod.MapData(item, detail, prefix: "TO_");
                        detail.TO_LOC = item.LOC;
                        detail.TO_LPN_ID = item.LPN_ID;
                        detail.TO_CASE_ID = item.CASE_ID;
                        // Mapping the requested line last lets its TO_ fields override the stock
                        // record's location, LPN and case copied just above.
                        detail = CommonMethod.MapData(inv, detail, prefix: "TO_");
                        LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-MapData转换-to:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                        // Takes the smaller of what is still owed and this record's usable
                        // quantity, e.g. owed 7 over records of 3 and 10 gives lines of 3 then 4,
                        // and the loop stops once nothing is owed.
                        var useqty = transQty >= item.USABLE_QTY ? item.USABLE_QTY : transQty;
                        transQty = transQty >= item.USABLE_QTY ? transQty - item.USABLE_QTY : 0;
                        detail.TRANSFER_QTY = useqty;
                      
                        detail.TRANSFER_STATUS_SC = inv.TRANSFER_STATUS_SC;
                        detailDtos.Add(detail);
                        if (transQty == 0)
                        {
                            break;
                        }

                    }
                }
            }
            return detailDtos;
        }
    }
}
