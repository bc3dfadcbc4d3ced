/*
 * Imports serial numbers against outbound orders. Each Check/Validate method scans the import rows
 * and adds a [row, message] entry for each failure to an errorList shared across the checks, then
 * passes the list to CheckErrorMsg. CheckImportSerialExternalOrderIdExisted copies
 * SHIPPING_ORDER_ID and ORDER_STATUS_SC onto each row, so the checks and lookups keyed on those
 * fields need it to run first. SetImportShippingSerialData then turns PartShipped rows into
 * Shipped or Picked and fills SKU_NAME and SKU_PROPERTY. SaveImportShippingSerial writes one
 * history row per import row inside a transaction and updates or deletes the matching inventory
 * serial.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Measure;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Data;
using Dapper;
using SCM.WMS7.DTO.Pick;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.ModelsV8;


namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单接口
    /// </summary>
    public partial class ShippingService : IShippingService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 导入保存
        /// </summary>
        void SaveImportShippingSerial(List<ImportShippingSerialDTO> importData)
        {
            // Rows are collected here and inserted in one batch after the loop, not one insert per
            // import row.
            List<shipping_serial_detail_history> saveShippingSerialOrderDetailList = new List<shipping_serial_detail_history>();
            // The explicit transaction covers the inventory deletes and updates, the batch insert
            // and the unit-of-work commit, so an exception rolls them back together.
            var transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction();
            try
            {
                foreach (ImportShippingSerialDTO item in importData)
                {
                    shipping_serial_detail_history saveShippingSerialOrderDetail = new shipping_serial_detail_history();
                    saveShippingSerialOrderDetail.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID; //出库单号
                    saveShippingSerialOrderDetail.OWNER_ID = item.OWNER_ID; //货主编码
                    saveShippingSerialOrderDetail.SKU_ID = item.SKU_ID; //SKU编码
                    saveShippingSerialOrderDetail.SERIAL_NO = item.SERIAL_NO; //序列号
                    // Each row gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
                    saveShippingSerialOrderDetail.SERIAL_GUID = Guid.NewGuid().ToString("N"); //全局序列号
                    // New history rows start with the EDI sync flag set to "N".
                    saveShippingSerialOrderDetail.IS_EDI_SYNC_FLG = "N";
                    saveShippingSerialOrderDetail.SKU_PROPERTY = item.SKU_PROPERTY;
                    // FROM_SERIAL_NO and ORIGINAL_SERIAL_NO both start as the imported serial
                    // number.
                    saveShippingSerialOrderDetail.FROM_SERIAL_NO = item.SERIAL_NO; //来源序列号
                    saveShippingSerialOrderDetail.ORIGINAL_SERIAL_NO = item.SERIAL_NO;

                    // Looks up the inventory serial by serial number, SKU and owner together.
                    var invSerialList = _crud.GetByQuery<inv_serial>(x => x.SERIAL_NO == item.SERIAL_NO
                    && x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID, true, false).ToList();

                    // Only a Shipped row gives a Shipped serial status. Picked rows, including
                    // PartShipped rows that SetImportShippingSerialData turned into Picked, give
                    // New.
                    saveShippingSerialOrderDetail.SHIPPING_SERIAL_STATUS = item.ORDER_STATUS_SC == OrderStatus.Shipped ? ShippingOrderSerialStatus.Shipped : ShippingOrderSerialStatus.New;


                    if (invSerialList != null && invSerialList.Any())
                    {
                        // Only the first match is used when several inventory rows share the same
                        // serial, SKU and owner.
                        var invSerial = invSerialList.FirstOrDefault();

                        // Runs while the inventory serial is still loaded, before the branch below
                        // may delete it.
                        SCM.WMS7.DTO.AutoMapper.NonMap<shipping_serial_detail_history, inv_serial>(saveShippingSerialOrderDetail, invSerial, false, false);

                        // A shipped serial leaves inventory, so its inv_serial row is deleted. A
                        // picked serial stays in inventory but is marked WaitingShipping. Any
                        // other status leaves inventory untouched.
                        if (item.ORDER_STATUS_SC == OrderStatus.Shipped)
                        {
                            _crud.Delete(invSerial);
                        }
                        else if (item.ORDER_STATUS_SC == OrderStatus.Picked)
                        {
                            invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                            _crud.Update(invSerial);
                        }
                    }

                    saveShippingSerialOrderDetail.AutoFillModelData<shipping_serial_detail_history>(_unity, true, true);


                    saveShippingSerialOrderDetailList.Add(saveShippingSerialOrderDetail);
                }
                // Order matters: batch insert, then the unit-of-work commit, then the transaction
                // commit.
                _crud.BatchInsert(saveShippingSerialOrderDetailList.ToArray());
                //提交
                _unitofWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                // The rethrown exception keeps only the message; the original exception type and
                // stack trace are lost.
                throw new Exception(e.Message);
            }
            finally
            {
                // Runs whether the commit succeeded or the rollback ran.
                transaction.Dispose();
            }
        }


        /// <summary>
        /// 设置导入数据
        /// </summary>
        void SetImportShippingSerialData(List<ImportShippingSerialDTO> importData, List<shipping_order> shippingOrderList,
                                                    List<shipping_order_detail> shippingOrderDetailList, List<shipping_serial_detail_history> shippingSerialDetailList,
                                                  List<shipping_pick_detail> shippingPickDetailList)
        {
            // Collects the pick-detail lots so all lot attributes load in one query rather than
            // one query per row.
            var lots = shippingPickDetailList.Select(x => x.LOT).ToList();

            List<lot_attribute> lotAttributeList = _crud.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT), true, false).ToList();

            foreach (var item in importData)
            {
                // Only PartShipped rows are reclassified. Rows with other statuses keep theirs.
                var isPartShipped = item.ORDER_STATUS_SC == OrderStatus.PartShipped;

                if (isPartShipped)
                {
                    //计算页面已分配的总数量
                    var orderDetailsSum = shippingOrderDetailList.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID
                    && x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID
                    && x.ORDER_STATUS_SC == OrderStatus.Shipped).Sum(y => y.ORDER_QTY ?? 0);

                    //查询数据库中对应序列号表已分配的数量
                    int serialDetailCount = shippingSerialDetailList.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID
                    && x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID
                    && x.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).Count();

                    // Rows reclassified earlier in the loop count toward later rows. Example:
                    // Shipped detail quantity 5, 2 shipped serials already stored, 4 PartShipped
                    // import rows for the same order, SKU and owner. The first three rows give
                    // 5-2=3, 5-3=2 and 5-4=1, all above zero, so they become Shipped. The fourth
                    // gives 5-5=0 and becomes Picked.
                    if (orderDetailsSum -(serialDetailCount+ importData.Count(x=>x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.SKU_ID == item.SKU_ID
                    && x.OWNER_ID == item.OWNER_ID
                    && x.ORDER_STATUS_SC == OrderStatus.Shipped)) > 0)
                    {
                        item.ORDER_STATUS_SC = OrderStatus.Shipped;
                    }
                    else
                    {
                        item.ORDER_STATUS_SC = OrderStatus.Picked;
                    }
                }

                // SKU_NAME comes from the first detail line with that SKU_ID, whatever its order
                // or owner.
                item.SKU_NAME = shippingOrderDetailList.Find(x => x.SKU_ID == item.SKU_ID).SKU_NAME;
                // The first pick detail for the order, SKU and owner supplies the LOT, which
                // selects the SKU_PROPERTY copied onto the row.
                var shippingPickDetail = shippingPickDetailList.Find(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.SKU_ID == item.SKU_ID
                && x.OWNER_ID == item.OWNER_ID);
                item.SKU_PROPERTY = lotAttributeList.Find(x => x.LOT == shippingPickDetail.LOT).SKU_PROPERTY;

            }
        }

        /// <summary>
        ///  校验导入数据是否有异常
        /// </summary>
        void ValidateImportSerialData(List<ImportShippingSerialDTO> importData, List<object> errorList)
        {
            // A null or empty import throws before any row is checked.
            if (importData == null || importData.Count < 1)
            {
                throw new Exception(C.R("Outbound_001120"));
            }
            foreach (ImportShippingSerialDTO
                item in importData)
            {
                string error = string.Empty;
                // The else-if chain records only the first missing field of each row.
                if (string.IsNullOrWhiteSpace(item.EXTERNAL_ORDER_ID)) //机型批次
                {
                    error = C.R("CustomsDeclaration_000334");
                }
                else if (string.IsNullOrWhiteSpace(item.SKU_ID)) //SKU编码
                {
                    error = C.R("SkuManage_000780");
                }
                else if (string.IsNullOrWhiteSpace(item.OWNER_ID)) //货主编码
                {
                    error = C.R("VAS_000106");
                }
                else if (string.IsNullOrWhiteSpace(item.SERIAL_NO)) //序列号
                {
                    error = C.R("序列号不能为空");
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    // Each error entry is a two-element list: the offending row, then its message.
                    errorList.Add(new List<object> { item, error });
                }
            }
            // The list passed on also holds any entries added by earlier checks that share it.
            CheckErrorMsg(errorList);
        }

        /// <summary>
        ///  校验导入数据是否重复
        /// </summary>
        void CheckImportSerialRepeat(List<ImportShippingSerialDTO> importData, List<object> errorList)
        {
            // Duplicates are keyed on SKU, owner, external order id and serial number together.
            var repeatList = importData.GroupBy(x => new { x.SKU_ID, x.OWNER_ID, x.EXTERNAL_ORDER_ID, x.SERIAL_NO })
                    .Where(y => y.Count() > 1).ToList();

            foreach (var item in repeatList)
            {
                // Every row in a duplicate group is reported, not just the extra copies: three
                // identical rows give three entries.
                foreach (var item2 in item)
                {
                    errorList.Add(new List<object> { item2, C.R("Outbound_001121") });
                }
            }

            CheckErrorMsg(errorList);
        }



        /// <summary>
        ///  校验导入数据 SKU是否为固定资产
        /// </summary>
        void CheckImportSerialSkuIsSerial(List<ImportShippingSerialDTO> importData, List<object> errorList)
        {
            List<string> skuIds = importData.Select(x => x.SKU_ID).Distinct().ToList();

            // The query filters by SKU only; the owner is matched in memory below.
            List<sku_rule> skuRuleList = _crud.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID), true, false).ToList();

            foreach (var item in importData)
            {
                // A row whose SKU and owner have no sku_rule passes. Only a matching rule with
                // IS_SERIAL other than "Y" flags it.
                if (skuRuleList.Exists(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID && x.IS_SERIAL != "Y"))
                {
                    errorList.Add(new List<object> { item, C.R("Outbound_001122") });
                }
            }

            CheckErrorMsg(errorList);
        }

        /// <summary>
        ///  校验导入数据 机型批次是否存在
        /// </summary>
        void CheckImportSerialExternalOrderIdExisted(List<ImportShippingSerialDTO> importData, List<shipping_order> shippingOrderList, List<object> errorList)
        {
            foreach (var item in importData)
            {
                // A null shippingOrderList makes every row an error. If two orders share an
                // external id, the first one found is used.
                shipping_order shippingOrder = shippingOrderList?.Find(x => x.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID);

                if (shippingOrder != null)
                {
                    // Writes the order id and status back onto the import row for the later checks
                    // and for saving.
                    item.SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID;
                    item.ORDER_STATUS_SC = shippingOrder.ORDER_STATUS_SC;
                    continue;
                }

                errorList.Add(new List<object> { item, string.Format(C.R("Outbound_001123"), item.EXTERNAL_ORDER_ID) });

            }
            CheckErrorMsg(errorList);
        }

        /// <summary>
        /// 校验导入数据出库单状态
        /// </summary>
        void CheckImportSerialOrderStatus(List<ImportShippingSerialDTO> importData, List<shipping_order_detail> shippingOrderDetailList, List<object> errorList)
        {
            foreach (var item in importData)
            {
                var orderStatus = item.ORDER_STATUS_SC;
                // Only Picked, PartShipped and Shipped orders may take serials.
                if (orderStatus != OrderStatus.Picked && orderStatus != OrderStatus.PartShipped
                    && orderStatus != OrderStatus.Shipped)
                {
                    errorList.Add(new List<object> { item, C.R("Outbound_001124") });
                }
                else if (orderStatus == OrderStatus.PartShipped)
                {
                    //校验明细数据
                    var shippingOrderDetails = shippingOrderDetailList.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();

                    if (shippingOrderDetails != null)
                    {
                        // For a PartShipped order, every detail line must already be Picked or
                        // Shipped.
                        if (shippingOrderDetails.Exists(x => x.ORDER_STATUS_SC != OrderStatus.Picked && x.ORDER_STATUS_SC != OrderStatus.Shipped))
                        {
                            errorList.Add(new List<object> { item, C.R("Outbound_001125") });
                        }
                    }
                }
            }
            CheckErrorMsg(errorList);
        }



        /// <summary>
        ///   检验导入数据 是否已存在出库单出库明细
        /// </summary>
        void CheckImportSerialDataExistedOrderDetail(List<ImportShippingSerialDTO> importData, List<shipping_order_detail> shippingOrderDetailList, List<object> errorList)
        {
            foreach (var item in importData)
            {
                // Each row needs a detail line on its order with the same SKU and owner.
                if (!shippingOrderDetailList.Exists(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID))
                {
                    errorList.Add(new List<object> { item, C.R("Outbound_001126") });
                }
            }
            CheckErrorMsg(errorList);
        }

        /// <summary>
        /// 校验导入数据 序列号是否已录入
        /// </summary>
        void CheckImportSerialExisted(List<ImportShippingSerialDTO> importData, List<shipping_serial_detail_history> shippingSerialDetailList, List<object> errorList)
        {
            foreach (var item in importData)
            {
                // A serial already stored for the same order, SKU and owner is rejected.
                // Duplicates within the import file itself are caught by CheckImportSerialRepeat.
                if (shippingSerialDetailList.Exists(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID && x.SERIAL_NO == item.SERIAL_NO))
                {
                    errorList.Add(new List<object> { item, C.R("Outbound_001127") });
                }
            }
            CheckErrorMsg(errorList);
        }


    }
}
