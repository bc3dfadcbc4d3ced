/*
 * Looks up inventory for a wave and picks it onto the wave's open shipping lines, receives one
 * receipt line into a given location, works out suggested put-away locations for a receipt line,
 * and closes received receipts in bulk. The inventory lookup comes first: it checks that the
 * inventory is usable for the wave, and the pick method calls it before allocating. Allocation and
 * picking then run inside one database transaction. Both receiving methods switch off automatic
 * change detection, run the receiving processor, and call DetectChanges themselves before saving.
 * All methods except AutoReceiptClose resolve their collaborators from the shared `unity`
 * container and `_unitofWork`. AutoReceiptClose builds its own container from the warehouse it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseSetting;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 用于TMS/MO等通过WebApi传入数据操作订单
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns the inventory rows for a unique container key that still have positive available
        /// quantity. It also checks every wave shipping line for the first row's SKU against that
        /// row's lot attributes, and throws on the first line that does not match.
        /// </summary>
        public List<VInventoryQueryDTO> GetInventoryByUniqueKeyByWaveId(string waveId, string field,
            string uniqueKey)
        {
            // The inventory service is resolved on each call rather than held in a field.
            IInvService invService = this.unity.Resolve<IInvService>();

            //取仓库配置
            owner_work_setting ows = CacheMethod.GetSetting("SYS-10053", "", unity);
            // The caller's `field` argument is always replaced. A non-empty setting must be
            // exactly LPN_ID or CASE_ID after trimming, or the call throws. A missing or empty
            // setting falls back to CASE_ID.
            if (ows != null && !string.IsNullOrEmpty(ows.VALUE))
            {
                if (ows.VALUE.Trim() == "LPN_ID")
                {
                    field = "LPN_ID";
                }
                else if (ows.VALUE.Trim() == "CASE_ID")
                {
                    field = "CASE_ID";
                }
                else
                {
                    throw new BusinessException(C.R("WebApiService_000017"));
                }
            }
            else
            {
                field = "CASE_ID";
            }
            List<VInventoryQueryDTO> invs = invService.GetByUniqueKey(field, uniqueKey);

            // 1、排除数量为0的号
            var zeroInvs = new List<VInventoryQueryDTO>();
            // Zero and negative rows are collected first and removed afterwards, because removing
            // from a List inside its own foreach throws InvalidOperationException. Example:
            // available quantities 5, 0 and -1 leave one row.
            foreach (VInventoryQueryDTO inv in invs)
            {
                if (inv.AVAILABLE_QTY <= 0)
                {
                    zeroInvs.Add(inv);
                }
            }
            // This also throws when the lookup returned no rows at all, because 0 - 0 == 0. That
            // guarantees First() below has a row.
            if (invs.Count - zeroInvs.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000018"));
            }

            foreach (var zeroInv in zeroInvs)
            {
                invs.Remove(zeroInv);
            }

            // 2、复合批属性检查
            VInventoryQueryDTO tinv = invs.First();
            // Only the first remaining row supplies the reference lot attributes. Any further
            // inventory rows are returned but never compared.
            lot_attribute lotAttr = WmsAutoMapper.Mapper.Map<VInventoryQueryDTO, lot_attribute>(tinv);
            this.unity.Resolve<CrudRepositoryBase>();
            // The shipping lines come from this wave, filtered to the SKU of the first inventory
            // row.
            List<v_shipping_detail_list> ds = GetShippingDetailsByWave(waveId, tinv.SKU_ID);
            ds.ForEach(detail =>
            {
                lot_attribute assignAttr = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, lot_attribute>(detail);
                // These are audit, key and receipt fields that take no part in the lot-attribute
                // match.
                string[] excludeProperties1 =
                {
                    "WH_ID", "LOT", "KEY_LOT", "RECEIPT_ID", "RECEIPT_LINE_ID", "RECEIPT_DATE", "PACK_ID",
                    "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY", "SKU_OWNER_ID"
                };
                // These are the owner, SKU and SKU property fields that every line must match.
                string[] includeProperties2 = { "OWNER_ID", "SKU_ID", "SKU_PROPERTY" };
                // `bat` is true when CommonMethod.IsEmty judges that the line's attributes are
                // empty, leaving aside both lists. In that case only owner, SKU and SKU property
                // are compared.
                bool bat = CommonMethod.IsEmty(assignAttr,
                    CommonMethod.GetExcludeProperties<lot_attribute>(assignAttr,
                        excludeProperties1.Concat(includeProperties2).ToArray()));
                //条件1：货主+商品+属性  （1是后续逻辑，用反射得到哪些为空）
                if (bat)
                {
                    //与第一条比较(得到非空属性对应相同的值)
                    bool flag1 = CommonMethod.Compare(assignAttr, lotAttr,
                        CommonMethod.GetIncludeProperties<lot_attribute>(assignAttr, includeProperties2),
                        false);
                    // A mismatch on a line that specifies only owner, SKU and property aborts the
                    // whole check. The exception leaves the ForEach lambda.
                    if (!flag1)
                    {
                        // The message is the resource text followed by the failing shipping order
                        // id and a closing parenthesis.
                        throw new BusinessException(C.R(C.R("WebApiService_000019") +
                                                    detail.SHIPPING_ORDER_ID + ")"));
                    }
                }
                else
                {
                    //条件1+其他非空属性都相同
                    bool flag1 = CommonMethod.Compare(assignAttr, lotAttr,
                        CommonMethod.GetExcludeProperties<lot_attribute>(assignAttr, excludeProperties1), true);
                    // For a line with further attributes, every property outside the first
                    // exclusion list is compared against the inventory row.
                    if (!flag1)
                    {
                        throw new BusinessException(C.R(C.R("WebApiService_000020") +
                                                    detail.SHIPPING_ORDER_ID + ")"));
                    }
                }
            });

            // The returned list keeps the order given by GetByUniqueKey, minus the zero-quantity
            // rows.
            return invs;
        }

        /// <summary>
        /// Allocates and picks `qty` from the located inventory onto the wave's open lines for its
        /// SKU. Lines are filled in shipping order id, then line id, order, inside one transaction.
        /// </summary>
        public void PickByInvUniqueKeyByWaveId(string waveId, decimal qty, string field, string uniqueKey)
        {
            List<VInventoryQueryDTO> invs = GetInventoryByUniqueKeyByWaveId(waveId, field, uniqueKey);
            // Only the first validated row is picked from. Its LOC, LOT and container ids are
            // pinned on every allocation below.
            VInventoryQueryDTO inv = invs.First();

            // A row whose available quantity differs from its inventory quantity is rejected
            // outright.
            if (inv.AVAILABLE_QTY != inv.INV_QTY)
            {
                throw new BusinessException(C.R("WebApiService_000021"));
            }
            var p = unity.Resolve<AllocationProcessor>();
            var pp = unity.Resolve<PickProcessor>();
            CrudRepository<v_shipping_detail_list> detailsRep =
                unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            // Only lines whose ORDER_STATUS_SC is one of these four codes are considered.
            List<int> orderStatusLimit = new List<int>()
            {
                10, 15, 25, 55
            };
            // Wave, status and SKU are filtered in the database. The open-quantity test runs in
            // memory, with nulls counted as zero. Example: ordered 10, picked 3, allocated 2,
            // shipped 0 leaves 5 open, so the line is kept.
            List<v_shipping_detail_list> ds = detailsRep
                .GetQueryableByQuery(
                    r => r.WAVE_ID == waveId && orderStatusLimit.Contains(r.ORDER_STATUS_SC) &&
                         r.SKU_ID == inv.SKU_ID, false).ToList()
                .Where(r => (r.PICKED_QTY.GetValueOrDefault() + r.ALLOCATED_QTY.GetValueOrDefault() +
                             r.SHIPPED_QTY.GetValueOrDefault()) <
                            r.ORDER_QTY.GetValueOrDefault())
                .OrderBy(r => r.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID).ToList();
            // This is the total open quantity across the selected lines. A request equal to it is
            // accepted; anything larger throws before any writes happen.
            decimal noPickedQty = ds.Sum(r =>
                r.ORDER_QTY.GetValueOrDefault() - r.PICKED_QTY.GetValueOrDefault() -
                r.ALLOCATED_QTY.GetValueOrDefault() - r.SHIPPED_QTY.GetValueOrDefault());
            if (qty > noPickedQty)
            {
                throw new BusinessException(C.R("WebApiService_000022"));
            }

            using (var dbContextTransaction = this._unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var d in ds)
                    {
                        // Loads the order line into the allocation processor. When the processor
                        // leaves Detail null, the line is skipped.
                        p.SetProcessData(d.SHIPPING_ORDER_ID, d.LINE_ID, true, true);
                        List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();
                        // Once `qty` reaches zero, the remaining lines are still visited but
                        // nothing is allocated to them.
                        if (p.Detail != null && qty > 0)
                        {
                            // The line's open quantity, capped at what is still left to pick.
                            // Example: qty 7 over lines open 5 and 4 gives 5, then 2, and leaves
                            // qty at 0.
                            decimal thisQty =
                                p.Detail.ORDER_QTY.GetValueOrDefault() - p.Detail.PICKED_QTY.GetValueOrDefault() -
                                p.Detail.ALLOCATED_QTY.GetValueOrDefault() -
                                p.Detail.SHIPPED_QTY.GetValueOrDefault();
                            if (qty < thisQty)
                            {
                                thisQty = qty;
                            }

                            // The allocation row takes owner, SKU, location, lot and container ids
                            // from the inventory row, and pack and unit data from the order line.
                            pickDetails.Add(new ShippingPickDetailQueryDTO()
                            {
                                WH_ID = p.Detail.WH_ID,
                                SHIPPING_ORDER_ID = p.Detail.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = p.Detail.LINE_ID,
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = inv.OWNER_ID,
                                SKU_ID = inv.SKU_ID,
                                SKU_NAME = inv.SKU_NAME,
                                PACK_ID = p.Detail.PACK_ID,
                                PACK_QTY = p.Detail.PACK_QTY.GetValueOrDefault(),
                                UOM_ID = p.Detail.UOM_ID,
                                EA_UOM_ID = p.Detail.EA_UOM_ID,
                                ALLOCATED_QTY = thisQty,
                                LOC = inv.LOC,
                                LOT = inv.LOT,
                                KEY_LOT = inv.KEY_LOT,
                                LPN_ID = inv.LPN_ID,
                                CASE_ID = inv.CASE_ID
                            });
                            // Allocation must run first. The pick processor is then fed the
                            // processor's Detail and the PickDetails this allocation produced.
                            p.ManualExceute(pickDetails);


                            pp.SetProcessData(p.Detail, true, true, null, true);
                            pp.ManualExceute(p.PickDetails, false, null, false);

                            // Reducing the remaining quantity here is what stops the allocation
                            // once the requested amount is used up.
                            qty -= thisQty;
                        }
                    }

                    // The wave status update runs after the commit, keyed on the first selected
                    // line's shipping order.
                    dbContextTransaction.Commit();
                    var fd = ds.FirstOrDefault();
                    if (fd != null)
                    {
                        unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(fd.SHIPPING_ORDER_ID, "", null, unity, true);
                    }
                }
                catch (Exception cr)
                {
                    // Any failure, whether in allocation, picking or commit, undoes every line's
                    // changes together.
                    dbContextTransaction.Rollback();
                    throw cr;
                }
            }
        }

        /// <summary>
        /// Receives the single receipt line whose LOT_ATTR03 matches, into an active location, and
        /// returns that location.
        /// </summary>
        public string ReceivingByLotattr03(string lotAttr03, string loc)
        {
            //0. 校验库位
            ILocationService loactionService = unity.Resolve<ILocationService>();
            LocationQueryDTO locationDto = loactionService.LocationQueryDtoByLocationId(loc);
            // The location must exist and have IS_ACTIVE exactly "Y". The error message carries
            // the location id.
            if (locationDto == null || locationDto.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000002"), loc));
            }

            // Automatic change detection stays off while the processor works, and is turned back
            // on after the transaction block.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            //1. 根据批属性查询该单据的明细
            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            ReceiptOrderService rService = unity.Resolve<ReceiptOrderService>();
            List<ReceiptDetailLotQueryDTO> receiptLotDetails =
                receiptService.SearchReceiptDetailLot(
                    CommonMethod.BuildSearchParameters(new ConditionItem()
                    {
                        Field = "LOT_ATTR03",
                        Value = lotAttr03
                    }));
            // Zero matches and more than one match raise different messages. Exactly one detail is
            // required.
            if (receiptLotDetails.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }

            if (receiptLotDetails.Count != 1)
            {
                throw new BusinessException(C.R("CustomizationWebApiService_000003"));
            }

            ReceiptDetailLotQueryDTO receiptDetail = receiptLotDetails.First();
            //2. 设置进程数据
            ReceivingProcessor p = unity.Resolve<ReceivingProcessor>();
            // The processor is bound to the matched receipt and line before it builds the history
            // row. SetPara passes the text used for a manual receipt.
            p.SetProcessData(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, true);
            p.SetPara(true, null, "手工收货");

            //3. 设置收货参数
            List<ReceiptDetailHistoryEditDTO> rdhs = new List<ReceiptDetailHistoryEditDTO>();
            //4. 移入库位
            ReceiptDetailHistoryEditDTO rdh = p.BuildRdhDTO();
            // The built history row keeps the processor's defaults, except that the location is
            // replaced by the caller's.
            rdh.LOC = loc;
            rdhs.Add(rdh);

            // The receipt runs under ReadCommitted isolation.
            using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    //5. 执行收货操作
                    p.Exceute(rdhs);
                    // With automatic detection off, this explicit DetectChanges call is what makes
                    // the processor's entity changes visible to the save that follows.
                    _unitofWork.DataContext.ChangeTracker.DetectChanges();
                    _unitofWork.Commit(true);
                    dbContextTransaction.Commit();
                }
                catch (Exception e)
                {
                    dbContextTransaction.Rollback();
                    throw e;
                }
            }


            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;

            return loc;
        }

        /// <summary>
        /// Receives the single receipt line matched by `search` into `loc`, copying the line's
        /// LPN_ID and CASE_ID onto the history row. It returns true when the receipt status is
        /// Received afterwards. `rMsg` is set only when a quantity threshold has been reached.
        /// </summary>
        public bool ReceivingByCalcLoc(SearchParameters search, string loc, ref string rMsg)
        {
            //0. 校验库位
            ILocationService loactionService = unity.Resolve<ILocationService>();
            LocationQueryDTO locationDto = loactionService.LocationQueryDtoByLocationId(loc);
            if (locationDto == null || locationDto.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000002"), loc));
            }

            // This is switched back on in the finally block, so it is restored on success and on
            // failure alike.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            //1. 根据查询条件查询该单据的明细
            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            ReceiptOrderService rService = unity.Resolve<ReceiptOrderService>();
            List<ReceiptDetailQueryDTO> receiptLotDetails = receiptService.SearchReceiptDetail(search);
            if (receiptLotDetails.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }

            if (receiptLotDetails.Count != 1)
            {
                throw new BusinessException(C.R("CustomizationWebApiService_000004"));
            }

            ReceiptDetailQueryDTO receiptDetail = receiptLotDetails.First();
            //2. 设置进程数据
            ReceivingProcessor p = unity.Resolve<ReceivingProcessor>();
            p.SetProcessData(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, true);
            p.SetPara(true, null, "手工收货");

            //3. 设置收货参数
            List<ReceiptDetailHistoryEditDTO> rdhs = new List<ReceiptDetailHistoryEditDTO>();
            //4. 移入库位、托盘号和箱号
            ReceiptDetailHistoryEditDTO rdh = p.BuildRdhDTO();
            rdh.LOC = loc;
            rdh.LPN_ID = receiptDetail.LPN_ID;
            rdh.CASE_ID = receiptDetail.CASE_ID;
            rdhs.Add(rdh);
            // The transaction is not in a using block. The finally block disposes it instead.
            var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                //5. 执行收货操作
                p.Exceute(rdhs);
                _unitofWork.DataContext.ChangeTracker.DetectChanges();
                _unitofWork.Commit(true);
                dbContextTransaction.Commit();
                //根据规则看收满度                  
                List<receipt_detail_history> data = p.Data;
                // Completion is read from the processor's order after the commit, so it reflects
                // this receipt.
                bool iscompleted = p.Order.RECEIPT_STATUS_SC == ReceiptStatus.Received ? true : false;

                //查询收货历史总量，判断是否已经达到配置量(规则为名称ASN00000收货SKU,LOT_ATTR01/LOT_ATTR02订单量XXXX，已达到/预警值XXXX)   
                if (iscompleted)
                {
                    receipt_detail_history firstdata = data.First();
                    // R_UDF8 on the receipt's UDF row holds the threshold. A value that fails to
                    // parse leaves bomqty at 0, and the check is skipped.
                    receipt_udf udf = unity.Resolve<CrudRepository<receipt_udf>>().GetByID(p.Order.RECEIPT_ID);
                    if (udf != null && !string.IsNullOrEmpty(udf.R_UDF8) && !string.IsNullOrEmpty(firstdata.LOT_ATTR01))
                    {
                        decimal bomqty = 0;
                        decimal.TryParse(udf.R_UDF8, out bomqty);
                        if (bomqty > 0)
                        {
                            SearchParameters sp = new SearchParameters();
                            // A large page size lets a single page hold the history rows to be
                            // summed. The only condition added is LOT_ATTR01, not the receipt id.
                            // Example: R_UDF8 "500" and history totalling 520 sets rMsg.
                            sp.PageInfo.PageSize = 99999;
                            sp.QueryModel.Items.Add(new ConditionItem
                            {
                                Field = "LOT_ATTR01",
                                Method = QueryMethod.EqualTo,
                                Value = firstdata.LOT_ATTR01
                            });
                            decimal recqty = receiptService.SearchReceiptHistory(sp).Sum(s => s.RECEIVED_QTY).GetValueOrDefault(); ;
                            if (recqty >= bomqty)
                            {
                                // The message is filled with LOT_ATTR01 and LOT_ATTR02 from the
                                // first history row this receipt produced.
                                rMsg = string.Format(C.R("CustomizationWebApiService_000005；"), firstdata.LOT_ATTR01, firstdata.LOT_ATTR02);
                            }
                        }
                    }


                }
                // The return value is true only when the receipt status is Received; the threshold
                // result travels back through rMsg.
                return iscompleted;
            }
            catch (Exception e)
            {
                // Rolls back and rethrows. The finally block still runs, disposing the transaction
                // and re-enabling change detection.
                dbContextTransaction.Rollback();
                throw e;
            }
            finally
            {
                if (dbContextTransaction != null) { dbContextTransaction.Dispose(); }
                this._unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }


        /// <summary>
        /// Finds exactly one receipt line by `search` and returns the suggested location that
        /// ReceiptOrderService calculates for it. Nothing is saved.
        /// </summary>
        public string GetAdviseLocByCaseId(SearchParameters search)
        {
            try
            {
                //1. 根据查询条件查询该单据的明细
                IReceiptService receiptService = unity.Resolve<IReceiptService>();
                ReceiptOrderService rService = unity.Resolve<ReceiptOrderService>();
                List<ReceiptDetailQueryDTO> receiptLotDetails = receiptService.SearchReceiptDetail(search);
                if (receiptLotDetails.Count == 0)
                {
                    throw new BusinessException(C.R("VAS_000007"));
                }

                if (receiptLotDetails.Count != 1)
                {
                    throw new BusinessException(C.R("CustomizationWebApiService_000004"));
                }

                ReceiptDetailQueryDTO receiptDetail = receiptLotDetails.First();

                // Init must run on the line's receipt before CalcLocByLineId can use the line id.
                rService.Init(receiptDetail.RECEIPT_ID);
                return rService.CalcLocByLineId(receiptDetail.LINE_ID);
            }
            catch (Exception e)
            {
                // Every failure, including the lookup errors above, is rethrown as a
                // BusinessException carrying only the message.
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// Same lookup and calculation as GetAdviseLocByCaseId, but the calculated locations are
        /// persisted with SaveLocs.
        /// </summary>
        public receipt_detail CalcAdviseLocByCaseId(SearchParameters search)
        {
            try
            {
                //1. 根据查询条件查询该单据的明细
                IReceiptService receiptService = unity.Resolve<IReceiptService>();
                ReceiptOrderService rService = unity.Resolve<ReceiptOrderService>();
                List<ReceiptDetailQueryDTO> receiptLotDetails = receiptService.SearchReceiptDetail(search);
                if (receiptLotDetails.Count == 0)
                {
                    throw new BusinessException(C.R("VAS_000007"));
                }

                if (receiptLotDetails.Count != 1)
                {
                    throw new BusinessException(C.R("CustomizationWebApiService_000004"));
                }

                ReceiptDetailQueryDTO receiptDetail = receiptLotDetails.First();
                // The returned entity is the first entry of the receipt service's
                // ReceiptDetailData, read before Init and the calculation run.
                receipt_detail rdd = receiptService.ReceiptDetailData.First();
                rService.Init(receiptDetail.RECEIPT_ID);
                rService.CalcLocByLineId(receiptDetail.LINE_ID);
                //保存建议库位
                rService.SaveLocs();
                return rdd;
            }
            catch (Exception e)
            {
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// Closes every receipt in Received status, optionally limited by age and receipt type. It
        /// returns one result per receipt attempted.
        /// </summary>
        public List<SyncResult> AutoReceiptClose(SCM.RoleManage.DTO.WHConfigQueryDTO wh, int searchdays = 0, string receipttypesc = "")
        {
            List<SyncResult> rrt = new List<SyncResult>();

            // This local `unity` hides the class field. The warehouse passed by ref selects the
            // container, repository and unit of work used here.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);

            CrudRepositoryBase _repositoryBase = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // All Received receipts are loaded, and the day and type filters run in memory.
            List<receipt> waveLists = _repositoryBase.GetByQuery<receipt>(c => c.RECEIPT_STATUS_SC == ReceiptStatus.Received, true);
            if(searchdays > 0)
            {
                //查询最近几天的数据
                waveLists = waveLists.Where(c => { 
                    // Receipts without a RECEIPT_DATE are dropped. Whole elapsed days are
                    // compared. Example: searchdays 3 keeps a receipt received 3 days 20 hours ago
                    // (Days = 3) but not one received 4 days ago.
                    if (c.RECEIPT_DATE.HasValue)
                    {
                        TimeSpan ts =  DateTime.Now.Subtract(Convert.ToDateTime(c.RECEIPT_DATE.ToString()));
                        return ts.Days <= searchdays;
                    }
                    else
                    {
                        return false;
                    }
                }).ToList();
            }

            if (!string.IsNullOrEmpty(receipttypesc))
            {
                // Types are a comma-separated list with empty entries removed. A receipt is kept
                // only if its type is an exact member. An empty `receipttypesc` applies no type
                // filter.
                List<string> types = receipttypesc.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                //增加对收货类型判断（部分品牌不允许随便关去，未完全收货不允许自动关闭）
                waveLists = waveLists.Where(c=> { return types.Contains(c.RECEIPT_TYPE_SC); }).ToList();
            }
            foreach (var w in waveLists)
            {
                //关闭收货单
                string rst = CloseReceipt(w.RECEIPT_ID, unity, _repositoryBase, _unitofWork);

                SyncResult rt = new SyncResult();
                if (string.IsNullOrEmpty(rst))
                {
                    //记录日志
                    rt.DATA_ID = w.RECEIPT_ID;
                    rt.IS_OK = "Y";
                    // Successful entries also store their log text in ERROR_MSG, alongside IS_OK
                    // "Y".
                    rt.ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000006"), wh.WH_NAME, w.RECEIPT_ID);
                    LogEx.LogInfo(rt.ERROR_MSG);
                }
                else
                {
                    rt.DATA_ID = w.RECEIPT_ID;
                    rt.IS_OK = "N";
                    rt.ERROR_MSG = rst;
                    // Failures are logged with the warehouse name, the receipt id and the returned
                    // error.
                    LogEx.LogError(string.Format(C.R("CustomizationWebApiService_000007"), wh.WH_NAME, w.RECEIPT_ID, rst));                   
                }
                rrt.Add(rt);
            }
            return rrt;
        }
    }
}
