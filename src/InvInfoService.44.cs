/*
 * Imports serial numbers for an inventory move by checking each imported row against the owner's
 * serial records and saving only if every row passes. Failures are not thrown. Each one is
 * collected as a pair of the offending row and a formatted message, and any failure returns that
 * list without saving. Per-SKU checks run first. Then rows duplicated within the import and
 * serials already on the move are rejected, and the accepted rows go to SaveInvMoveInfo. An empty
 * returned list means the save ran.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// XD导入sku序列号
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operation"></param>
        /// <param name="invMoveSerialDetailList"></param>
        /// <returns></returns>
        public List<object> SaveImportInvMoveSerialInfo(string id, string operation, List<InvMoveSerialDetailEditDTO> invMoveSerialDetailList)
        {
            // A missing move id is thrown as an exception rather than collected like the row
            // errors.
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("MOVE_ID") + C.R("VAS_000357"));
            }
            var ownerID = string.Empty;
            var uc = UnityTool.GetUnityContainer();
            var conf = uc.Resolve<BaseInfoService>();
            var skuRepository = uc.Resolve<CrudRepository<inv_serial>>();
            var repository = uc.Resolve<CrudRepository<inv_move>>();
            var details = uc.Resolve<CrudRepository<inv_move_detail>>();
            var invMoveSerialDetailRepository = uc.Resolve<CrudRepository<inv_move_serial_detail>>();
            var skuConfigRepository = uc.Resolve<CrudRepository<sku_rule>>();
            var inboundFunction = uc.Resolve<InboundFunction>();
            // 获取数据
            var move = repository.GetByID(id);
            ownerID = move.OWNER_ID;
            // Serials can only be imported while the move is still in New status.
            if (!move.MOVE_STATUS_SC.Equals(CommonStatus.New))
            {
                throw new BusinessException(C.R("InvInfoService_000364"));
            }
            // This owner-level check runs before any imported row is examined.
            inboundFunction.checkOwnerSerailControl(uc, ownerID);
            #region 校验部分
            List<object> resultList = new List<object>();
            // 货主下的所有的序列号记录
            List<inv_serial> skuItemList = skuRepository.GetByQuery(q => q.OWNER_ID.Equals(ownerID));
            var moveDetailList = details.GetByQuery(q => q.MOVE_ID == id);
            // Rows are grouped by SKU so the sku_rule lookup happens once per SKU. For example,
            // rows A/1, A/2 and B/3 form two groups.
            var skuIDserialDicList = invMoveSerialDetailList.GroupBy(q => q.SKU_ID).ToDictionary(q => q.Key, q => q.ToList());
            var serialList = new List<InvMoveSerialDetailEditDTO>();
            foreach (var item in skuIDserialDicList)
            {
                var skuID = item.Key;
                //查询sku是否有序列号管理
                var skuRule = skuConfigRepository.GetByID(ownerID, skuID);
                // If a SKU has no rule, or IS_SERIAL is anything but "Y", every row of that SKU is
                // reported in the else branch.
                if (skuRule != null && skuRule.IS_SERIAL == "Y")
                {
                    // Narrows the owner's serials to this SKU once per group, not once per row.
                    var skuItemList1 = skuItemList.Where(q => q.SKU_ID.Equals(skuID)).ToList();
                    foreach (var serialDetail in item.Value)
                    {
                        // 输入的序列号是否存在
                        var serialNo = serialDetail.SERIAL_NO;
                        // The checks form a funnel: existence, then location, then status. Each
                        // filters the previous result, and continue skips the rest, so a row gets
                        // only the message of the first check it fails.
                        var skuItemList2 = skuItemList1.Where(q => q.SERIAL_NO.Equals(serialNo)).ToList();
                        if (!skuItemList2.Any())
                        {
                            resultList.Add(new List<object>() { serialDetail, string.Format(C.R("InvInfoService_000365"), ownerID, skuID, serialNo) });
                            continue;
                        }
                        // 库位是否相等
                        skuItemList2 = skuItemList2.Where(q => q.LOC == serialDetail.LOC).ToList();
                        if (!skuItemList2.Any())
                        {
                            resultList.Add(new List<object>() { serialDetail, string.Format(C.R("InvInfoService_000366"), ownerID, skuID, serialNo, serialDetail.LOC) });
                            continue;
                        }
                        // 序列号是否是库存状态
                        skuItemList2 = skuItemList2.Where(q => q.STATUS == ((byte)C.CF_SERIAL_STATUS_Inventory) && q.DATA_STATUS == ((byte)C.CF_DATA_STATUS_Y)).ToList();
                        if (!skuItemList2.Any())
                        {
                            resultList.Add(new List<object>() { serialDetail, string.Format(C.R("InvInfoService_000367"), ownerID, skuID, serialDetail.LOC, serialNo) });
                            continue;
                        }

                        InvMoveSerialDetailEditDTO serialInfo = new InvMoveSerialDetailEditDTO();
                        var mapperInfo = new inv_move_serial_detail();
                        // The row is copied through the entity type and back, so only fields both
                        // mappings carry survive. SERIAL_NO and MOVE_ID are then set explicitly,
                        // tying the row to this move.
                        WmsAutoMapper.Mapper.Map(serialDetail, mapperInfo);
                        WmsAutoMapper.Mapper.Map(mapperInfo, serialInfo);
                        serialInfo.SERIAL_NO = serialNo;
                        serialInfo.MOVE_ID = id;
                        serialList.Add(serialInfo);
                    }
                }
                else
                {
                    foreach (var item1 in item.Value)
                    {
                        resultList.Add(new List<object>() { item1, string.Format(C.R("InvInfoService_000368"), skuID) });
                    }
                }
            }
            // Any validation failure returns here, so the duplicate checks below only run on a
            // fully valid import.
            if (resultList.Count > 0)
            {
                return resultList;
            }
            #endregion
            #region 保存部分
            // This is a deferred query over serialList and is evaluated inside the repository
            // query below.
            var serialNoList = serialList.Select(q => q.SERIAL_NO);
            // 导入列表内同一SKU的序列号重复
            var inputDupList = invMoveSerialDetailList.GroupBy(q => new { q.SKU_ID, q.SERIAL_NO }).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
            if (inputDupList.Any())
            {
                foreach (var item in inputDupList)
                {
                    resultList.Add(new List<object>() { item, string.Format(C.R("InvInfoService_000369"), item.SERIAL_NO) });
                }
                return resultList;
            }
            // 判断是否有重复的序列号出现
            var dbSerialList = invMoveSerialDetailRepository.GetByQuery(q => q.MOVE_ID.Equals(id) && serialNoList.Contains(q.SERIAL_NO));
            if (dbSerialList.Any())
            {
                //如果有已经导入的序列号，先取出来
                var existSerialNo = dbSerialList.Select(q => q.SERIAL_NO).ToList();
                // Reports every imported row whose serial is already on the move, whichever SKU it
                // carries.
                foreach (var item in invMoveSerialDetailList.Where(q => existSerialNo.Contains(q.SERIAL_NO)))
                {
                    resultList.Add(new List<object>() { item, string.Format(C.R("InvInfoService_000369"), item.SERIAL_NO) });
                }
                return resultList;
            }
            // Only rows that passed every check above reach the save.
            SaveInvMoveInfo(serialList, "N", null);
            #endregion

            // Reaching this point the list is still empty, which the caller reads as success.
            return resultList;
        }
    }
}
