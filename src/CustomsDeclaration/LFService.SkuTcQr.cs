/*
 * Updates and scraps electronic label records (sku_tc_qr) that are keyed by QR number. The two
 * update methods load the records for the given QR numbers and split them on WORK_TIME. Records
 * with no WORK_TIME get first-production data, state W and flag N; records that already have one
 * get rework data. All changes are committed in a warehouse-scoped unit of work that is reset on
 * failure. The write-off path checks the value-added order, collects matching serials from
 * inventory and from shipping history, moves inventory serials into history and deletes them, and
 * then voids existing label records in the label warehouse or inserts new ones.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Common.Core;
using System;
using WmsAutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Customization.LF;
using System.Linq.Expressions;
using SCM.WMS7.Common.Core.Abstractions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService
    {
        /// <summary>
        /// 更新电子卷标相关信息
        /// </summary>
        /// <param name="whgid">仓库GUID</param>
        /// <param name="orderId">订单ID</param>
        /// <param name="serialNoList">标签号</param>
        /// <param name="serialDatas">标签号信息</param>
        /// <param name="serialProDateDic">生产时间</param>
        /// <param name="serialReworkTimeDic">返工操作时间</param>
        /// <param name="prodLine">生产线</param>
        public void UpdateSkuTcQr(string whgid,string orderId,string prodLine, List<string> serialNoList, 
            Dictionary<string, DateTime> serialProDateDic, List<InvSerialEditDTO> serialDatas, Dictionary<string, DateTime> serialReworkTimeDic)
        {
            // The child container is resolved per warehouse GUID, so the repository and unit of
            // work below both work against that warehouse's context.
            using (var scope = UnityTool.GetCreateChildContainer(whgid))
            {
                var repo_ = scope.Resolve<CrudRepository<sku_tc_qr>>();
                var unitofWork_ = scope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    // Loads only the label rows whose QR_NUMBER is in serialNoList; serial numbers
                    // with no row are skipped silently.
                    List<sku_tc_qr> sku_tc_QrList = repo_.GetByIDs<sku_tc_qr, string>(q=>q.QR_NUMBER,serialNoList);
                    // An empty WORK_TIME marks a label that has never been produced, so it gets
                    // full production data; labels that already have a WORK_TIME are treated as
                    // rework.
                    List<sku_tc_qr> add_sku_tc_QrList = sku_tc_QrList.Where(w => string.IsNullOrEmpty(w.WORK_TIME)).ToList();
                    List<sku_tc_qr> update_sku_tc_QrList = sku_tc_QrList.Where(w => !string.IsNullOrEmpty(w.WORK_TIME)).ToList();
                    if (add_sku_tc_QrList.Count > 0) 
                    {
                        add_sku_tc_QrList.ForEach(f => 
                        {
                            // The dictionary indexer throws if a QR number has no production date;
                            // the catch below turns that into a BusinessException after resetting
                            // the unit of work. Times are stored as 24-hour strings with seconds.
                            f.WORK_TIME = serialProDateDic[f.QR_NUMBER].ToString("yyyy-MM-dd HH:mm:ss");
                            f.PRODUCTION_NUMBER = orderId;
                            f.LINE = prodLine;
                            f.STATE = QRStateEnum.W.Code();                        
                            f.FLAG = "N";
                            // SKU data is optional here: if no edit DTO has this serial, SKU_ID
                            // and SKU_NAME keep their stored values.
                            InvSerialEditDTO serialInfo = serialDatas.FirstOrDefault(f1 => f1.SERIAL_NO == f.QR_NUMBER);
                            if (serialInfo != null) 
                            {
                                f.SKU_ID = serialInfo.SKU_ID;
                                f.SKU_NAME = serialInfo.SKU_NAME;
                            }
                        });
                    }
                    if (update_sku_tc_QrList.Count > 0)
                    {
                        update_sku_tc_QrList.ForEach(f =>
                        {
                            // Rework rows keep their WORK_TIME, PRODUCTION_NUMBER, LINE and STATE,
                            // and only get a rework time, flag N and possibly new SKU data. A QR
                            // number missing from serialReworkTimeDic throws and ends up in the
                            // catch.
                            f.REWORK_TIME = serialReworkTimeDic[f.QR_NUMBER].ToString("yyyy-MM-dd HH:mm:ss");
                            f.FLAG = "N";
                            InvSerialEditDTO serialInfo = serialDatas.FirstOrDefault(f1 => f1.SERIAL_NO == f.QR_NUMBER);
                            if (serialInfo != null)
                            {
                                f.SKU_ID = serialInfo.SKU_ID;
                                f.SKU_NAME = serialInfo.SKU_NAME;
                            }
                        });
                    }
                    // Entities are only changed in memory above, so nothing is saved until this
                    // single Commit covers both groups.
                    unitofWork_.Commit();
                }
                catch (Exception ex)
                {
                    // Reset runs before the rethrow so that no partial changes stay pending in the
                    // unit of work; the original message is appended to the business error.
                    unitofWork_.Reset();
                    throw new BusinessException("更新电子卷标数据错误:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 更新电子卷标相关信息
        /// </summary>
        /// <param name="whgid">仓库GUID</param>
        /// <param name="updateSkuRcQrDatas">标签号信息</param>
        public void UpdateSkuTcQrNew(string whgid, List<UpdateSkuTcQrDTO> updateSkuRcQrDatas)
        {
            // A null list is a no-op; an empty list still opens the scope and commits with nothing
            // changed.
            if (updateSkuRcQrDatas == null)
            {
                return;
            }
            using (var scope = UnityTool.GetCreateChildContainer(whgid))
            {
                var repo_ = scope.Resolve<CrudRepository<sku_tc_qr>>();
                var unitofWork_ = scope.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    // Duplicate QR numbers in the input are harmless for loading, but First below
                    // always takes the earliest DTO for each QR.
                    List<string> qrList = updateSkuRcQrDatas.Select(s=>s.QR_NUMBER).ToList();
                    List<sku_tc_qr> sku_tc_QrList = repo_.GetByIDs<sku_tc_qr, string>(q => q.QR_NUMBER, qrList);
                    List<sku_tc_qr> add_sku_tc_QrList = sku_tc_QrList.Where(w => string.IsNullOrEmpty(w.WORK_TIME)).ToList();
                    List<sku_tc_qr> update_sku_tc_QrList = sku_tc_QrList.Where(w => !string.IsNullOrEmpty(w.WORK_TIME)).ToList();
                    if (add_sku_tc_QrList.Count > 0)
                    {
                        add_sku_tc_QrList.ForEach(f =>
                        {
                            // First cannot fail here, because every loaded row was found by a QR
                            // number taken from this same list.
                            UpdateSkuTcQrDTO item = updateSkuRcQrDatas.First(f1 => f1.QR_NUMBER == f.QR_NUMBER);
                            f.WORK_TIME = item.WORK_TIME;
                            // Unlike UpdateSkuTcQr, both work and rework times are copied from the
                            // DTO as given, with no formatting.
                            f.REWORK_TIME = item.REWORK_TIME;
                            f.PRODUCTION_NUMBER = item.PRODUCTION_NUMBER;
                            f.LINE = item.LINE;
                            f.STATE = QRStateEnum.W.Code();
                            f.FLAG = "N";
                            f.SKU_ID = item.SKU_ID;
                            f.SKU_NAME = item.SKU_NAME;
                        });
                    }
                    if (update_sku_tc_QrList.Count > 0)
                    {
                        update_sku_tc_QrList.ForEach(f =>
                        {
                            // Rework rows only take REWORK_TIME and SKU data; FLAG, STATE and
                            // production fields stay untouched here.
                            UpdateSkuTcQrDTO item = updateSkuRcQrDatas.First(f1 => f1.QR_NUMBER == f.QR_NUMBER);
                            f.REWORK_TIME = item.REWORK_TIME;
                            f.SKU_ID = item.SKU_ID;
                            f.SKU_NAME= item.SKU_NAME;
                        });
                    }
                    unitofWork_.Commit();
                }
                catch (Exception ex)
                {
                    unitofWork_.Reset();
                    throw new BusinessException("更新电子卷标数据错误:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取电子卷标的信息
        /// </summary>
        public List<sku_tc_qr> GetSkuTcQrList(string whgid, List<string> serNum, bool isTracking = false) 
        {
            // The using declaration disposes the scope when the method returns; isTracking is
            // passed on so callers can choose whether the returned rows are tracked.
            using var scope = UnityTool.GetCreateChildContainer(whgid);
            var repo_ = scope.Resolve<CrudRepository<sku_tc_qr>>();
            return repo_.GetByIDs<sku_tc_qr, string>(s => s.QR_NUMBER, serNum, isTracking);
        }


        /// <summary>
        /// 电子卷标报废
        /// </summary>
        /// <param name="writeOffDTO"></param>
        public void SkuTcQrWriteOff(string whgid, string qrWhgid, TcQrWriteOffDTO writeOffDTO)
        {
            //检测增值单是否存在
            if (_repo.GetByID<vas_order>(writeOffDTO.vasOrderId) == null)
            {
                // The order must exist before anything is read or changed, because its ID becomes
                // SHIPPING_ORDER_ID on the history rows written below.
                throw new BusinessException(R("增值订单:" + writeOffDTO.vasOrderId + " 不存在"));
            }
            //获取库存中的序列号
            List<inv_serial> invSerialList = GetInvSerialList(writeOffDTO);
            //获取出库记录中的序列号
            List<shipping_serial_detail_history> shippingSerialList = GetshippSerialList(writeOffDTO);
            //有出库记录时校验报废的序列号对应的货主或货品是否存在冲突
            if (!StringHelper.IsEmpty(shippingSerialList))
            {
                // These owner and SKU sets come from the inventory serials, not from the history
                // rows, so a history match repeats the inventory checks already done in
                // GetInvSerialList.
                List<string> ownerList_shipp = invSerialList.Select(s=>s.OWNER_ID).Distinct().ToList();
                List<string> skuList_shipp = invSerialList.Select(s => s.SKU_ID).Distinct().ToList();
                if (!StringHelper.IsEmpty(ownerList_shipp) && !ownerList_shipp.Contains(writeOffDTO.ownerId))
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 货主：" + writeOffDTO.ownerId + " 不在对应序列号里!"));
                }
                if (!StringHelper.IsEmpty(skuList_shipp) && !skuList_shipp.Contains(writeOffDTO.skuId))
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 货品：" + writeOffDTO.skuId + " 不在对应序列号里!"));
                }
                // Contains alone lets mixed sets pass: owners {O1, O2} with a requested O1 pass
                // the check above but fail here.
                if (!StringHelper.IsEmpty(ownerList_shipp) && ownerList_shipp.Count > 1)
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 对应了多个货主"));
                }
                if (!StringHelper.IsEmpty(skuList_shipp) && skuList_shipp.Count > 1)
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 对应了多个货品"));
                }
            }
            //校验序列号是否存在
            if (StringHelper.IsEmpty(invSerialList) && StringHelper.IsEmpty(shippingSerialList))
            {
                // The write-off stops only when the serial is found neither in inventory nor in
                // shipping history.
                throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 不存在"));
            }
            //将库存中存在的序列号插入到出库历史表
            List<shipping_serial_detail_history> shipping_serial_detail_historiesList = new List<shipping_serial_detail_history>();
            // Only inventory serials are moved; serials found just in shipping history are left as
            // they are.
            if (!StringHelper.IsEmpty(invSerialList))
            {
                invSerialList.ForEach(f =>
                {
                    shipping_serial_detail_history model = new shipping_serial_detail_history();
                    // Each inventory serial is copied onto a new history row before the write-off
                    // specific fields are set.
                    Mapper.Map<inv_serial, shipping_serial_detail_history>(f, model);        //映射两个实体类
                    AutoFillModelData(model);
                    // Status 10 and the value-added order ID mark the history row as produced by
                    // this write-off, and each row gets a fresh GUID without dashes.
                    model.SHIPPING_SERIAL_STATUS = 10;
                    model.SHIPPING_ORDER_ID = writeOffDTO.vasOrderId;
                    model.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    shipping_serial_detail_historiesList.Add(model);
                });
                // The history insert comes before the inventory delete, and the single Commit
                // after both is meant to save them together.
                _repo.BatchInsert(shipping_serial_detail_historiesList.ToArray());
                _unitofWork.DataContext.inv_serial.RemoveRange(invSerialList);//从库存中删除
                _unitofWork.Commit();
            }

            //判断该货主是否需要作废二维码
            bool isAnnulmentTcQr = true;
            // Owners listed under the system code AnnulmentSerialOwner always have their labels
            // voided, whatever the request says.
            List<sys_code_detail> annulmentSerialOwner_CDList = CacheMethod
               .GetSysCodeDetail("AnnulmentSerialOwner", _unity)
               .Where(s => s.SYS_CODE == writeOffDTO.ownerId)
               .ToList();
            // For an owner not on that list, the request's isAnnulment flag alone decides; the
            // flag is ignored for listed owners.
            if (!annulmentSerialOwner_CDList.Any())
            {
                if (writeOffDTO.isAnnulment)
                {
                    isAnnulmentTcQr = true;
                }
                else 
                {
                    isAnnulmentTcQr = false;
                }
            }

            if (isAnnulmentTcQr)
            {
                //无库存需使用消耗数据
                if (StringHelper.IsEmpty(invSerialList) && !StringHelper.IsEmpty(shippingSerialList))
                {
                    // When nothing was found in inventory, the history rows are mapped into
                    // inv_serial objects only to supply serial numbers and data for the label
                    // step.
                    invSerialList = AutoMapperTool.Map<List<shipping_serial_detail_history>, List<inv_serial>>(shippingSerialList);
                }
                //报废电子卷标
                if (!StringHelper.IsEmpty(invSerialList))
                {
                    // Distinct serial numbers are built so that a serial appearing on several rows
                    // is voided or inserted only once.
                    List<string> serialNos = invSerialList.Select(q => q.SERIAL_NO).Distinct().ToList();
                    Expression<Func<sku_tc_qr, bool>> queryTcQr = e => serialNos.Contains(e.QR_NUMBER);
                    // The QR numbers returned by UpdateSkuTcQrData with state V are taken as the
                    // labels that already existed in the label warehouse and were voided.
                    List<string> successQrList = UpdateSkuTcQrData(qrWhgid, queryTcQr, "V", false)
                        .Select(s => s.QR_NUMBER)
                        .Distinct()
                        .ToList();
                    // Serials without an existing label are the remainder: with serials {A, B, C}
                    // and voided {A, C}, only B is inserted as a new label record.
                    List<string> newTcqrList = serialNos.Except(successQrList).ToList();

                    if (!StringHelper.IsEmpty(newTcqrList))
                    {
                        //新增
                        List<inv_serial> invSerial_NewTcQrList = invSerialList.Where(s => newTcqrList.Contains(s.SERIAL_NO)).ToList();
                        // New label rows are created in the label warehouse from the remaining
                        // serials, using the request's owner, SKU and value-added order.
                        InsertSkuTcQrData2(qrWhgid, writeOffDTO.ownerId, writeOffDTO.skuId,writeOffDTO.vasOrderId, invSerial_NewTcQrList);
                    }
                }
            }
        }

        /// <summary>
        /// Finds inventory serials by the kind of code entered: pallet (LPN_ID), carton
        /// (CARTON_NUMBER), set (LOT_ATTR04) or bottle (SERIAL_NO).
        /// </summary>
        private List<inv_serial> GetInvSerialList(TcQrWriteOffDTO writeOffDTO)
        {
            // An unrecognised serialType leaves this list empty, which ends in the not-found
            // exception below.
            List<inv_serial> invSerialList = new List<inv_serial>();
            //根据用户输入的序列号查询序列号表
            if (writeOffDTO.serialType == "托")
            {
                //根据LPN查询序列号记录
                invSerialList = _repo.GetByQuery<inv_serial>(s => s.LPN_ID == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "箱")
            {
                //根据箱号查询序列号记录
                invSerialList = _repo.GetByQuery<inv_serial>(s => s.CARTON_NUMBER == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "套")
            {
                //根据套码查询序列号记录
                invSerialList = _repo.GetByQuery<inv_serial>(s => s.LOT_ATTR04 == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "瓶")
            {
                //根据瓶码查询序列号记录
                invSerialList = _repo.GetByQuery<inv_serial>(s => s.SERIAL_NO == writeOffDTO.serialNo).ToList();
            }

            // A non-empty result must belong to exactly the requested owner and SKU; any other
            // owner, or more than one owner or SKU, is rejected.
            if (!StringHelper.IsEmpty(invSerialList))
            {
                List<string> ownerList = invSerialList.Select(s => s.OWNER_ID).Distinct().ToList();
                List<string> skuList = invSerialList.Select(s => s.SKU_ID).Distinct().ToList();
                if (!StringHelper.IsEmpty(ownerList) && !ownerList.Contains(writeOffDTO.ownerId))
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 货主：" + writeOffDTO.ownerId + " 不在对应序列号里!"));
                }
                if (!StringHelper.IsEmpty(skuList) && !skuList.Contains(writeOffDTO.skuId))
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 货品：" + writeOffDTO.skuId + " 不在对应序列号里!"));
                }
                if (!StringHelper.IsEmpty(ownerList) && ownerList.Count > 1)
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 对应了多个货主"));
                }
                if (!StringHelper.IsEmpty(skuList) && skuList.Count > 1)
                {
                    throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 对应了多个货品"));
                }
            }
            else
            {
                // This method never returns an empty list: no inventory match throws, so the
                // caller's write-off cannot continue from history rows alone.
                throw new BusinessException(R("序列号:" + writeOffDTO.serialNo + " 不存在"));
            }
            return invSerialList;
        }

        /// <summary>
        /// Uses the same code-type lookup as GetInvSerialList, but against shipping history and
        /// without validation.
        /// </summary>
        private List<shipping_serial_detail_history> GetshippSerialList(TcQrWriteOffDTO writeOffDTO)
        {
            List<shipping_serial_detail_history> shippingSerialList = new List<shipping_serial_detail_history>();
            //根据用户输入的序列号查询序列号表
            if (writeOffDTO.serialType == "托")
            {
                //根据LPN查询序列号记录
                shippingSerialList = _repo.GetByQuery<shipping_serial_detail_history>(s => s.LPN_ID == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "箱")
            {
                //根据箱号查询序列号记录
                shippingSerialList = _repo.GetByQuery<shipping_serial_detail_history>(s => s.CARTON_NUMBER == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "套")
            {
                //根据套码查询序列号记录
                shippingSerialList = _repo.GetByQuery<shipping_serial_detail_history>(s => s.LOT_ATTR04 == writeOffDTO.serialNo).ToList();
            }
            if (writeOffDTO.serialType == "瓶")
            {
                //根据瓶码查询序列号记录
                shippingSerialList = _repo.GetByQuery<shipping_serial_detail_history>(s => s.SERIAL_NO == writeOffDTO.serialNo).ToList();
            }
            // An unknown serialType or no match returns an empty list rather than throwing.
            return shippingSerialList;
        } 
    }
}
