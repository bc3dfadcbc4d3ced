/*
 * Handles pallet grouping on an outbound order's packing list: adding pallet (carton) rows,
 * adding, editing and deleting SKU rows inside a carton, and paging through packing-detail views
 * and containers. The SKU methods share the instance fields _shippingPackingModel and
 * _shippingPackingDetailModel. CheckSkuListEditDto loads these fields, so it must run before they
 * are read. Each change to a row's PACKING_QTY is matched by the same change to the carton's
 * CARTON_QTY and the list's TOTAL_PACKING_QTY before committing. Failures in save and edit are
 * written to the operation error log, and edit also runs inside an explicit database transaction
 * and rethrows.
 */
using Quantum.Framework;
using Quantum.Framework.Core.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.RecordService.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Checks the input for a new pallet row and throws a BusinessException at the first failed
        /// check. The order id, pallet id and pallet type must be non-empty, and a packing list
        /// must exist for the order.
        /// </summary>
        private void CheckShippingPackingDetailDto(ShippingPackingDetailEditDTO shippingPackingDetailEditDTO)
        {
            if (shippingPackingDetailEditDTO == null)
            {
                throw new BusinessException("传入参数为空");
            }

            if (string.IsNullOrEmpty(shippingPackingDetailEditDTO.SHIPPING_ORDER_ID))
            {
                throw new BusinessException("出库单号不能为空");
            }
            if (string.IsNullOrEmpty(shippingPackingDetailEditDTO.CONTAINER_ID))
            {
                throw new BusinessException("托盘号不能为空");
            }
            if (string.IsNullOrEmpty(shippingPackingDetailEditDTO.CONTAINER_TYPE))
            {
                throw new BusinessException("托盘类型不能为空");
            }
            
            // The packing list is found by order id, not by packing id. SaveGroupPllentDetail
            // repeats this lookup after the check and relies on it having succeeded.
            var shippingPacking =
                _repo.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == shippingPackingDetailEditDTO.SHIPPING_ORDER_ID);
            if (shippingPacking == null)
            {
                throw new BusinessException("出库订单" + shippingPackingDetailEditDTO.SHIPPING_ORDER_ID + ",不存在装箱单");
            }
        }

        /// <summary>
        /// Adds a pallet row (a carton of the order's packing list, numbered by CARTON_NO or else by
        /// the pallet number) and returns its carton number.
        /// </summary>
        public string SaveGroupPllentDetail(ShippingPackingDetailEditDTO shippingPackingDetailEditDTO)
        {
            // Validation runs first, so shippingPacking below is known to be non-null.
            CheckShippingPackingDetailDto(shippingPackingDetailEditDTO);
            var shippingPacking = _repo.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == shippingPackingDetailEditDTO.SHIPPING_ORDER_ID);
            var shippingPackingDetail = new shipping_packing_detail();
            // The mapped DTO values for SHIPPING_PACKING_ID and CARTON_NO are then overwritten.
            // Example: CARTON_NO empty and CONTAINER_ID "P01" give carton number "P01", and the
            // row is attached to the order's packing list.
            WmsAutoMapper.Mapper.Map<ShippingPackingDetailEditDTO, shipping_packing_detail>(shippingPackingDetailEditDTO, shippingPackingDetail);
            shippingPackingDetail.SHIPPING_PACKING_ID = shippingPacking.SHIPPING_PACKING_ID;
            shippingPackingDetail.CARTON_NO = string.IsNullOrEmpty(shippingPackingDetailEditDTO.CARTON_NO) ? shippingPackingDetailEditDTO.CONTAINER_ID : shippingPackingDetailEditDTO.CARTON_NO;
            // A carton is keyed by (packing id, carton number), so a repeated pallet or carton
            // number on the same list is rejected before anything is inserted.
            if (_repo.GetByID<shipping_packing_detail>(shippingPackingDetail.SHIPPING_PACKING_ID, shippingPackingDetail.CARTON_NO) != null)
            {
                throw new BusinessException("装箱单" + shippingPacking.SHIPPING_PACKING_ID + "箱号" + shippingPackingDetail.CARTON_NO + "已存在");
            }
            AutoFillModelData(shippingPackingDetail);
            _repo.Insert(shippingPackingDetail);
            _unitofWork.Commit();
            return shippingPackingDetail.CARTON_NO;
        }

        /// <summary>
        /// Pages the packing-detail list view with the caller's search parameters and maps each row
        /// to a query DTO, with no extra checks.
        /// </summary>
        public List<VShippingPackingDetailListQueryDTO> SearchShippingPackingDetailList(SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<v_shipping_packing_detail_list>, List<VShippingPackingDetailListQueryDTO>>(_repo.GetByPage<v_shipping_packing_detail_list>(searchParameters).ToList());
        }

        /// <summary>
        /// Adds a quantity of one SKU to a carton. If the carton has no row for that SKU, a new row
        /// is inserted with values copied from the order's pick detail. Otherwise the existing
        /// row's PACKING_QTY grows. Either way the carton and list totals rise by the same amount.
        /// Example: carton 10, row 4, add 3 gives row 7 and carton 13.
        /// </summary>
        public void SaveGroupPllentSkuDetail(ShippingPackingDetailListEditDTO skuListEditDto)
        {
            var shippingSupportService = _unity.Resolve<IShippingGroupSupportService>();
            // This check must precede the pick-detail query, because it sets
            // _shippingPackingModel, whose order id that query uses. It runs outside the try, so
            // its validation errors reach the caller unlogged.
            CheckSkuListEditDto(skuListEditDto);
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(p => p.SHIPPING_ORDER_ID == _shippingPackingModel.SHIPPING_ORDER_ID);
            // The existing row is looked up by packing id, carton number and SKU together, so the
            // same SKU in another carton counts as a new row.
            var shippingPackingDetailList = _repo.GetByQuery<shipping_packing_detail_list>(p =>
                p.SHIPPING_PACKING_ID == skuListEditDto.SHIPPING_PACKING_ID &&
                p.CARTON_NO == skuListEditDto.CARTON_NO).FirstOrDefault(p => p.SKU_ID == skuListEditDto.SKU_ID);
            try
            {
                if (shippingPackingDetailList == null)
                {
                    skuListEditDto.GUID = CommonMethod.GenerateGUID();
                    // The pick-detail entry with the same SKU supplies the owner, name, pack, unit
                    // and pack quantity for the new row.
                    var pickDetailItem = pickDetailList.FirstOrDefault(p => p.SKU_ID == skuListEditDto.SKU_ID);
                    skuListEditDto.OWNER_ID = pickDetailItem.OWNER_ID;
                    skuListEditDto.SKU_NAME = pickDetailItem.SKU_NAME;
                    skuListEditDto.PACK_ID = pickDetailItem.PACK_ID;
                    skuListEditDto.UOM_ID = pickDetailItem.UOM_ID;
                    skuListEditDto.EA_UOM_ID = pickDetailItem.EA_UOM_ID;
                    skuListEditDto.PACK_QTY = pickDetailItem.PACK_QTY;
                    // SPDL_UDF1 stores, as a string, the pallet quantity that the support service
                    // reports for this order and SKU.
                    skuListEditDto.SPDL_UDF1 = shippingSupportService.GetSkuPalletQty(_shippingPackingModel.SHIPPING_ORDER_ID,skuListEditDto.SKU_ID).ToString();
                    shippingPackingDetailList = new shipping_packing_detail_list();
                    WmsAutoMapper.Mapper.Map<ShippingPackingDetailListEditDTO, shipping_packing_detail_list>(skuListEditDto, shippingPackingDetailList);
                    AutoFillModelData(shippingPackingDetailList);
                    _repo.Insert(shippingPackingDetailList);
                    // The new row's quantity comes from skuListEditDto.PACKING_QTY as mapped, so
                    // the carton and list totals are raised by that same value.
                    _shippingPackingDetailModel.CARTON_QTY = _shippingPackingDetailModel.CARTON_QTY + skuListEditDto.PACKING_QTY;
                    _shippingPackingModel.TOTAL_PACKING_QTY = _shippingPackingModel.TOTAL_PACKING_QTY + skuListEditDto.PACKING_QTY;
                }
                else
                {
                    shippingPackingDetailList.PACKING_QTY += skuListEditDto.PACKING_QTY;
                    AutoFillModelData(shippingPackingDetailList);
                    _shippingPackingDetailModel.CARTON_QTY = _shippingPackingDetailModel.CARTON_QTY + skuListEditDto.PACKING_QTY;
                    _shippingPackingModel.TOTAL_PACKING_QTY = _shippingPackingModel.TOTAL_PACKING_QTY + skuListEditDto.PACKING_QTY;
                }
                // One commit saves the inserted or changed row together with the carton and list
                // total updates.
                _unitofWork.Commit();
            }
            catch (Exception e)
            {
                // The failure is logged after the unit of work is reset, and the exception is not
                // rethrown, so the caller returns normally.
                _unitofWork.Reset();
                CommonMethod.OrderOperationErrorLog(new operation_error_log
                {
                    OPEARTION_MODULE = C.R("出库计划"),
                    OPEARTION_FUNCTION = C.R("添加组托货品明细"),
                    OPEARTION_INTERFACE_NAME = "SaveGroupPllentSkuDetail",
                    OPERATION_DEVICE_TYPE = EnumOperationDeviceType.PC.ToString(),
                    OPERATION_ERROR_CONTENT = e.Message,
                    OPERATION_NAME = C.R("出库计划"),
                    ORDER_ID = _shippingPackingModel.SHIPPING_ORDER_ID,
                    OPERATION_TYPE = "SHIPPING_ORDER"
                }, _unity, _unitofWork, _whModel.WH_GID);
            }
        }

        /// <summary>
        /// Loads the packing list by SHIPPING_PACKING_ID and the carton by (packing id, carton
        /// number) into the shared fields. It throws if either is missing, so callers may use both
        /// fields without null checks afterwards.
        /// </summary>
        private void CheckSkuListEditDto(ShippingPackingDetailListEditDTO skuListEditDto)
        {
            _shippingPackingModel = _repo.GetByID<shipping_packing>(skuListEditDto.SHIPPING_PACKING_ID);
            if (_shippingPackingModel == null)
            {
                throw new BusinessException("装箱单" + skuListEditDto.SHIPPING_PACKING_ID + "不存在或已删除");
            }
            _shippingPackingDetailModel = _repo.GetByID<shipping_packing_detail>(skuListEditDto.SHIPPING_PACKING_ID, skuListEditDto.CARTON_NO);
            if (_shippingPackingDetailModel == null)
            {
                throw new BusinessException("装箱单" + skuListEditDto.SHIPPING_PACKING_ID + "箱号" + skuListEditDto.CARTON_NO + "未查询到装箱信息");
            }
        }

        //删除组托装箱单列表信息
        public void DeleteGroupPllentSkuDetail(List<string> guidList)
        {
            // Fetches every packing row whose GUID is in the list, and may return rows from
            // several cartons.
            var packingDetailList = _repo.GetByQuery<shipping_packing_detail_list>(p => guidList.Contains(p.GUID));
            // With no matching rows the method returns without committing anything.
            if (packingDetailList == null || !packingDetailList.Any())
            {
                return;
            }
            // The packing list and its cartons come from the first row only. A row from any other
            // list finds no carton below and is left unchanged.
            var shippingPackingId = packingDetailList.First().SHIPPING_PACKING_ID;
            _shippingPackingModel = _repo.GetByID<shipping_packing>(shippingPackingId);
            var shippingPackingDetailList = _repo.GetByQuery<shipping_packing_detail>(p => p.SHIPPING_PACKING_ID == shippingPackingId);

            foreach (var spdlItem in packingDetailList)
            {
                var spd = shippingPackingDetailList.FirstOrDefault(p =>
                    p.SHIPPING_PACKING_ID == spdlItem.SHIPPING_PACKING_ID && p.CARTON_NO == spdlItem.CARTON_NO);
                if (spd != null)
                {
                    // Example: a carton at 13 holding a row of 7 drops to 6, and the list total
                    // drops by 7 too. The row is deleted only when its carton was found, so totals
                    // and rows stay in step.
                    spd.CARTON_QTY = spd.CARTON_QTY - spdlItem.PACKING_QTY;
                    AutoFillModelData(spd);
                    _repo.Update(spd);
                    _shippingPackingModel.TOTAL_PACKING_QTY =
                        _shippingPackingModel.TOTAL_PACKING_QTY - spdlItem.PACKING_QTY;
                    _repo.Delete(spdlItem);
                }
            }
            AutoFillModelData(_shippingPackingModel);
            // When called from EditGroupPllentSkuDetail, this commit happens inside that method's
            // open transaction, so a later failure there can still roll it back.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Edits one SKU row, found by GUID. A positive PACKING_QTY sets the quantity, either on
        /// that row or on a row of the requested SKU in the same carton. A zero or negative
        /// quantity deletes the row through DeleteGroupPllentSkuDetail.
        /// </summary>
        public void EditGroupPllentSkuDetail(ShippingPackingDetailListEditDTO skuListEditDto)
        {
            var shippingSupportService = _unity.Resolve<IShippingGroupSupportService>();
            CheckSkuListEditDto(skuListEditDto);
            _shippingPackingDetailListModel =
                _repo.Get<shipping_packing_detail_list>(p => p.GUID == skuListEditDto.GUID);

            // The pick details and the sibling rows of the edited row's carton are loaded before
            // the transaction starts, and both branches below reuse them.
            var pickDetailList =
                _repo.GetByQuery<shipping_pick_detail>(p => p.SHIPPING_ORDER_ID == _shippingPackingModel.SHIPPING_ORDER_ID);
            var shippingPackingDetailList =
                _repo.GetByQuery<shipping_packing_detail_list>(p =>
                    p.SHIPPING_PACKING_ID == _shippingPackingDetailListModel.SHIPPING_PACKING_ID &&
                    p.CARTON_NO == _shippingPackingDetailListModel.CARTON_NO);
            using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (skuListEditDto.PACKING_QTY > 0)
                    {
                        if (skuListEditDto.SKU_ID == _shippingPackingDetailListModel.SKU_ID)
                        {
                            // When the SKU is unchanged, the row quantity is overwritten, while
                            // the carton and list totals move by the change in quantity.
                            var oldQty = _shippingPackingDetailListModel.PACKING_QTY;
                            _shippingPackingDetailListModel.PACKING_QTY = skuListEditDto.PACKING_QTY;
                            AutoFillModelData(_shippingPackingDetailListModel);
                            // Example: a row with oldQty 4 set to 6 raises the carton and list
                            // totals by 6 - 4 = 2.
                            _shippingPackingDetailModel.CARTON_QTY = _shippingPackingDetailModel.CARTON_QTY +
                                                                     skuListEditDto.PACKING_QTY - oldQty;
                            _shippingPackingModel.TOTAL_PACKING_QTY = _shippingPackingModel.TOTAL_PACKING_QTY +
                                                                      skuListEditDto.PACKING_QTY - oldQty;
                        }
                        else
                        {
                            // The SKU has changed. If the same carton already has a row for the
                            // new SKU, that row's quantity is overwritten and the totals move by
                            // the difference. The edited row keeps its own SKU and quantity.
                            var shippingPackingDetail =
                                shippingPackingDetailList.FirstOrDefault(p => p.SKU_ID == skuListEditDto.SKU_ID);
                            if (shippingPackingDetail != null)
                            {
                                var previousQty = shippingPackingDetail.PACKING_QTY;
                                shippingPackingDetail.PACKING_QTY = skuListEditDto.PACKING_QTY;
                                AutoFillModelData(shippingPackingDetail);
                                _shippingPackingDetailModel.CARTON_QTY = _shippingPackingDetailModel.CARTON_QTY +
                                                                         skuListEditDto.PACKING_QTY - previousQty;
                                _shippingPackingModel.TOTAL_PACKING_QTY = _shippingPackingModel.TOTAL_PACKING_QTY +
                                                                          skuListEditDto.PACKING_QTY - previousQty;
                            }
                            else
                            {
                                // No row exists yet for the new SKU in this carton. A new row is
                                // built for the edited row's carton, with pick-detail values and
                                // the carton's container id and type, and both totals grow by the
                                // full quantity.
                                ShippingPackingDetailListEditDTO spdlEditDto = new ShippingPackingDetailListEditDTO();
                                spdlEditDto.GUID = CommonMethod.GenerateGUID();
                                spdlEditDto.SHIPPING_PACKING_ID = _shippingPackingDetailModel.SHIPPING_PACKING_ID;
                                spdlEditDto.CARTON_NO = _shippingPackingDetailModel.CARTON_NO;
                                var pickDetailItem =
                                    pickDetailList.FirstOrDefault(p => p.SKU_ID == skuListEditDto.SKU_ID);
                                spdlEditDto.SKU_ID = pickDetailItem.SKU_ID;
                                spdlEditDto.OWNER_ID = pickDetailItem.OWNER_ID;
                                spdlEditDto.SKU_NAME = pickDetailItem.SKU_NAME;
                                spdlEditDto.PACKING_QTY = skuListEditDto.PACKING_QTY;
                                spdlEditDto.PACK_ID = pickDetailItem.PACK_ID;
                                spdlEditDto.UOM_ID = pickDetailItem.UOM_ID;
                                spdlEditDto.EA_UOM_ID = pickDetailItem.EA_UOM_ID;
                                spdlEditDto.PACK_QTY = pickDetailItem.PACK_QTY;
                                spdlEditDto.SPDL_UDF1 = shippingSupportService.GetSkuPalletQty(_shippingPackingModel.SHIPPING_ORDER_ID,skuListEditDto.SKU_ID).ToString();
                                spdlEditDto.CONTAINER_ID = _shippingPackingDetailModel.CONTAINER_ID;
                                spdlEditDto.CONTAINER_TYPE = _shippingPackingDetailModel.CONTAINER_TYPE;
                                shippingPackingDetail = new shipping_packing_detail_list();
                                WmsAutoMapper.Mapper.Map<ShippingPackingDetailListEditDTO, shipping_packing_detail_list>(spdlEditDto, shippingPackingDetail);
                                AutoFillModelData(shippingPackingDetail);
                                _repo.Insert(shippingPackingDetail);
                                _shippingPackingDetailModel.CARTON_QTY = _shippingPackingDetailModel.CARTON_QTY +
                                                                         skuListEditDto.PACKING_QTY;
                                _shippingPackingModel.TOTAL_PACKING_QTY = _shippingPackingModel.TOTAL_PACKING_QTY +
                                                                          skuListEditDto.PACKING_QTY;
                            }
                        }
                    }
                    else
                    {
                        // A quantity of zero or below removes the row. This path adjusts the
                        // totals and commits the unit of work on its own.
                        DeleteGroupPllentSkuDetail(new List<string> { skuListEditDto.GUID });
                    }
                    // The unit of work saves first and the database transaction commits second.
                    // Changes become durable only after both steps succeed.
                    _unitofWork.Commit();
                    ts.Commit();
                }
                catch (Exception e)
                {
                    // The tracked changes are discarded, the transaction is rolled back and the
                    // error is logged. The exception is then rethrown, so the caller sees the
                    // failure, unlike in SaveGroupPllentSkuDetail.
                    _unitofWork.Reset();
                    ts.Rollback();
                    CommonMethod.OrderOperationErrorLog(new operation_error_log
                    {
                        OPEARTION_MODULE = C.R("出库计划"),
                        OPEARTION_FUNCTION = C.R("编辑组托货品明细"),
                        OPEARTION_INTERFACE_NAME = "SaveGroupPllentSkuDetail",
                        OPERATION_DEVICE_TYPE = EnumOperationDeviceType.PC.ToString(),
                        OPERATION_ERROR_CONTENT = e.Message,
                        OPERATION_NAME = C.R("出库计划"),
                        ORDER_ID = _shippingPackingModel.SHIPPING_ORDER_ID,
                        OPERATION_TYPE = "SHIPPING_ORDER"
                    }, _unity, _unitofWork, _whModel.WH_GID);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Pages the container table with the given search parameters and maps the results to query
        /// DTOs.
        /// </summary>
        public List<ContainerQueryDTO> GetContainerListByPage(SearchParameters search)
        {
            List<container> data = _repo.GetByPage<container>(search).ToList();
            return WmsAutoMapper.Mapper.Map<List<container>, List<ContainerQueryDTO>>(data);
        }
    }
}
