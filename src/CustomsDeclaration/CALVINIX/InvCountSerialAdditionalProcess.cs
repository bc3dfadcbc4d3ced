/*
 * Writes serial-number rows for a stocktake of one LPN by comparing scanned serials with stored
 * serial inventory. Init must run before Exceute: it stores the request and the computed
 * count-detail rows, and it rejects a non-positive count quantity and duplicate scanned serials.
 * Exceute puts count details, scanned serials and stored serials into groups, using a key built
 * from the count rule's tracked fields. For each group, the summed DIFF_QTY decides whether to
 * record only the existing serials, add overage serials or mark shortage serials. Rows are
 * numbered from a sequence service and passed to the shared unit-of-work wrapper's Insert.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.Infrastructure;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomsDeclaration.CALVINIX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CALVINIX
{
    public class InvCountSerialAdditionalProcess : ICommandProcessor
    {
        /// <summary>
        /// 当前工作map
        /// </summary>
        private IWmsWorkContext _unity;

        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = null;

        /// <summary>
        /// Set by Init and read by Exceute, so calling Exceute without Init would leave these
        /// unset.
        /// </summary>
        private InvCountSerialDTO dto;
        private List<inv_count_detail> nowSaveDetails;// 当前需要保存的明细

        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvCountSerialAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this.repo = repo;
            // All three helpers come from the work context, which is the same context later passed
            // to the ID generator.
            this.nextNumGenService = unity.Resolve<NextNumGenService>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this._unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        private NextNumGenService nextNumGenService;//流水号生成服务
        CacheOwnerInfo ownerInfo;//货主缓存服务
        public void Init(InvCountSerialDTO dto, List<inv_count_detail> nowSaveDetails)
        {
            this.dto = dto;

            CheckCountQty(dto.CountQty);
            if (dto.SerialDtos != null)
                CheckSerialNoDuplicate(dto.SerialDtos);
            // Assigned only after both checks pass, so a failed Init leaves dto set but this field
            // unchanged.
            this.nowSaveDetails = nowSaveDetails; //计算后行数据
        }
        /// <summary>
        /// 检查盘点数
        /// </summary>
        /// <param name="countQty"></param>
        private void CheckCountQty(decimal countQty)
        {
            if (countQty <= 0)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("盘点数量必须大于0")));
            }
        }

        /// <summary>
        /// 检查序列号是否重复
        /// </summary>
        /// <param name="serialDtos"></param>
        private void CheckSerialNoDuplicate(List<InvSerialEditDTO> serialDtos)
        {
            // For example, scanned A, B, A gives ["A"], and the message then lists "A".
            List<string> serialNos = serialDtos.Select(p => p.SERIAL_NO) //1取序列号
                .GroupBy(n => n)//2分组
                .Where(n => n.Count() > 1)//3有重复数量大于1
                .Select(n => n.Key).ToList();//4获取重复的key
            if (serialNos.Count > 0)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("序列号[{0}]重复"), serialNos.Plain(separator: ",")));
            }
        }

        public void Exceute()
        {
            // Each overage serial created below gets this pack quantity of 1.
            int second_unit_packqty = 1;//统一辅助包装单位数量
            LogEx.LogInfo("Exceute:" + JsonConvert.SerializeObject(Mapper.Map<List<inv_count_detail>, List<InvCountDetailEditDTO>>(nowSaveDetails)));
            // Empty details or no scanned serials end the call with nothing written, although the
            // log line above still runs.
            if (nowSaveDetails == null || !nowSaveDetails.Any())
            {
                return;
            }
            if (dto.SerialDtos == null || !dto.SerialDtos.Any())
            {
                return;
            }
            // These are all serials stored on the counted LPN, and they form the pool for
            // shortages.
            List<inv_serial> inv_serials = repo.GetByQuery<inv_serial>(p => p.LPN_ID == dto.LPN_ID);
            List<string> serialNos = dto.SerialDtos.Select(s => s.SERIAL_NO).Distinct().ToList();
            // These are the stored records of the scanned numbers, whatever LPN holds them, and
            // they are the scanned serials already known to inventory.
            List<inv_serial> details = repo.GetByQuery<inv_serial>(p => serialNos.Contains(p.SERIAL_NO));//当前扫描的序列号库存
            // Scanned serials that are not yet in inventory are not checked here.
            CheckSerialNumberMatch(dto, details);//检查序列号是否匹配
            List<string> lotAttrFields = GetLotAttrFieldsByRule(dto);//获取批次属性字段规则
            // The same key function and field list are used for all four groupings, so one key
            // names the same group in each dictionary.
            Dictionary<string, List<InvSerialEditDTO>> snsUIGroupByLotAttrs = dto.SerialDtos.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());//按照规则分组
            Dictionary<string, List<inv_serial>> snsGenerated = details.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());//按规则分组后序列号
            Dictionary<string, List<inv_serial>> snsOrgi = inv_serials.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var countDetail in nowSaveDetails.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList()))
            {
                // Sum over nullable decimals skips nulls and gives 0 when all values are null, so
                // such a group is treated as having no difference.
                decimal? diffQty = countDetail.Value.Sum(s => s.DIFF_QTY);
                //取得序列号集合
                List<inv_serial> sns = snsGenerated.ContainsKey(countDetail.Key) ? snsGenerated[countDetail.Key] : new List<inv_serial>();
                // With no difference, only the known scanned serials are recorded, with IS_DIFF
                // and IS_ADD both "N".
                if (diffQty == 0)
                {
                    CreateInvSerial(dto.InvCountId, sns, dto.InvCountDetailType);//保存历史序列号
                }
                else
                {
                    // Scanned numbers already in inventory; they are excluded as new overage and
                    // kept out of the shortage pool.
                    List<string> existsNos = sns.Select(s => s.SERIAL_NO).Distinct().ToList();
                    if (diffQty > 0)//盘盈
                    {
                        // New serials are the group's scanned ones not found in stock. For
                        // example, diffQty 2 with scanned A, B, C and A in stock gives B, C, so
                        // the count matches.
                        List<InvSerialEditDTO> diffInvSns = (snsUIGroupByLotAttrs.ContainsKey(countDetail.Key) ? snsUIGroupByLotAttrs[countDetail.Key] : new List<InvSerialEditDTO>())
                            .Where(p => !existsNos.Contains(p.SERIAL_NO)).ToList();
                        // CheckQty throws when its first argument is true, so any mismatch between
                        // the overage quantity and the number of new serials stops the whole run.
                        CheckQty(diffQty != diffInvSns.Count, $"{countDetail.Key}盘盈数量{diffQty}和序列号个数不相等{diffInvSns.Count}");
                        CreateInvSerial(dto.InvCountId, sns, dto.InvCountDetailType);//保存历史序列号
                        if (diffInvSns != null && diffInvSns.Any())//盘盈后实际最终的总库存序列号个数
                        {
                            List<inv_serial> afterInvSns = new List<inv_serial>();
                            foreach (var invSerial in diffInvSns)
                            {
                                inv_serial sdDo = new inv_serial();
                                sdDo.LPN_ID = dto.LPN_ID;
                                sdDo.SERIAL_NO = invSerial.SERIAL_NO;
                                sdDo.SERIAL_STATUS = 10;
                                sdDo.OWNER_ID = dto.ScanData.OWNER_ID;
                                sdDo.SKU_ID = dto.ScanData.SKU_ID;
                                sdDo.SKU_NAME = ownerInfo.GetSku(dto.ScanData.OWNER_ID, dto.ScanData.SKU_ID)?.SKU_NAME;
                                // LOC and PACK_QTY are assigned after Extend, so they keep the
                                // values set below whatever Extend copies.
                                sdDo.Extend(invSerial, "");
                                sdDo.LOC = "STAGE";//盘点新加的序列号，入库时统一放盘点暂存区,手持端前端逻辑需要，具体过账时不会使用
                                sdDo.PACK_QTY = second_unit_packqty;
                                afterInvSns.Add(sdDo);
                            }
                            CreateInvSerial(dto.InvCountId, afterInvSns, dto.InvCountDetailType, isDiff: "Y", isAdd: "Y");//保存当前序列号
                        }
                    }
                    else if (diffQty < 0)//盘亏
                    {
                        // Missing groups become an empty list so that CheckListExists receives the
                        // group's own message.
                        List<inv_serial> sesOfCurSku = snsOrgi.ContainsKey(countDetail.Key) ? snsOrgi[countDetail.Key] : new List<inv_serial>();
                        sesOfCurSku.CheckListExists(default(Tips), Quantum.FrameWorkCore.WebUI.C.R($"{countDetail.Key}没有序列号可盘亏，请检查!"));
                        // Candidates are serials on the LPN that were not scanned. For example,
                        // with diffQty -2, stock X, Y, Z and scanned X, the candidates are Y and
                        // Z.
                        List<inv_serial> diffInvSns = sesOfCurSku.Where(p => !existsNos.Contains(p.SERIAL_NO)).ToList();
                        // The negative difference becomes a positive count; a null value would
                        // give 0.
                        decimal num = Math.Abs(diffQty ?? 0);
                        // Throws when fewer unscanned serials remain than the shortage requires,
                        // such as 2 candidates for a shortage of 3.
                        CheckQty(diffInvSns.Count < num, Quantum.FrameWorkCore.WebUI.C.R($"{countDetail.Key}库存序列号剩余数量{diffInvSns.Count}小于盘亏数量{num},请检查!"));
                        CreateInvSerial(dto.InvCountId, sns, dto.InvCountDetailType, isDiff: "N");//保存历史库存序列号
                        // The first num candidates are taken in query order, and the cast drops
                        // any fractional part of the quantity.
                        List<inv_serial> diffInvSnsReal = diffInvSns.Take((int)num).ToList();//需要盘亏的序列号对象
                        CreateInvSerial(dto.InvCountId, diffInvSnsReal, dto.InvCountDetailType, isDiff: "Y", isAdd: "N");
                    }
                }
            }
        }

        /// <summary>
        /// 获得批次属性字段
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        private List<string> GetLotAttrFieldsByRule(InvCountSerialDTO dto)
        {
            // The count header supplies the rule whose detail lines name the fields used for
            // grouping.
            inv_count invCount = repo.GetByID<inv_count>(dto.InvCountId);
            var query = repo.GetQueryableByQuery<inv_count_rule_detail>(n => n.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID);
            // FST counts use the first-count tracking flag; every other detail type uses the
            // recount flag.
            if (dto.InvCountDetailType == InvCountType.FST)
                query = query.Where(n => n.IS_FST_COUNT_TRACKING == "Y");
            else
                query = query.Where(n => n.IS_REC_COUNT_TRACKING == "Y");
            // An empty result means no rule fields are passed to the key generator.
            return query.Select(n => n.FIELD_ID).ToList();
        }

        /// <summary>
        /// 检查序列号对应LPN是否为当前盘点LPN
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="serialDetails"></param>
        private void CheckSerialNumberMatch(InvCountSerialDTO dto, List<inv_serial> serialDetails)
        {
            // When no scanned serial is in inventory there is no LPN to compare, and the method
            // returns.
            List<string> lpns = serialDetails.Select(p => p.LPN_ID).Distinct().ToList();
            if (lpns == null || !lpns.Any())
            {
                return;
            }
            // Scanned serials held on two or more LPNs are rejected before the comparison with the
            // counted LPN.
            if (lpns.Count > 1)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("扫描序列号LPN不唯一," + String.Join(",", lpns) + "请检查!"));
            }
            else if (lpns.First() != dto.LPN_ID)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("序列号LPN和盘点LPN" + dto.LPN_ID + "不一致,请检查!"));
            }
        }

        /// <summary>
        /// 检查盘亏盘盈数量
        /// </summary>
        /// <param name="isOk"></param>
        /// <param name="msg"></param>
        private void CheckQty(bool isOk, string msg)
        {
            // A true value means the check failed.
            if (isOk)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(msg + ",请检查!"));
            }
        }

        /// <summary>
        /// 生成库存序列号
        /// </summary>
        /// <param name="isDiff">是否盘差数据</param>
        private void CreateInvSerial(string invcountId, List<inv_serial> invSerials, string invCountDetailType, string isDiff = "N", string isAdd = "N")
        {
            // Returning early here means no IDs are drawn from the sequence for an empty list.
            if (invSerials == null || !invSerials.Any())
            {
                return;
            }
            // Each stored or new serial is mapped to a count-serial row, and the stamping below
            // fills the count-specific fields.
            List<inv_count_serial> serials = AutoMapperTool.Map<List<inv_serial>, List<inv_count_serial>>(invSerials);
            var baseService = new BaseService();
            // One batch of IDs is requested for the whole list, and idx assigns them in list
            // order.
            List<string> ids = GenerateIds(serials.Count);
            var idx = 0;

            foreach (var serial in serials)
            {
                serial.INVCOUNT_ID = invcountId;
                serial.INVCOUNT_SERIAL_ID = ids[idx++];
                serial.INVCOUNT_STATUS_SC = InvCountStatus.New;
                serial.INVCOUNT_DETAIL_TYPE = invCountDetailType;
                serial.IS_ADD = isAdd;
                serial.IS_DIFF = isDiff;
                serial.IS_WITHOUT_OVERAGE = "N";
                // Runs after the count fields are set on each row.
                baseService.AutoFillModelData(serial);
            }
            // All rows from this call are passed to the unit of work together.
            _unitofWorkWrap.Insert(serials);
        }

        /// <summary>
        /// 产品号生成
        /// </summary>
        /// <param name="idQty"></param>
        /// <returns></returns>
        private List<string> GenerateIds(int idQty)
        {
            // Sequence numbers come from the "INV_COUNT_SERIAL" series for the warehouse taken
            // from the work context.
            return nextNumGenService.GenNextNumStr("INV_COUNT_SERIAL", idQty, _unity, CommonMethod.GetWh(_unity));
        }
    }
}
