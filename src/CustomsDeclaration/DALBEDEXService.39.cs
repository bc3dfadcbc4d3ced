/*
 * Supports return handling in the warehouse. It looks up a received return line, creates a return
 * shipping order and detail, registers, queries and cancels pallet transfer records, lists
 * factory-return pallets for a case change, and gathers data for return receiving. It also cancels
 * picks by moving picked stock to a given location. Most methods share the base service's `_repo`
 * and `_unitofWork`, while `CancelPickDetailToLoc` resolves its own repository and unit of work
 * from the warehouse container. `InsertFactoryReturn` writes `rework_lot_transfer` rows.
 * `QueryFactoryReturnByLpn` rejects a pallet that already has one, and `DeleteFactoryReturnByLPN`,
 * `QueryReworkLotTransfer` and `QueryReturnReceiptReceving` read or remove them. Each of those
 * four only considers rows created in the last three days.
 */
using Quantum.FrameWorkCore.JsonEx;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogUtility;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Query;
using System.Text;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 服务方法
        /// <summary>
        /// 退货订单查询
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="lineID"></param>
        /// <returns></returns>
        public object QueryReceiptDetailByID(string receipt, decimal lineID)
        {
            // The query can return several receipts, but only the first one is used for the header
            // fields and the detail lines below.
            var receiptList = _repo.GetByQuery<receipt>(p => p.RECEIPT_ID == receipt);
            if (receiptList == null || !receiptList.Any())
            {
                throw new Exception("未找到对应的入库订单");
            }

            // The detail lines come from the first receipt's `receipt_detail` collection, and the
            // method throws when that collection is null or empty.
            var details = receiptList.FirstOrDefault().receipt_detail;
            if (details == null || !details.Any())
            {
                throw new Exception("未找到对应的入库订单明细");
            }

            // The line is picked by `LINE_ID`, and it must be in the PartReceived or Received
            // state before a return can be based on it.
            var detail = details.FirstOrDefault(d => d.LINE_ID == lineID);
            if (detail.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived && detail.RECEIPT_STATUS_SC != ReceiptStatus.Received)
            {
                throw new Exception("明细不是收货中或者收货完成状态");
            }

            var receiptFirst = receiptList.FirstOrDefault();
            // These are shipping lines whose two external order IDs and external line ID match
            // this receipt line. `GeneratePurchaseOrder` fills the same three fields from the
            // receipt, so the quantities already put on return orders for this line show up here.
            var returnedInfo = _repo.GetByQuery<v_shipping_detail_list>(p => p.EXTERNAL_ORDER_ID == receiptFirst.EXTERNAL_RECEIPT_ID && p.EXTERNAL_ORDER_ID2 == receiptFirst.EXTERNAL_RECEIPT_ID2 && p.EXTERNAL_LINE_ID == detail.EXTERNAL_LINE_ID);
            List<v_shipping_detail_list> odetails = new List<v_shipping_detail_list>();
            // Matching rows are copied into `odetails`, whose `ORDER_QTY` sum becomes the result's
            // `ORDER_QTY`. For example, existing lines of 3 and 5 give 8, and no matches give 0.
            if (returnedInfo != null && returnedInfo.Any())
            {
                returnedInfo.ForEach((d) =>
                {
                    odetails.Add(d);
                });

            }
            // `AVAILABLE_QTY` in the result is summed over every inventory row for the SKU, across
            // all locations. For example, rows of 10 and 4 give 14.
            var skuInfo = _repo.GetByQuery<vinventory>(p => p.SKU_ID == detail.SKU_ID);

            // Active codes of type "CustomerStatus" are returned as `caseKeys`, a list of
            // `SYS_CODE` / `SYS_CODE_DESCR_CH` pairs.
            var listc = _repo.GetByQuery<sys_code_detail>(p => p.SYS_CODE_TYPE == "CustomerStatus" && p.IS_ACTIVE.Equals("Y"));
            // The result's `EXTERNAL_RECEIPT_ID` field is filled from the receipt's
            // `EXTERNAL_RECEIPT_ID2`. The other receipt-level fields come from the first receipt.
            var returnedReceipt = new
            {
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                EXTERNAL_RECEIPT_ID = receiptList.FirstOrDefault().EXTERNAL_RECEIPT_ID2,
                VENDOR_ID = receiptList.FirstOrDefault().VENDOR_ID,
                VENDOR_NAME = receiptList.FirstOrDefault().VENDOR_NAME,
                RECEIVED_QTY = detail.RECEIVED_QTY,
                ORIGINAL_QTY = detail.ORIGINAL_QTY,
                ORDER_QTY = odetails?.Sum(d => d.ORDER_QTY),
                AVAILABLE_QTY = skuInfo.Sum(d => d.AVAILABLE_QTY),
                RECEIPT_TYPE_SC = receiptList.FirstOrDefault().RECEIPT_TYPE_SC,
                caseKeys = listc.Select(d => new { Key = d.SYS_CODE, Value = d.SYS_CODE_DESCR_CH }),

            };

            return returnedReceipt;
        }
        /// <summary>
        /// 新增退供应商单 SHIPPING_ORDER_TYPE_RETURNSALES  "returnsales"   退仓 SHIPPING_ORDER_TYPE_FACTORYRETURN"FactoryReturn"
        /// </summary>
        /// <returns></returns>
        public bool GeneratePurchaseOrder(string receipt, decimal lineID, decimal qty, string remark, string returnCase)
        {
            // `Get` returns one entity or null. A missing receipt stops the method before any
            // write happens.
            receipt receiptInfo = _repo.Get<receipt>(p => p.RECEIPT_ID == receipt);
            if (receiptInfo == null)
            {
                throw new Exception("未找到对应的入库订单");
            }

            // The line data is read from the `v_receipt_detail_list` view by receipt ID and line
            // ID. It supplies the vendor, SKU, pack and lot data for the new order.
            var receiptDetailList = _repo.Get<v_receipt_detail_list>(p => p.RECEIPT_ID == receipt && p.LINE_ID == lineID);
            if (receiptDetailList == null)
            {
                throw new Exception("未找到对应的入库订单明细");
            }

            var baseInfoSerivce = this._unity.Resolve<BaseInfoService>();
            var userInfo = UserContext.GetLoginUser();
            List<object> saveObj = new List<object>();
            // The header save and the detail save run in one database transaction, so a failure
            // while building or saving the detail also undoes the header.
            using (IDbContextTransaction tx = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    #region SO单
                    // The header copies the receipt's owner, external IDs and PO (as `SO_ID`),
                    // with order type "returnsales". The scanned LPN from `receipt_udf` goes into
                    // `SO_UDF1` and the return type into `SO_UDF2`.
                    ShippingOrderEditDTO sDto = new ShippingOrderEditDTO();
                    sDto.INSPECT_STATUS_SC = "10";
                    sDto.WH_ID = userInfo.WHID;
                    sDto.ORDER_TYPE_SC = "returnsales";
                    sDto.OWNER_ID = receiptInfo.OWNER_ID;
                    sDto.EXTERNAL_ORDER_ID = receiptInfo.EXTERNAL_RECEIPT_ID;
                    sDto.EXTERNAL_ORDER_ID2 = receiptInfo.EXTERNAL_RECEIPT_ID2;
                    sDto.SO_ID = receiptInfo.PO_ID;
                    sDto.SO_UDF1 = receiptInfo.receipt_udf?.R_UDF1; //工厂退货扫描的LPN
                    sDto.SO_UDF2 = returnCase; // 退供应商类型
                    sDto.RETURN_VENDOR_ID = receiptDetailList.VENDOR_ID;
                    sDto.RETURN_VENDOR_NAME = receiptDetailList.VENDOR_NAME;
                    sDto.SO_REMARK = remark;
                    // `BaseInfoService.Save` is given a table key and a list of DTOs. The shipping
                    // order ID is not known here and is read back in the next step.
                    baseInfoSerivce.Save("SHIPPING_ORDER", new List<object>() { sDto });
                    #endregion

                    #region SO明细
                    // The header just saved is found again by its two external IDs. When several
                    // orders share them, the newest by `CREATED_DATE` is taken as the one just
                    // created.
                    var so = _repo.GetByQuery<shipping_order>(d => d.EXTERNAL_ORDER_ID == receiptInfo.EXTERNAL_RECEIPT_ID && d.EXTERNAL_ORDER_ID2 == receiptInfo.EXTERNAL_RECEIPT_ID2).OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();

                    ShippingOrderDetailEditDTO sDDto = new ShippingOrderDetailEditDTO();
                    sDDto.SKU_ID = receiptDetailList.SKU_ID;
                    sDDto.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID;
                    sDDto.SKU_NAME = receiptDetailList.SKU_NAME;
                    sDDto.ORDER_STATUS_SC = "10";
                    sDDto.OWNER_ID = receiptDetailList.OWNER_ID;
                    sDDto.EXTERNAL_LINE_ID = receiptDetailList.EXTERNAL_LINE_ID;
                    // `ORDER_QTY` is set to the caller's `qty` exactly as passed in.
                    sDDto.ORDER_QTY = qty;
                    sDDto.LOT_ATTR01 = receiptDetailList.LOT_ATTR01;
                    /*----------------------补充默认值------------------------------*/
                    sDDto.EA_UOM_ID = "EA";//可空项
                    sDDto.SOD_UDF1 = receiptDetailList.RD_UDF1;//入库单明细收货工厂
                    sDDto.SOD_UDF2 = receiptDetailList.RD_UDF2;//工厂退货PO
                    sDDto.SOD_UDF3 = returnCase;//退供应商类型
                    sDDto.UOM_ID = receiptDetailList.UOM_ID;//可空项
                    sDDto.PACK_ID = receiptDetailList.PACK_ID;//SKU包装
                    sDDto.VENDOR_ID = receiptDetailList.VENDOR_ID;
                    sDDto.VENDOR_NAME = receiptDetailList.VENDOR_NAME;

                    saveObj.Add(sDDto);
                    baseInfoSerivce.Save("SHIPPING_ORDER_DETAIL", saveObj);
                    #endregion

                    // The database transaction is committed first, then the unit of work.
                    tx.Commit();
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // On any error the transaction is rolled back. The error is rethrown as a
                    // `BusinessException` carrying only the original message.
                    tx.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }

            return true;
        }


        /// <summary>
        /// 工厂退货查询
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public object QueryFactoryReturnByLpn(string lpn)
        {
            // Despite its name, `dateStr` is a `DateTime` three days before now. It limits both
            // the duplicate check and the order search.
            DateTime dateStr = DateTime.Now.AddDays(-3);
            //检测托盘是否已存在
            var queryOrder = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr);
            // Any transfer record for this LPN created in the window means the pallet is already
            // registered, so the lookup fails.
            if (queryOrder != null && queryOrder.Any())
            {
                throw new Exception("该托盘已存在转移记录，请检查!");
            }

            // Only FactoryReturn orders with status 60 or higher that were ordered within the last
            // three days are candidates.
            var orders = _repo.GetByQuery<shipping_order>(d =>
            d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC >= 60 && d.ORDER_DATE >= dateStr
            );

            if (orders == null || !orders.Any())
            {
                throw new Exception("未匹配到订单信息");
            }

            var orderIDs = orders.Select(d => d.SHIPPING_ORDER_ID);

            // The pallet must match exactly one shipped history line in those orders. Zero lines
            // or two or more both raise the same error.
            var detailsH = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID) && d.LPN_ID == lpn);
            if (detailsH == null || !detailsH.Any() || detailsH.Count > 1)
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }
            var detailH = detailsH.FirstOrDefault();
            // The result echoes the LPN and the history line's SKU, quantity, dates and
            // `LOT_ATTR02` to `LOT_ATTR15`, with `IS_LOT_CONTROLLED` fixed to "N". `LOT_ATTR01` is
            // not included.
            var returnedTugOfWar = new
            {
                LPN = lpn,
                detailH.OWNER_ID,
                detailH.SKU_ID,
                detailH.SKU_NAME,
                detailH.SHIPPED_QTY,
                detailH.PRODUCE_DATE,
                detailH.EXPIRE_DATE,
                detailH.SKU_PROPERTY,
                IS_LOT_CONTROLLED = "N",
                detailH.LOT_ATTR02,
                detailH.LOT_ATTR03,
                detailH.LOT_ATTR04,
                detailH.LOT_ATTR05,
                detailH.LOT_ATTR06,
                detailH.LOT_ATTR07,
                detailH.LOT_ATTR08,
                detailH.LOT_ATTR09,
                detailH.LOT_ATTR10,
                detailH.LOT_ATTR11,
                detailH.LOT_ATTR12,
                detailH.LOT_ATTR13,
                detailH.LOT_ATTR14,
                detailH.LOT_ATTR15,
            };
            return returnedTugOfWar;
        }

        /// <summary>
        /// 工厂退货托盘登记
        /// </summary>
        /// <param name="rework_Lot_Transfer"></param>
        /// <returns></returns>
        public string InsertFactoryReturn(rework_lot_transfer rework_Lot_Transfer)
        {
            // A GUID supplied by the caller is kept, and a new one is generated only when it is
            // null or empty. `DeleteFactoryReturnByLPN` later deletes rows by this GUID.
            if (string.IsNullOrEmpty(rework_Lot_Transfer.GUID))
            {
                rework_Lot_Transfer.GUID = Guid.NewGuid().ToString();
            }
            AutoFillModelData(rework_Lot_Transfer);
            _repo.Insert(rework_Lot_Transfer);
            // The insert is committed right away, outside any explicit transaction.
            _unitofWork.Commit(true);

            return "组托成功";
        }

        /// <summary>
        /// 工厂退货托盘取消
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public string DeleteFactoryReturnByLPN(string lpn)
        {
            DateTime dateStr = DateTime.Now.AddDays(-3);
            // Every transfer record for the LPN created in the last three days is removed, not
            // just the latest one. When there are none, the method throws.
            var queryOrder = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr);
            if (queryOrder == null || !queryOrder.Any())
            {
                throw new Exception("该明细不存在");
            }
            var orderIDs = queryOrder.Select(d => d.GUID);

            // The delete is keyed by the GUIDs collected above, so older records for the same LPN
            // outside the window stay.
            _repo.Delete<rework_lot_transfer>(d => orderIDs.Contains(d.GUID));
            _unitofWork.Commit(true);
            return "取消成功";
        }

        /// <summary>
        /// 退仓打托查询
        /// </summary>
        /// <param name="LPN"></param>
        /// <returns></returns>
        public List<rework_lot_transfer> QueryReworkLotTransfer(string LPN, int day)
        {
            // The window is a fixed three days before now, the same window used by the
            // registration and cancel methods. An empty list is returned when nothing matches.
            DateTime datet = DateTime.Now.AddDays(-3);
            return _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == LPN && d.CREATED_DATE >= datet);
        }

        /// <summary>
        /// 工厂退货转案场、查询托
        /// </summary>
        /// <returns></returns>
        public object QueryChangeCasePallet(string keyWord, string whgid)
        {
            // This search uses a fifteen-day window and only takes FactoryReturn orders whose
            // status is exactly 150.
            DateTime datet = DateTime.Now.AddDays(-15);
            var orderData = _repo.GetByQuery<shipping_order>(d =>
            d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC == 150 && d.ORDER_DATE >= datet
            );

            if (orderData == null || !orderData.Any())
            {
                throw new Exception("未匹配到订单信息");
            }

            var orderIDs = orderData.Select(d => d.SHIPPING_ORDER_ID);

            // Every history line of those orders is loaded with no LPN filter. The method throws
            // only when that unfiltered set is empty.
            var detailsH = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID));
            if (detailsH == null || !detailsH.Any())
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }

            if (!string.IsNullOrEmpty(keyWord))
            {
                // The keyword matches in both directions. For example, "A1" matches SKU_ID "A100"
                // because the SKU contains it, and "A100-X" matches "A100" because the keyword
                // contains the SKU. After filtering, `DetailList` may be empty without an error.
                detailsH = detailsH.FindAll(d => d.SKU_ID.Contains(keyWord) || d.SKU_NAME.Contains(keyWord) || keyWord.Contains(d.SKU_ID) || keyWord.Contains(d.SKU_NAME));
            }

            // `WhgData` is the warehouse config list for `whgid`. It is null when no config is
            // found or the config has no list.
            var Rootwhg = SCM.WMS7.Service.Common.CommonMethod.GetWHConfigByWHGID(whgid);
            var whg = Rootwhg == null || Rootwhg.WhConfigList == null ? null : Rootwhg.WhConfigList;

            return new { DetailList = detailsH, WhgData = whg };
        }
        #endregion


        public object QueryReturnReceiptReceving(string Lpn)
        {
            DateTime datet = DateTime.Now.AddDays(-3);
            // The pallet must have a transfer record created within the last three days. Otherwise
            // the scan is rejected.
            List<rework_lot_transfer> lot = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == Lpn && d.CREATED_DATE >= datet, true, false);
            if (lot == null || !lot.Any())
            {
                throw new Exception("扫描托盘码有误");
            }
            // When the pallet has several records in the window, the newest by `CREATED_DATE` is
            // used for the SKU and the returned data.
            rework_lot_transfer info = lot.OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();
            // Candidate receipts are ReturnReceipt lines for the pallet's SKU whose receipt status
            // is 10 or 35.
            List<v_receipt_detail_list> l = _repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_TYPE_SC == "ReturnReceipt" && (d.RECEIPT_STATUS_SC == 10 || d.RECEIPT_STATUS_SC == 35) && d.SKU_ID == info.SKU_ID, true, false);
            if (l == null || !l.Any())
            {
                throw new Exception("返工入库订单不存在，请查正");
            }
            IEnumerable<string> receiptIDS = l.Select(d => d.RECEIPT_ID).Distinct();
            // History rows for those receipts and the SKU supply the per-receipt received
            // quantities below.
            List<receipt_detail_history> rd = _repo.GetByQuery<receipt_detail_history>(d => receiptIDS.Contains(d.RECEIPT_ID) && d.SKU_ID == info.SKU_ID, true, false);
            var result = new List<object>();
            // There is one result entry per `EXTERNAL_RECEIPT_ID2` and `RECEIPT_ID` pair.
            // `EXPECTED_QTY` sums all view lines of that receipt ID. `RECEIVED_QTY` counts only
            // history rows created by the current user. For example, expected lines of 10 and 20
            // with user rows of 5 and 7 give 30 and 12.
            foreach (var order in l.GroupBy(d => new { d.EXTERNAL_RECEIPT_ID2, d.RECEIPT_ID }))
            {
                result.Add(new
                {
                    EXTERNAL_RECEIPT_ID2 = order.Key.EXTERNAL_RECEIPT_ID2,
                    RECEIPT_ID = order.Key.RECEIPT_ID,
                    SKU_NAME = l.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID).Select(d => d.SKU_NAME),
                    EXPECTED_QTY = l.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID)?.Sum(d => d.EXPECTED_QTY),
                    RECEIVED_QTY = rd?.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID && d.CREATED_BY == LoginUser.UserID)?.Sum(d => d.RECEIVED_QTY)
                });
            }
            // The case pack quantity comes from the first candidate line's `PACK_ID`, using pack
            // level "4" (the comment marks it as 箱). It falls back to 0 when that pack has no
            // `PACK_QTY`.
            _skuPackService.Init(l.FirstOrDefault().PACK_ID);
            decimal pack_qty = _skuPackService.GetPack("4", true).PACK_QTY ?? 0; //箱
            // The top-level totals differ from the per-receipt ones. `EXPECTED_QTY` sums every
            // candidate line, and `RECEIVED_QTY` sums view lines (not history rows) whose
            // `CREATED_BY` is the current user.
            return new
            {
                data = new
                {
                    WH_ID = info.WH_ID,
                    GUID = info.GUID,
                    OWNER_ID = info.OWNER_ID,
                    SKU_ID = info.SKU_ID,
                    SKU_NAME = info.SKU_NAME,
                    QTY = info.QTY,
                    CAS_QTY = pack_qty,
                    LPN_ID = info.LPN_ID,
                    SKU_PROPERTY = info.SKU_PROPERTY,
                    IS_REWORK = info.IS_REWORK,
                    PRODUCE_DATE = info.PRODUCE_DATE,
                    EXPIRE_DATE = info.EXPIRE_DATE,
                    LOT_ATTR01 = info.LOT_ATTR01,
                    LOT_ATTR02 = info.LOT_ATTR02,
                    LOT_ATTR03 = info.LOT_ATTR03,
                    LOT_ATTR04 = info.LOT_ATTR04,
                    LOT_ATTR05 = info.LOT_ATTR05,
                    LOT_ATTR06 = info.LOT_ATTR06,
                    LOT_ATTR07 = info.LOT_ATTR07,
                    LOT_ATTR08 = info.LOT_ATTR08,
                    LOT_ATTR09 = info.LOT_ATTR09,
                    LOT_ATTR10 = info.LOT_ATTR10,
                    LOT_ATTR11 = info.LOT_ATTR11,
                    LOT_ATTR12 = info.LOT_ATTR12,
                    LOT_ATTR13 = info.LOT_ATTR13,
                    LOT_ATTR14 = info.LOT_ATTR14,
                    LOT_ATTR15 = info.LOT_ATTR15,
                    RLT_UDF1 = info.RLT_UDF1,
                    RLT_UDF2 = info.RLT_UDF2,
                    RLT_UDF3 = info.RLT_UDF3,
                    CREATED_BY = info.CREATED_BY,
                    CREATED_DATE = info.CREATED_DATE,
                    UPDATED_BY = info.UPDATED_BY,
                    UPDATED_DATE = info.UPDATED_DATE,
                    EXPECTED_QTY = l?.Sum(d => d.EXPECTED_QTY),
                    RECEIVED_QTY = l?.FindAll(d => d.CREATED_BY == LoginUser.UserID)?.Sum(d => d.RECEIVED_QTY)
                },
                result = result
            };
        }

        public void CancelPickDetailToLoc(List<String> pickIdList, String toLoc, String toLpn, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // `wh` is passed by reference, so the container lookup may replace it. The repository
            // and unit of work used below come from this container, not from the service's own
            // `_repo`.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var uow = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();

            // Validation covers all requested picks before anything changes. An empty match
            // throws, and one pick not in Picked status rejects the whole batch.
            var pickDetailList = repo.GetByQuery<shipping_pick_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (pickDetailList.Count == 0)
            {
                throw new BusinessException(C.R("无数据可取消拣货到货位!"));
            }

            if (pickDetailList.Any(n => n.ORDER_STATUS_SC != OrderStatus.Picked))
            {
                throw new BusinessException("非拣货状态不能取消拣货到货位");
            }

            // Picks already packed into shipping containers are checked by container status. A
            // container outside New, PartPick and Pick blocks the cancel, and the message lists
            // each blocking container with its pick IDs.
            var containerDetailList = repo.GetByQuery<shipping_container_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (containerDetailList.Any())
            {
                var containerIdList = containerDetailList.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
                var canDeleteContainerList = repo.GetByQuery<shipping_container>(n => containerIdList.Contains(n.SHIPPING_CONTAINER_ID)).Where(p => !new List<int>
                                                                                                                                                    {
                                                                                                                                                        ShippingContainerStatus.New,
                                                                                                                                                        ShippingContainerStatus.PartPick,
                                                                                                                                                        ShippingContainerStatus.Pick
                                                                                                                                                    }.Contains(p.STATUS.Value))
                                                                                                         .ToList();
                if (canDeleteContainerList != null && canDeleteContainerList.Any())
                {
                    StringBuilder sbContainerInfo = new StringBuilder();
                    foreach (var container in canDeleteContainerList)
                    {
                        var detailList = containerDetailList.Where(p => p.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).Select(p => p.PICK_ID).Distinct().ToList();
                        sbContainerInfo.Append(string.Format(C.R("OutboundInfoService_000170"), string.Join(", ", detailList), container.SHIPPING_CONTAINER_ID));
                    }

                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000171"), sbContainerInfo.ToString()));
                }
            }

            var tranUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            // `results` collects outcomes across all orders. `resultStart` marks where the current
            // order's entries begin, so only that slice is checked for failures inside the loop.
            var results = new List<SyncResult>();
            var outboundFunction = unity.Resolve<OutboundFunction>();
            var containerService = unity.Resolve<ShippingContainerService>();
            var invInfoService = unity.Resolve<InvInfoService>();
            var inboundFunction = unity.Resolve<InboundFunction>();

            var lots = pickDetailList.Select(p => p.LOT).ToList();
            var lotList = repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT));

            // Each shipping order is processed in its own try block. A failure resets the unit of
            // work, records an "N" result and moves on to the next order. Orders committed earlier
            // stay committed, and the combined error is raised at the end.
            var orderPickGroup = pickDetailList.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var orderPickItem in orderPickGroup)
            {
                var pickList = orderPickItem.Value;
                var pickIds = pickList.Select(p => p.PICK_ID).ToList();
                var resultStart = results.Count;
                try
                {
                    var orderID = orderPickItem.Key;
                    var ownerID = pickList.FirstOrDefault().OWNER_ID;

                    // Each order gets its own move number and a Confirmed "CancelPicked" move
                    // header. `TOTAL_MOVE_QTY` is the sum of `PICKED_QTY`, so picks of 2 and 3
                    // give 5.
                    var moveID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
                    var ownerSerial = repo.GetByID<owner>(new object[] { ownerID });

                    InvMoveEditDTO invmovedto = new InvMoveEditDTO
                    {
                        WH_ID = wh.WH_GID,
                        OWNER_ID = ownerID,
                        MOVE_ID = moveID,
                        MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                        MOVE_MODE_SC = "OrderMove",
                        MOVE_TYPE_SC = "CancelPicked",
                        EXTERNAL_MOVE_ID2 = orderID,
                        MOVE_DATE = DateTime.Now,
                        SERIAL_CONTROL = ownerSerial.SERIAL_CONTROL,
                        SKU_OWNER_ID = ownerID,
                        TOTAL_MOVE_QTY = pickList.Sum(n => n.PICKED_QTY),
                    };

                    List<InvMoveDetailEditDTO> invmovedtoList = new List<InvMoveDetailEditDTO>();
                    // Move lines are numbered from 1 for each order's move, in the order of
                    // `pickList`.
                    int line_id = 1;
                    foreach (var pick in pickList)
                    {
                        var moveQty = CommonMethod.GetDecValue(pick.PICKED_QTY);
                        var lotDetail = lotList.FirstOrDefault(n => n.LOT.Equals(pick.LOT));

                        // Each move line takes stock from the pick's location and LPN and sends it
                        // to the caller's `toLoc` and `toLpn`, moving the full picked quantity.
                        var invMove = new InvMoveDetailEditDTO
                        {
                            CASE_ID = pick.CASE_ID,
                            LOC = pick.LOC,
                            LPN_ID = pick.LPN_ID,
                            TO_CASE_ID = pick.TO_CASE_ID,
                            TO_LOC = toLoc,
                            TO_LPN_ID = toLpn,
                            SKU_ID = pick.SKU_ID,
                            SKU_NAME = pick.SKU_NAME,
                            MOVE_QTY = moveQty,
                            LOT = pick.LOT,
                            OWNER_ID = pick.OWNER_ID,
                            SKU_OWNER_ID = pick.OWNER_ID,
                            MOVE_ID = moveID,
                            LINE_ID = line_id,
                            MOVE_CONFIRM_QTY = moveQty,
                            PACK_ID = pick.PACK_ID,
                            PACK_QTY = pick.PACK_QTY,
                            IS_SERIAL = inboundFunction.checkSerailControl(unity, ownerID, pick.SKU_ID),
                            MOVE_STATUS_SC = InvMoveStatus.New
                        };

                        // When the pick's lot is found, its lot attributes are mapped onto the
                        // move line. Otherwise the line keeps only the fields set above.
                        if (lotDetail != null)
                            WmsAutoMapper.Mapper.Map(lotDetail, invMove);
                        invmovedtoList.Add(invMove);
                        line_id++;
                    }

                    // This order's container detail rows are removed container by container.
                    // `IsCheckStatus` is switched off before each delete because the container
                    // statuses were already checked above.
                    var deleteContainerDetailList = containerDetailList.Where(p => pickIds.Contains(p.PICK_ID)).ToList();
                    if (deleteContainerDetailList != null && deleteContainerDetailList.Any())
                    {
                        foreach (var item in deleteContainerDetailList.GroupBy(p => p.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => v.ToList()))
                        {
                            var containerList1 = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(item.Value);
                            var tempPickIds = containerList1.Select(d => d.PICK_ID).Distinct().ToList();
                            var pickList1 = pickList.Where(p => tempPickIds.Contains(p.PICK_ID)).ToList();
                            containerService.IsCheckStatus = false;
                            containerService.DeleteShippingContainerDetail(item.Key, containerList1, pickList1);
                        }
                    }

                    //撤销明细出库数量
                    foreach (var pickDetail in pickList)
                    {
                        // Picks are cancelled using mapped copies of the pick records. The pick
                        // step is committed and its order status updated before allocation is
                        // cancelled in the same way, so the two steps are saved separately.
                        results.Add(outboundFunction.ExecuteCancelPickinfo(unity, uow, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickDetail, new shipping_pick_detail()), tranUser.UserID));
                    }

                    uow.Commit();
                    outboundFunction.UpdateStatusPross(orderID, OrderOptionStep.Pick, true, results, tranUser, userssid, wh);

                    foreach (var pickDetail in pickList)
                    {
                        results.Add(outboundFunction.ExecuteCancelAllocate(unity, uow, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickDetail, new shipping_pick_detail()), tranUser.UserID));
                    }

                    uow.Commit();
                    outboundFunction.UpdateStatusPross(orderID, OrderOptionStep.Allocate, true, results, tranUser, userssid, wh);

                    // Only the results added for this order are checked. A failure throws into the
                    // catch block, which resets the unit of work and adds one more "N" entry with
                    // the combined message.
                    if (results.Skip(resultStart).Any(n => n.IS_OK == "N"))
                    {
                        throw new BusinessException(string.Format(C.R("OutboundInfoService_000172"), string.Join(",", results.Skip(resultStart).Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList())));
                    }


                    // The move is confirmed and completed only after both cancel steps have
                    // succeeded. One commit then saves the stock movement.
                    invInfoService.SaveInvMoveComfirm(invmovedto, unity, uow, InvMoveStatus.Confirmed, true);

                    invInfoService.SaveInvMoveComplated(invmovedtoList, unity, uow, "N", "Y");

                    uow.Commit();

                    // The event log for the new move is written in a background task, so it does
                    // not hold up the remaining work.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto), tranUser, userssid);
                    });

                    // Two operation log entries are written for the order, one for each cancelled
                    // step.
                    _outboundInfoService.ShippingOrderOperationNew(orderID, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000161", "SHIPPING_ORDER");
                    _outboundInfoService.ShippingOrderOperationNew(orderID, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000146", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo("订单" + orderPickItem.Key + "取消拣货到货位异常," + JsonConvert.JsonSerializer(ex));
                    uow.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message ?? "" });
                }

            }

            // Any failed entry from any order raises one `BusinessException` joining all error
            // messages, even when other orders succeeded.
            if (results != null && results.Count > 0)
            {
                if (results.Any(p => p.IS_OK == "N"))
                {
                    throw new BusinessException(string.Join(",", results.Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList()));
                }

            }
        }

        //根据skuId取条码
        public sku_barcode GetSkuBarCodeBySku(string skuID)
        {
            // A single barcode row for the SKU is returned, or null if there is none. When a SKU
            // has several barcodes, `Get` decides which one comes back.
            return _repo.Get<sku_barcode>(d => d.SKU_ID == skuID);
        }
    }
}
