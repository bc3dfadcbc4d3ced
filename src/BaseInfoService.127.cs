/*
 * Handles voice-pick callback lines and saves two kinds of master data. ProccessOneLine converts
 * each callback entry's reported quantity to base units with GetesultPickQty. It then matches that
 * quantity against released pick details, splitting a detail when the quantity falls inside it,
 * and hands the covered details to a shared PickProcessor. SaveSkuLpnSetting and SaveBottleManage
 * both follow the same order: validate the referenced codes, fill any blank display names from the
 * owner, vendor and SKU tables, then update or insert the record and commit through _unitofWork.
 * The callers get a WebApiResult with EXEC_RESULT "Y" or "N".
 */
using SCM.WMS7.DTO;
using Newtonsoft.Json;
using Quantum.Applications.Application.DTO.GeneratCode.App.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.SuperQueryEx.Dapper;
using Quantum.FrameWorkCore.SuperQueryEx.Models;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Work.ClinetHepler;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.Configration.DTO.Query;
using SCM.Contract.WebWork.IService.Repository;
using SCM.Contract.WMS7.IService.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.API.StockInPost;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.App.Command;
using SCM.WMS7.DTO.App.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Wave;
using SCM.WMS7.DTO.Vms;
using SCM.WMS7.DTO.WCS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Csv;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Exceptions;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 一条记录处理
        /// </summary>
        /// <param name="data"></param>
        /// <param name="SHIPPING_ORDER_ID"></param>
        /// <param name="line"></param>
        /// <param name="shippingOrderDetailsRepository"></param>
        /// <param name="shipping_orderRepository"></param>
        /// <param name="pickProc"></param>
        /// <param name="packDetails"></param>
        /// <param name="wh"></param>
        /// <param name="pickRepository"></param>
        /// <param name="QtyReal"></param>
        /// <param name="oneContainerPickDetailIds"></param>
        private bool ProccessOneLine(List<BelremexVoicePickCallBackDTO> data, string SHIPPING_ORDER_ID, decimal? line, CrudRepository<shipping_order_detail> shippingOrderDetailsRepository, CrudRepository<shipping_order> shipping_orderRepository, PickProcessor pickProc, List<pack_detail> packDetails, WHConfigQueryDTO wh, CrudRepository<shipping_pick_detail> pickRepository, out decimal QtyReal, List<string> oneContainerPickDetailIds)
        {
            // QtyReal accumulates the converted pick quantity of every callback entry for this
            // order and line, so the caller receives the total in pack base units.
            QtyReal = 0;
            // allQty sums the raw reported quantities for the order and line, with nulls ignored.
            // It is used only for the return value, which is true only when this sum is zero.
            decimal allQty = data.Where(c => c.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && c.line == line).Sum(c => c.QtyReal) ?? 0;
            decimal LINE_ID = Convert.ToDecimal(line);
            // The order detail and order header are read once and passed to the processor for
            // every callback entry of the line.
            var shippingOrderDetails = shippingOrderDetailsRepository.Get(c => c.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && c.LINE_ID == LINE_ID, false);
            var shippingOrder = shipping_orderRepository.Get(c => c.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID, false);
            // These settings are made before the loop so that each ManualExceute call runs without
            // wave update or stock-up handling and with status checks relaxed on the same
            // processor instance.
            pickProc.UpdateWave = false;
            pickProc.HasStockup = false;
            pickProc.IgnoreStatus();
            foreach (var item in data.Where(c => c.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && c.line == line))
            {
                List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                List<shipping_pick_detail> splitShippingPickDetails = new List<shipping_pick_detail>();
                decimal pickQty = GetesultPickQty(item, packDetails);
                // Released pick details are queried again for each entry, after the previous
                // entry's split and commit, and ordered largest allocation first so that the
                // cumulative walk below consumes big allocations before small ones.
                var shippingPickDetail = pickRepository
                    .GetByQuery(c => c.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && c.ORDER_LINE_ID == line && c.ORDER_STATUS_SC == (int)EnumShippingOrderStatus.已发布, true, false)
                    .OrderByDescending(c => c.ALLOCATED_QTY).ToList();
                // A pick quantity larger than all released allocations for the line stops
                // processing with an exception. Entries handled earlier in the loop have already
                // been committed.
                if (pickQty > shippingPickDetail.Sum(c => c.ALLOCATED_QTY))
                {
                    throw new Exception(C.R($"拣货量大于分配量:SHIPPING_ORDER_ID={SHIPPING_ORDER_ID},line={line}"));
                }
                // An exact single match is preferred, so a detail whose allocation equals the pick
                // quantity is taken whole without any splitting.
                var pick = shippingPickDetail.FirstOrDefault(c => c.ALLOCATED_QTY == pickQty);
                if (pick != null)
                {
                    shippingPickDetails.Add(pick);
                    oneContainerPickDetailIds.Add(pick.PICK_ID);
                }
                else
                {
                    decimal allocatedQty = 0;
                    // Details are taken whole in descending order until the running total reaches
                    // the pick quantity. Example with allocations 10 and 6 and a pick of 13: the
                    // detail of 10 is taken whole, then the running total 16 exceeds 13, so the
                    // detail of 6 keeps 3 and a new detail carrying the remaining 3 is created.
                    foreach (var c in shippingPickDetail)
                    {
                        allocatedQty += c.ALLOCATED_QTY.GetValueOrDefault();
                        if (pickQty == allocatedQty)
                        {
                            shippingPickDetails.Add(c);
                            oneContainerPickDetailIds.Add(c.PICK_ID);
                            break;
                        }
                        if (allocatedQty > pickQty)
                        {
                            //拆分
                            shipping_pick_detail m = new shipping_pick_detail();
                            //继承父类的属性
                            AutoMapperTool.Map<shipping_pick_detail, shipping_pick_detail>(c, m);
                            // The new detail copies every field of the original through the
                            // mapper, then gets the surplus allocation and a fresh PICK_ID from
                            // the warehouse number generator, so the two rows together keep the
                            // original allocation.
                            m.ALLOCATED_QTY = allocatedQty - pickQty;
                            m.PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", wh);
                            splitShippingPickDetails.Add(m);
                            // The original detail is reduced to exactly the part still needed to
                            // reach the pick quantity and is updated in place. It is the last
                            // detail included for this entry.
                            c.ALLOCATED_QTY -= m.ALLOCATED_QTY;
                            oneContainerPickDetailIds.Add(c.PICK_ID);
                            pickRepository.Update(c);
                            shippingPickDetails.Add(c);
                            break;
                        }
                        shippingPickDetails.Add(c);
                        oneContainerPickDetailIds.Add(c.PICK_ID);
                    }
                }

                QtyReal += pickQty;
                if (splitShippingPickDetails.Any())
                {
                    // Split-off remainders are inserted in one batch. They are not added to
                    // shippingPickDetails, so the processor does not handle them for this entry.
                    pickRepository.BatchInsert(splitShippingPickDetails.ToArray());
                }


                // Committing before the processor runs makes the updated and inserted pick details
                // persistent before ManualExceute acts on them.
                _unitofWork.Commit(true);

                pickProc.SetProcessData(shippingOrder, shippingOrderDetails, null);

                pickProc.ManualExceute(shippingPickDetails, false, null);
            }
            if (allQty == 0)
            {
                return true;
            }
            return false;
        }

        private decimal GetesultPickQty(BelremexVoicePickCallBackDTO pickData, List<pack_detail> packDetails)
        {
            // Only the first attached pick detail supplies the PACK_ID. An entry without pick
            // details, or a pack with no row for the reported unit, makes First throw.
            shipping_pick_detail shippingPickDetail = pickData.ShippingPickDetails.First();
            decimal Conversion = CommonMethod.GetDecValue(packDetails.First(p => shippingPickDetail.PACK_ID == p.PACK_ID && p.UOM_ID == pickData.Unit).PACK_QTY);
            // The reported quantity is multiplied by the pack quantity of the reported unit. Two
            // units with a PACK_QTY of 12 give 24, and a null quantity gives 0.
            return (pickData.QtyReal * Conversion) ?? 0;
        }

        
        #region 波次分配

        /// <summary>
        /// 更新波次
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void UpdateWave(string shippingOrderId)
        {
            // The task context is created on the calling thread and disposed inside the scoped
            // task's finally block, so it is released even if the task body throws.
            TaskContext _task = new TaskContext();
            var wh = CommonMethod.GetWh(unity);
            new ScopedTask(() =>
            {
                try
                {
                }
                finally
                {
                    _task.Dispose();
                }
            }).Start();
        }

        #endregion
        /// <summary>
        /// 输入代码是否存在: the owner, the owner's SKU, the vendor and the LPN code (a SKU of the owner)
        /// of the setting all exist
        /// </summary>
        private bool CheckIdExsit(SkuLpnSettingEditDTO data, IWmsWorkContext unity)
        {
            // The sku repository is resolved once because both the SKU and the LPN code are looked
            // up in it under the same owner. The && chain stops at the first code that is missing.
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            return unity.Resolve<CrudRepository<owner>>().GetQueryableByQuery(c => c.OWNER_ID == data.OWNER_ID).Any()
                && skuRepository.GetQueryableByQuery(c => c.OWNER_ID == data.OWNER_ID && c.SKU_ID == data.SKU_ID).Any()
                && unity.Resolve<CrudRepository<vendor>>().GetQueryableByQuery(c => c.VENDOR_ID == data.VENDORID).Any()
                && skuRepository.GetQueryableByQuery(c => c.OWNER_ID == data.OWNER_ID && c.SKU_ID == data.LPN_CODE).Any();
        }

        /// <summary>
        /// 输入代码是否存在: the owner, the vendor and the SKU of the bottle record exist (each checked when given)
        /// </summary>
        private bool CheckIdBottleManageExsit(BottleManageEditDTO data, IWmsWorkContext unity)
        {
            // Each code is checked only when it is given, so blank owner, vendor or SKU values
            // pass. The SKU is looked up without regard to owner.
            return (string.IsNullOrEmpty(data.OWNER_ID) || unity.Resolve<CrudRepository<owner>>().GetQueryableByQuery(c => c.OWNER_ID == data.OWNER_ID).Any())
                && (string.IsNullOrEmpty(data.VENDORID) || unity.Resolve<CrudRepository<vendor>>().GetQueryableByQuery(c => c.VENDOR_ID == data.VENDORID).Any())
                && (string.IsNullOrEmpty(data.SKU_ID) || unity.Resolve<CrudRepository<sku>>().GetQueryableByQuery(c => c.SKU_ID == data.SKU_ID).Any());
        }

        /// <summary>
        /// The record is saved under the key of vendor, SKU and owner. A request without an ID that
        /// matches an existing key updates that record instead of adding a duplicate.
        /// </summary>
        public WebApiResult SaveSkuLpnSetting(SkuLpnSettingEditDTO data, IWmsWorkContext unity, DTO_LOGIN_USER_INFO user)
        {
            // Any missing owner, SKU, vendor or LPN code rejects the save before anything is read
            // or written, and the request's ID is echoed back.
            if (!CheckIdExsit(data, unity))
            {
                return new WebApiResult()
                {
                    ID = data.ID,
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("输入代码在系统中不存在")
                };
            }
            var repository = unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var skuLpnSetting = repository.GetQueryableByQuery(c => c.VENDORID == data.VENDORID && c.SKU_ID == data.SKU_ID && c.OWNER_ID == data.OWNER_ID, false);
            sku_lpn_setting model;
            // Blank names are filled from the matching master record. If that record is absent,
            // the name stays null.
            if (string.IsNullOrWhiteSpace(data.VENDOR_NAME))
            {
                var vendorModel = unity.Resolve<CrudRepository<vendor>>().Get(c => c.VENDOR_ID == data.VENDORID, false);
                data.VENDOR_NAME = vendorModel?.VENDOR_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.OWNER_NAME))
            {
                var ownerModel = unity.Resolve<CrudRepository<owner>>().Get(c => c.OWNER_ID == data.OWNER_ID, false);
                data.OWNER_NAME = ownerModel?.OWNER_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.SKU_NAME))
            {
                var skuModel = unity.Resolve<CrudRepository<sku>>().Get(c => c.SKU_ID == data.SKU_ID && c.OWNER_ID == data.OWNER_ID, false);
                data.SKU_NAME = skuModel?.SKU_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.LPN_NAME))
            {
                var lpnModel = unity.Resolve<CrudRepository<sku>>().Get(c => c.SKU_ID == data.LPN_CODE && c.OWNER_ID == data.OWNER_ID, false);
                data.LPN_NAME = lpnModel?.SKU_NAME;
            }
            // A blank IS_CREATE_LPN is stored as "N".
            if (string.IsNullOrWhiteSpace(data.IS_CREATE_LPN))
            {
                data.IS_CREATE_LPN = "N";
            }
            // An edit that carries an ID must find a record with the same vendor, SKU and owner.
            // Otherwise it fails, even if a record with that ID exists under another key.
            if (!string.IsNullOrWhiteSpace(data.ID) && !skuLpnSetting.Any())
            {
                return new WebApiResult()
                {
                    ID = data.ID,
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("该记录不存在,编辑失败")
                };
            }
            if (skuLpnSetting.Count() > 0)
            {
                if (!string.IsNullOrWhiteSpace(data.ID))
                {
                    // During an edit, any matching record with a different ID means the key
                    // combination belongs to another record, so the save is rejected as a
                    // duplicate.
                    if (skuLpnSetting.Any(c => c.ID != data.ID))
                    {
                        return new WebApiResult()
                        {
                            ID = data.ID,
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R("货主代码，货品代码，供应商代码，托盘代码组合已存在")
                        };
                    }
                }
                // The first matching record is updated. Its own ID is restored after mapping
                // because the mapper would otherwise overwrite it with the request's ID, which may
                // be blank.
                var entity = skuLpnSetting.First();
                string id = entity.ID;
                model = AutoMapperTool.Map<SkuLpnSettingEditDTO, sku_lpn_setting>(data, entity);
                model.ID = id;
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                repository.Update(model);
            }
            else
            {
                // New records get a GUID string as ID and the same user and time for both the
                // created and updated stamps.
                model = AutoMapperTool.Map<SkuLpnSettingEditDTO, sku_lpn_setting>(data);
                model.ID = Guid.NewGuid().ToString();
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                model.CREATED_BY = user.UserName;
                model.CREATED_DATE = DateTime.Now;
                repository.Insert(model);
            }
            _unitofWork.Commit(true);
            // The returned ID is the stored record's ID, whether it was kept from an existing
            // record or newly generated.
            return new WebApiResult()
            {
                ID = model.ID,
                EXEC_RESULT = "Y",
                ERROR_MSG = C.R("保存成功")
            };
        }

        public WebApiResult SaveBottleManage(BottleManageEditDTO data, IWmsWorkContext unity, DTO_LOGIN_USER_INFO user)
        {
            // A failed code check returns the request's GUID with EXEC_RESULT "N" before any
            // lookup or write.
            if (!CheckIdBottleManageExsit(data, unity))
            {
                return new WebApiResult()
                {
                    ID = data.GUID,
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("输入代码在系统中不存在")
                };
            }
            var repository = unity.Resolve<CrudRepository<bottle_manage>>();
            bottle_manage model;
            if (string.IsNullOrWhiteSpace(data.VENDOR_NAME))
            {
                var vendorModel = unity.Resolve<CrudRepository<vendor>>().Get(c => c.VENDOR_ID == data.VENDORID, false);
                data.VENDOR_NAME = vendorModel?.VENDOR_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.OWNER_NAME))
            {
                var ownerModel = unity.Resolve<CrudRepository<owner>>().Get(c => c.OWNER_ID == data.OWNER_ID, false);
                data.OWNER_NAME = ownerModel?.OWNER_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.SKU_NAME))
            {
                var skuModel = unity.Resolve<CrudRepository<sku>>().Get(c => c.SKU_ID == data.SKU_ID, false);
                data.SKU_NAME = skuModel?.SKU_NAME;
            }
            // Two candidate matches are prepared: sameBottleManages on the full nine-field
            // business key and bottleManages on the request's GUID. The GUID match takes
            // precedence below.
            var sameBottleManages = repository.GetQueryableByQuery(c => c.OWNER_ID == data.OWNER_ID && c.SKU_ID == data.SKU_ID && c.VENDORID == data.VENDORID && c.PRODUCTION_LINE_ID == data.PRODUCTION_LINE_ID && c.TARGET_SKU_ID == data.TARGET_SKU_ID && c.TARGET_VENDORID == data.TARGET_VENDORID && c.TARGET_MODULENUMBER == data.TARGET_MODULENUMBER && c.MODULE_NUMBER == data.MODULE_NUMBER && c.COVERING_MATERIAL == data.COVERING_MATERIAL, false);
            var bottleManages = repository.GetQueryableByQuery(c => c.GUID == data.GUID, false);
            // A GUID that is given but not found fails the edit, even when a record with the same
            // business key exists.
            if (!string.IsNullOrWhiteSpace(data.GUID) && !bottleManages.Any())
            {
                return new WebApiResult()
                {
                    ID = data.GUID,
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("该记录不存在,编辑失败")
                };
            }
            // When the GUID is found, that record is updated, and its GUID is restored after
            // mapping so the mapper cannot change the record's identity.
            if (bottleManages.Count() > 0)
            {
                var entity = bottleManages.First();
                string guid = entity.GUID;
                model = AutoMapperTool.Map<BottleManageEditDTO, bottle_manage>(data, entity);
                model.GUID = guid;
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                repository.Update(model);
            }
            else if (sameBottleManages.Count() > 0)
            {
                var entity = sameBottleManages.First();
                string guid = entity.GUID;
                model = AutoMapperTool.Map<BottleManageEditDTO, bottle_manage>(data, entity);
                model.GUID = guid;
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                repository.Update(model);
            }
            else
            {
                // Only when neither match exists is a new record inserted, with a new GUID and the
                // current user and time in all four audit fields.
                model = AutoMapperTool.Map<BottleManageEditDTO, bottle_manage>(data);
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                model.CREATED_BY = user.UserName;
                model.CREATED_DATE = DateTime.Now;
                model.GUID = Guid.NewGuid().ToString();
                repository.Insert(model);
            }
            // One commit persists whichever update or insert was made, and the stored GUID is
            // returned as the result ID.
            _unitofWork.Commit(true);
            return new WebApiResult()
            {
                ID = model.GUID,
                EXEC_RESULT = "Y",
                ERROR_MSG = C.R("保存成功")
            };
        }
    }
}
