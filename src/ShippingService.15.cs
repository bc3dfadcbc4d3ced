/*
 * Handles outbound-order work: checking imported serial counts against ordered quantities, and
 * saving a distribution list as one shipping order per supplier. SaveDistributionList first runs
 * CheckDistributionList, then GenerateShippingOrderList, then replaces any still-New orders of the
 * same batch that exist for the same supplier. Each replacement runs in its own transaction
 * through _outboundInfoService. Errors from all stages collect in one dictionary keyed by each
 * detail line's SOD_UDF20 value, so those values must be unique and non-null, because
 * Dictionary.Add throws on a repeated or null key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Resolve;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Enums;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.WMS7.DTO.Export.FX58;
using SCM.WMS7.DTO.View.SoftChainModel;
using SCM.WMS7.Model.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Edit.XIAOTONG;
using SCM.WMS7.DTO.Export.EXP;
using SCM.WMS7.DTO.Query.CK;
using Dapper;
using SCM.WMS7.Service.Log;
using SCMStandardLib;
using SCM.WMS7.DTO.Export.CK;
using SCM.WMS7.DTO.Query.Export.INB;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 描述：出库单
    /// </summary>
    public partial class ShippingService : SCM.WMS7.Service.IService.IShippingService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region 私有方法
        /// <summary>
        /// 检查导入序列号的数量
        /// </summary>
        /// <param name="importData">导入的数据</param>
        /// <param name="shippingOrderDetailList">出库订单列表</param>
        /// <param name="shippingSerialDetailList">对应的序列号列表</param>
        /// <param name="errorList">错误列表</param>
        private void CheckImportSerialCount(List<ImportShippingSerialDTO> importData, List<shipping_order_detail> shippingOrderDetailList,
            List<shipping_serial_detail_history> shippingSerialDetailList, List<object> errorList)
        {
            // exists holds the first import row seen for each (order, SKU, owner) key, so the
            // quantity check runs once per key; errored holds the keys whose check failed.
            List<ImportShippingSerialDTO> exists = new List<ImportShippingSerialDTO>();
            List<ImportShippingSerialDTO> errored = new List<ImportShippingSerialDTO>();
            foreach (var importItem in importData)
            {
                if (exists.Exists(x => x.SHIPPING_ORDER_ID == importItem.SHIPPING_ORDER_ID
                                       && x.SKU_ID == importItem.SKU_ID
                                       && x.OWNER_ID == importItem.OWNER_ID))
                {
                    // A repeated row for a key that already failed gets its own error entry, so
                    // every row of an over-quantity key is reported, not only the first.
                    if (errored.Exists(x => x.SHIPPING_ORDER_ID == importItem.SHIPPING_ORDER_ID
                                            && x.SKU_ID == importItem.SKU_ID
                                            && x.OWNER_ID == importItem.OWNER_ID))
                    {
                        errorList.Add(new List<object>    //前端要求错误信息需放在列表里
                        {
                            importItem,
                            string.Format(C.R("Outbound_001128"), importItem.EXTERNAL_ORDER_ID,
                                importItem.SKU_ID)
                        });
                    }
                }
                else
                {
                    // Ordered quantity is the sum of ORDER_QTY over matching order details, with
                    // null counted as 0.
                    var sku_num = shippingOrderDetailList.Where(x => x.SHIPPING_ORDER_ID == importItem.SHIPPING_ORDER_ID
                                                                     && x.SKU_ID == importItem.SKU_ID
                                                                     && x.OWNER_ID == importItem.OWNER_ID)
                        .Sum(y => y.ORDER_QTY ?? 0);
                    // The projected serial count is the serials already in history plus every
                    // import row with the same key. For example, ordering 5 with 3 existing
                    // serials and 3 imported rows gives 6, which exceeds 5 and flags the key.
                    var now_sku_num = shippingSerialDetailList.Where(x => x.SHIPPING_ORDER_ID == importItem.SHIPPING_ORDER_ID
                                                                          && x.SKU_ID == importItem.SKU_ID
                                                                          && x.OWNER_ID == importItem.OWNER_ID)
                                          .Count() +
                                      importData.Where(x => x.SHIPPING_ORDER_ID == importItem.SHIPPING_ORDER_ID
                                                            && x.SKU_ID == importItem.SKU_ID
                                                            && x.OWNER_ID == importItem.OWNER_ID).Count();
                    if (now_sku_num > sku_num)
                    {
                        errorList.Add(new List<object>    //前端要求错误信息需放在列表里
                        {
                            importItem,
                            string.Format(C.R("Outbound_001128"), importItem.EXTERNAL_ORDER_ID,
                                importItem.SKU_ID)
                        });
                        errored.Add(importItem);
                    }
                    exists.Add(importItem);
                }
            }
            // The collected errors are handed to CheckErrorMsg only after all rows have been
            // checked.
            CheckErrorMsg(errorList);
        }
        #endregion

        #region 配送单
        /// <summary>
        /// 保存配送单
        /// </summary>
        /// <param name="distributionList">配送单</param>
        /// <returns>错误信息</returns>
        public Dictionary<string,string> SaveDistributionList(ShippingOrderEditDTO distributionList)
        {
            // This empty dictionary is replaced at once by the validation result.
            Dictionary<string, string> errorKeyValue = new Dictionary<string, string>();

            //校验数据格式
            errorKeyValue = CheckDistributionList(distributionList);
            // Format errors return before any lookup or database write happens.
            if (errorKeyValue.Any())
            {
                return errorKeyValue;
            }

            // The generated orders go in errorKeyValue by ref, so lines with unknown SKUs are
            // recorded there while the remaining lines still produce orders.
            var crudRepo = _unity.Resolve<CrudRepository>();

            //生成配送单
            List<ShippingOrderEditDTO> distributionOrderList = GenerateShippingOrderList(distributionList, ref errorKeyValue);

            //查询该机型批次展示出来的中转单
            List<v_shipping_list> shippingLists = crudRepo.GetByQuery<v_shipping_list>(x => x.EXTERNAL_ORDER_ID == distributionList.EXTERNAL_ORDER_ID && x.EXTERNAL_ORDER_ID2 == distributionList.EXTERNAL_ORDER_ID2);

            // Existing orders are the v_shipping_list rows sharing both external IDs; each
            // generated order is matched to them by its supplier code in SO_UDF1.
            List<ShippingOrderEditDTO> saveData = new List<ShippingOrderEditDTO>();
            if (shippingLists != null && shippingLists.Any())
            {
                foreach (var item in distributionOrderList)
                {
                    var shippingOrderList = shippingLists.Where(x => x.SO_UDF1 == item.SO_UDF1).ToList();
                    if (shippingOrderList.Any())
                    {
                        // If any matching order for this supplier has left the New status, the
                        // whole supplier group is skipped and every one of its lines receives an
                        // error.
                        if (shippingOrderList.Exists(x => x.ORDER_STATUS_SC != OrderStatus.New))
                        {
                            //如果中转单中配送单已提交，则不允许重新提交
                            item.ShippingOrderDetailList.ForEach(x => {
                                errorKeyValue.Add(x.SOD_UDF20, "对应出库订单非开放状态，不允许更新");
                            });
                        }
                        else
                        {
                            // A supplier group whose existing orders are all still New is queued,
                            // and the save below replaces those orders.
                            saveData.Add(item);
                        }
                    }
                    else
                    {
                        saveData.Add(item);
                    }
                }
            }
            else
            {
                // With no existing orders for the batch, every generated order is saved as new.
                saveData = distributionOrderList;
            }

            //保存配送单
            foreach (var item in saveData)
            {
                //记录序列号
                List<string> serialNums = new List<string>();
                // The SOD_UDF20 values are collected and then blanked, so they are not saved on
                // the detail lines; the collected list keys this order's errors.
                item.ShippingOrderDetailList.ForEach(x => {
                    serialNums.Add(x.SOD_UDF20);
                    x.SOD_UDF20 = string.Empty;
                });
                
                // Each supplier order has its own transaction, so a failure rolls back only that
                // order; orders committed earlier in the loop stay saved.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //先删除
                        var so_id = shippingLists.Find(x => x.SO_UDF1 == item.SO_UDF1)?.SHIPPING_ORDER_ID;
                        // Deleting the existing order for the same supplier inside the transaction
                        // makes the save act as a replace. A rollback restores the deleted order.
                        if (so_id != null) 
                        {
                            _outboundInfoService.DeleteShippingOrder(new List<object[]>() { new object[]{ so_id } }, _unity,false);
                        }
                        //新增
                        var shippingOrderList = new List<object>();
                        shippingOrderList.Add(item);
                        // A non-empty return means the save failed. Its first element is a list
                        // whose last entry is taken as the error message.
                        List<object> returnArr = _outboundInfoService.SaveShippingOrder("", shippingOrderList, _unity,null,false,false,null,true);
                        //异常判断
                        if (returnArr != null && returnArr.Any())
                        {
                            //存在错误信息
                            var returnList = returnArr[0] as List<object>;
                            string errorMessage = returnList.LastOrDefault()?.ToString();
                            // The same message is recorded against every SOD_UDF20 value of this
                            // order.
                            serialNums.ForEach(x => errorKeyValue.Add(x, errorMessage));
                            transaction.Rollback();
                        }
                        else 
                        {
                            transaction.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        //记录日志
                        LogExExt.LogError(ex);
                        // An exception is logged, and its message is recorded for each of this
                        // order's lines before rolling back.
                        serialNums.ForEach(x => errorKeyValue.Add(x, ex.Message));
                        transaction.Rollback();
                    }
                }
            }
            // The result is empty only when validation, generation and every save succeeded.
            return errorKeyValue;
        }

        /// <summary>
        /// 校验配送单信息
        /// </summary>
        /// <param name="distributionList">配送单</param>
        /// <returns>错误信息</returns>
        private Dictionary<string, string> CheckDistributionList(ShippingOrderEditDTO distributionList)
        {
            // The header checks stop at the first failure, using the fixed keys error_1001 and
            // error_1002, because the detail lines are not examined without a batch and a date.
            Dictionary<string, string> errorKeyValue = new Dictionary<string, string>();
            //机型批次为空校验
            if (string.IsNullOrWhiteSpace(distributionList.EXTERNAL_ORDER_ID))
            {
                errorKeyValue.Add("error_1001", "机型批次不能为空！");
                return errorKeyValue;
            }

            //配送日期为空校验
            if (!distributionList.REQUEST_SHIP_DATE.HasValue)
            {
                errorKeyValue.Add("error_1002", "配送日期不能为空！");
                return errorKeyValue;
            }

            //物料编号不为空、ORDER_QTY不为空
            foreach (var section in distributionList.ShippingOrderDetailList)
            {
                // A line passes only if it has a non-blank SKU_ID and a non-null ORDER_QTY. Every
                // failing line is collected, keyed by its SOD_UDF20.
                if (!string.IsNullOrWhiteSpace(section.SKU_ID) && section.ORDER_QTY != null)
                {
                    continue;
                }
                errorKeyValue.Add(section.SOD_UDF20, "物料编号、合计数量不能为空！");
            }

            return errorKeyValue;
        }

        /// <summary>
        /// 生成中转单列表
        /// </summary>
        /// <param name="shippingOrderEditDTO">配送单</param>
        /// <param name="errorKeyValue">错误值</param>
        /// <returns>中转单列表</returns>
        private List<ShippingOrderEditDTO> GenerateShippingOrderList(ShippingOrderEditDTO shippingOrderEditDTO, ref Dictionary<string, string> errorKeyValue)
        {
            // This method changes its input. It sets the header OWNER_ID and the per-line
            // SOD_UDF19, PACK_ID and LOT_ATTR04 before splitting the lines into per-supplier
            // orders.
            var crudRepo = _unity.Resolve<CrudRepository>();

            var cache = new CacheSysSetting(_unity);
            var result = cache.GetSetting("SYS-10150");

            // The owner comes from system setting SYS-10150 (trimmed) when that setting has a
            // value, and otherwise from a fixed owner code.
            if(result != null && !string.IsNullOrWhiteSpace(result.VALUE))
            {
                shippingOrderEditDTO.OWNER_ID = result.VALUE.Trim();
            }
            else
            {
                shippingOrderEditDTO.OWNER_ID = "zgwlwnzl";
            }
            
            // Distinct SKU IDs let the SKU and vendor data for all lines load in two queries
            // rather than one query per line.
            IEnumerable<string> skuIds = shippingOrderEditDTO.ShippingOrderDetailList.Select(x => x.SKU_ID).Distinct();
            List<v_sku_list> skuList = crudRepo.GetByQuery<v_sku_list>(x => x.OWNER_ID == shippingOrderEditDTO.OWNER_ID && skuIds.Contains(x.SKU_ID));
            List<sku_related_vendor> sku_Related_Vendors = crudRepo.GetByQuery<sku_related_vendor>(x => x.OWNER_ID == shippingOrderEditDTO.OWNER_ID && skuIds.Contains(x.SKU_ID)).ToList();

            //填充供应商编码
            List<ShippingOrderDetailEditDTO> shippingOrderDetailEditList = new List<ShippingOrderDetailEditDTO>();

            foreach (var item in shippingOrderEditDTO.ShippingOrderDetailList)
            {
                // A line whose SKU is not found for the owner is reported and left out of every
                // generated order.
                if (!skuList.Exists(x => x.SKU_ID == item.SKU_ID))
                {
                    errorKeyValue.Add(item.SOD_UDF20, "货品不存在");
                    continue;
                }

                var skuRelatedVendors = sku_Related_Vendors.Where(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == shippingOrderEditDTO.OWNER_ID).ToList();
                // The preferred vendor is the one where any of SRV_UDF1–SRV_UDF5 equals the line's
                // SOD_UDF3. Otherwise the SKU's first vendor is used. With no vendor at all, the
                // line gets supplier code "4600".
                var skuRelatedVendor = skuRelatedVendors.Find(x => x.SRV_UDF1 == item.SOD_UDF3 ||
                                                                   x.SRV_UDF2 == item.SOD_UDF3 ||
                                                                   x.SRV_UDF3 == item.SOD_UDF3 ||
                                                                   x.SRV_UDF4 == item.SOD_UDF3 ||
                                                                   x.SRV_UDF5 == item.SOD_UDF3);
                skuRelatedVendor = skuRelatedVendor ?? skuRelatedVendors.FirstOrDefault();
                var sku = skuList.Find(x => x.SKU_ID == item.SKU_ID);
                item.SOD_UDF19 = skuRelatedVendor == null ? "4600" : skuRelatedVendor.VENDOR_ID;
                // PACK_ID and the LOT_ATTR04 lot attribute are copied from the SKU record (its
                // SKU_UDF1).
                item.PACK_ID = sku?.PACK_ID;
                item.LOT_ATTR04 = sku?.SKU_UDF1;

                shippingOrderDetailEditList.Add(item);
            }

            // Grouping by the supplier code just stored in SOD_UDF19 yields one order per
            // supplier. For example, lines A and C for vendor V1 plus line B with no vendor become
            // two orders: V1 with A and C, and "4600" with B.
            IEnumerable<IGrouping<string, ShippingOrderDetailEditDTO>> grouping = shippingOrderDetailEditList.GroupBy(x => x.SOD_UDF19);

            List<ShippingOrderEditDTO> shippingOrderEditDTOList = new List<ShippingOrderEditDTO>();

            foreach (var item in grouping)
            {
                // Each group gets its own mapped copy of the header, so per-supplier fields set
                // below do not leak between orders.
                ShippingOrderEditDTO newShippingOrderEditDTO =
                    WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, ShippingOrderEditDTO>(shippingOrderEditDTO);
                newShippingOrderEditDTO.SO_UDF1 = item.Key;
                // The vendor is looked up by the group key. When no vendor row has that ID (for
                // example the "4600" group with no such vendor), SO_UDF2 is null and the order
                // type falls to "111".
                sku_related_vendor skuRelatedVendor =
                    sku_Related_Vendors.Find(x => x.VENDOR_ID == item.Key);
                newShippingOrderEditDTO.SO_UDF2 = skuRelatedVendor?.VENDOR_NAME;
                //111=社会物流 110=自送供应商
                newShippingOrderEditDTO.ORDER_TYPE_SC = skuRelatedVendor == null ? "111" : "110";
                newShippingOrderEditDTO.ShippingOrderDetailList = item.ToList();

                // SOD_UDF19 is cleared once grouping is done, because the supplier code now
                // travels on the header as SO_UDF1, which SaveDistributionList matches against
                // existing orders.
                newShippingOrderEditDTO.ShippingOrderDetailList.ForEach(x => {
                    x.SOD_UDF19 = string.Empty;
                });

                shippingOrderEditDTOList.Add(newShippingOrderEditDTO);
            }

            return shippingOrderEditDTOList;
        }
        #endregion
    }
}
