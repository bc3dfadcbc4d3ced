/*
 * Builds receipt-history records for imported receiving lines and bulk-imports serial numbers.
 * BuildImportReceiptDetailHistory checks a receipt detail, copies the import row, then fills
 * owner, SKU, expected quantity, pack unit, pallet, case and lot data from that detail.
 * SaveLFImportInvSerial drops duplicates within the batch and rejects serials already stored. It
 * stamps the remaining rows, passes them to SaveInvSerial, and returns every problem as a [row,
 * message] pair instead of throwing. CheckSerialExist decides whether a serial already exists,
 * using a per-owner setting to choose the scope of the match.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using Quantum.Framework;
using SCM.Capability.Bus.Publisher;
using SCM.Contract.Bus;
using SCM.Contract.ConvertValue;
using SCM.Contract.DataGridFilter;
using SCM.Contract.Message;
using SCM.Contract.Message.Template;
using SCM.Contract.QueueServices;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.WebWork.WebUICommon;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.QO;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.UIParams;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CrossDocking;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationRecommend;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using DbParameter = Dapper.DynamicParameters;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInboundInfoService
    {

        /// <summary>
        /// 导入收货任务明细
        /// </summary>
        /// <param name="rdhImport"></param>
        /// <param name="lot"></param>
        /// <param name="detail"></param>
        /// <param name="sysCodeSetting"></param>
        /// <param name="allowReceivingStatus"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        private ReceiptDetailHistoryEditDTO BuildImportReceiptDetailHistory(ReceiptDetailHistoryEditDTO rdhImport, receipt_detail_lot lot, receipt_detail detail, SysCodeSetting sysCodeSetting, List<int> allowReceivingStatus, IWmsWorkContext unity)
        {
            // Used only as the PACK_QTY fallback when no pack detail is resolved.
            var _pRoundingMode = 1;

            #region 当前明细校验

            // The checks run in order: the detail must exist, its status must be in the allowed
            // list, and nothing on it may be palletized yet.
            if (detail == null)
            {
                throw new BusinessException(C.R("InboundInfoService_000039"));
            }

            // The error message shows the status through its configured display name rather than
            // the raw code.
            if (!allowReceivingStatus.Contains(detail.RECEIPT_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_000040"), sysCodeSetting.GetDetailName(detail.RECEIPT_STATUS_SC.ToString())));
            }

            // A null palletized quantity counts as 0, so only a positive value blocks the import.
            if (detail.PALLETIZED_QTY.GetValueOrDefault() > 0)
            {
                throw new BusinessException(C.R("InboundInfoService_000041"));
            } 

            #endregion

            // Maps into a fresh DTO, so the assignments below change only rdhNew and leave the
            // properties of rdhImport as they were.
            var rdhNew = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(rdhImport, new ReceiptDetailHistoryEditDTO());

            rdhNew.OWNER_ID = detail.OWNER_ID;
            rdhNew.SKU_ID = detail.SKU_ID;
            rdhNew.SKU_NAME = detail.SKU_NAME;

            // A null expected quantity becomes 0. Lot-level quantities are not considered.
            rdhNew.EXPECTED_QTY = detail.EXPECTED_QTY == null ? 0 : (decimal)detail.EXPECTED_QTY; //2017/11/1 不需要考虑批次的数量

            rdhNew.PACK_ID = detail.PACK_ID;
            //2017/7/9 bug修改：修改上架时的包装单位明细取值条件
            var packData = CacheMethod.GetPack(rdhNew.PACK_ID, unity);
            var packDetails = packData.pack_detail;
            pack_detail packDetail = new pack_detail();

            //行号中有包装单位取该包装单位，如果包装单位明细表中不存在那么抛出异常
            if (!string.IsNullOrEmpty(rdhImport.UOM_ID))
            {
                // A unit given in the import row must exist under the detail's pack. Otherwise the
                // error names the receipt, line, SKU and unit.
                packDetail = packDetails.Where(q => q.PACK_ID == detail.PACK_ID && q.UOM_ID == rdhImport.UOM_ID).FirstOrDefault();

                if (packDetail == null)
                {
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000042"), rdhImport.RECEIPT_ID, rdhImport.RECEIPT_LINE_ID, rdhImport.SKU_ID, rdhImport.UOM_ID));
                }
            }
            else
            {
                // With no unit in the import row, the detail's own unit is preferred when present.
                if (!string.IsNullOrEmpty(detail.UOM_ID))
                {
                    //2018-08-06 update 修改为存在明细时直接取该包装单位
                    packDetail = packDetails.Where(q => q.PACK_ID == detail.PACK_ID && q.UOM_ID == detail.UOM_ID).FirstOrDefault();
                }

                //取最小包装单位
                if (packDetail == null)
                {
                    // Falls back to the first entry of the pack's unit list.
                    packDetail = packDetails.First();
                }
            }

            // The EA units with a pack quantity of 1 are used only when no pack detail was
            // resolved.
            if (packDetail != null)
            {
                rdhNew.UOM_ID = packDetail.UOM_ID;
                rdhNew.EA_UOM_ID = detail.EA_UOM_ID;
                rdhNew.PACK_QTY = packDetail.PACK_QTY;
            }
            else
            {
                rdhNew.UOM_ID = "EA";
                rdhNew.EA_UOM_ID = "EA";
                rdhNew.PACK_QTY = _pRoundingMode;
            }

            //如果导入数据中没有托盘号取任务明细中的
            if (string.IsNullOrEmpty(rdhNew.LPN_ID) && !string.IsNullOrEmpty(detail.LPN_ID))
            {
                rdhNew.LPN_ID = detail.LPN_ID;
            }

            //如果导入数据中没有箱号取任务明细中的
            if (string.IsNullOrEmpty(rdhNew.CASE_ID) && !string.IsNullOrEmpty(detail.CASE_ID))
            {
                rdhNew.CASE_ID = detail.CASE_ID;
            }

            //把任务批次的信息set到任务历史上
            rdhNew.NonMap(lot);

            //2018/10/18 增加库存属性OK的默认值
            if (string.IsNullOrEmpty(rdhNew.SKU_PROPERTY))
            {
                rdhNew.SKU_PROPERTY = "OK";
            }

            return rdhNew;
        }

        /// <summary>
        /// 更新订单状态，同步收货任务的订单状态
        /// </summary>
        /// <param name="id">订单Id</param>
        private void UpdateOrderInfo(string id, IWmsWorkContext unity)
        {
            var inboundSql = SqlFactory.CreateInstance<IInboundSql>(unity);
            inboundSql.UpdateOrderInfoByAddDetail(id);
        }

        /// <summary>
        /// 导入批量保存序列号
        /// </summary>
        /// <param name="dataList"></param>
        /// <returns></returns>
        public List<object> SaveLFImportInvSerial(List<LFImportInvSerialDTO> dataList)
        {
            // 变量定义
            var repository = this.unity.Resolve<CrudRepository<inv_serial>>();
            var curUnitOfWork = this.unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<object> retList = new List<object>();

            // An empty batch is rejected outright rather than returning an empty result.
            if (!dataList.Any())
            {
                throw new BusinessException($"{C.R("InboundInfoService_000055")}");
            }

            //获取解析的sku
            var skuIds = dataList.Select(d => d.SKU_ID).ToList();
            //获取ownerId
            var ownerIds = dataList.Select(d => d.OWNER_ID).ToList();
            //获取序列号
            var serialNos = dataList.Select(d => d.SERIAL_NO).ToList();

            // 获取serials
            List<inv_serial> serials = repository.GetByQuery(s => skuIds.Contains(s.SKU_ID) && ownerIds.Contains(s.OWNER_ID) && serialNos.Contains(s.SERIAL_NO), true);

            //判断导入的数据存在重复（相同ownerId，相同SkuId，相同序列号）
            var sameData = from a in dataList
                           group a by new { a.SKU_ID, a.OWNER_ID, a.SERIAL_NO } into g
                           select g;

            // Rows are grouped by SKU, owner and serial number. Each group with more than one row
            // adds a single error built from its first row, then removes all rows except the last.
            // For example, three identical rows give one error entry, and only the third row stays
            // for processing.
            foreach (var pair in sameData)
            {
                List<LFImportInvSerialDTO> pairList = pair.ToList();
                if (pairList.Count > 1)
                {
                    LFImportInvSerialDTO data = pairList.FirstOrDefault();
                    retList.Add(new List<object>
                        {
                            data,
                            $"{C.R("InboundInfoService_000061")}[{C.R("BaseInfoService_000010")}:{data.OWNER_ID}, {C.R("VAS_000027")}:{data.SKU_ID}, {C.R("InboundInfoService_000062")}:{data.SERIAL_NO}]"
                        });

                    //剔除重复数据，只保留最后一条
                    for (var i = 0; i < pairList.Count - 1; i++)
                    {
                        dataList.Remove(pairList[i]);
                    }
                }
            }

            //重新处理导入数据
            List<LFImportInvSerialDTO> errList = new List<LFImportInvSerialDTO>();
            foreach (var item in dataList)
            {
                #region [lambda]
                // The stored serials were fetched with three independent Contains filters, so they
                // can include combinations not in the import. This exact match on all three keys
                // is what decides a conflict.
                var serial = null == serials ? null : serials.FirstOrDefault(l => l.SKU_ID == item.SKU_ID &&
              l.OWNER_ID == item.OWNER_ID && item.SERIAL_NO == l.SERIAL_NO);
                #endregion

                // Each row is checked inside its own try block, so one failure adds that row and
                // its message to the results without stopping the others.
                try
                {
                    if (serial != null)
                    {
                        throw new BusinessException($"{C.R("BaseInfoService_000010")}:{item.OWNER_ID}," +
                            $"{C.R("VAS_000027")}:{item.SKU_ID},{C.R("InboundInfoService_000062")}:{item.SERIAL_NO}," +
                            $"{C.R("InboundInfoService_000063")}");
                    }
                    // Each accepted row gets a new GUID, a Hold status when none is given, the
                    // source "Import", and FROM_SERIAL_NO set to its own serial number.
                    item.SERIAL_GUID = Guid.NewGuid().ToString();
                    if (string.IsNullOrEmpty(item.SERIAL_STATUS))
                    {
                        item.SERIAL_STATUS = InvSerialStatus.Hold.ToString();
                    }
                    item.SERIAL_FROM = "Import";
                    item.FROM_SERIAL_NO = item.SERIAL_NO;
                }
                catch (Exception ex)
                {
                    retList.Add(new List<object>() { item, ex.Message });
                    errList.Add(item);
                }
            }

            // Failed rows are removed before saving, so only stamped rows reach the mapper.
            dataList.RemoveAll(errList);

            // When every row failed, only the collected errors are returned and nothing is saved.
            if (!dataList.Any())
            {
                return retList;
            }

            //转换对应数据模型
            var impSerials = WmsAutoMapper.Mapper.Map<List<LFImportInvSerialDTO>, List<ImportInvSerialDTO>>(dataList);

            // Each entry returned by SaveInvSerial is read as a list holding the row and then the
            // message. The row is mapped back to the import type, so callers see one row type
            // across all errors.
            foreach (var retError in SaveInvSerial(impSerials.ToList<object>()))
            {
                var errDatas = retError as List<object>;
                ImportInvSerialDTO errimp = errDatas[0] as ImportInvSerialDTO;
                retList.Add(
                    new List<object>() { WmsAutoMapper.Mapper.Map<ImportInvSerialDTO, LFImportInvSerialDTO>(errimp), errDatas[1] });
            }

            return retList;
        }

        /// <summary>
        /// 检查序列号是否存在
        /// </summary>
        /// <param name="dbSerials"></param>
        /// <param name="importSerial"></param>
        private void CheckSerialExist(List<inv_serial> dbSerials, ImportInvSerialDTO importSerial)
        {
            // Setting SYS-10156, read for the row's owner, sets the scope of uniqueness. Stored
            // serials with status 60 are ignored in every scope.
            var OWNER_CONTROL = SCM.WMS7.Service.Common.Cache.CacheSysSetting.GetSettingValue(UnityTool.GetUnityContainer(),  "SYS-10156", importSerial.OWNER_ID, false);
            bool exist = false;
            var serials = dbSerials.Where(c => c.SERIAL_NO == importSerial.SERIAL_NO && c.SERIAL_STATUS != 60);
            // With "OWNER", the same serial under the same owner conflicts. With "SKU", it must
            // also match the SKU. Any other value makes the serial number unique across all owners
            // and SKUs.
            if (OWNER_CONTROL == "OWNER")
            {
                exist = serials.Any(c => c.OWNER_ID == importSerial.OWNER_ID);
            }
            else if (OWNER_CONTROL == "SKU")
            {
                exist = serials.Any(c => c.OWNER_ID == importSerial.OWNER_ID && c.SKU_ID == importSerial.SKU_ID);
            }
            else
            {
                exist = serials.Any();
            }

            // A conflict is reported by throwing, so the caller decides whether to catch it per
            // row.
            if (exist)
            {
                throw new BusinessException(C.R("SERIAL_NO") + importSerial.SERIAL_NO + C.R("已经存在"));
            }
        }
    }
}
