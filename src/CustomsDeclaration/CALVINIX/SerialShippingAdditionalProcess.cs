/*
 * Picks and ships a given set of serial numbers against a list of shipping pick details, as an
 * add-on step of picking. Init stores the serial list, and Exceute then checks the serials against
 * the SKU. It matches serials to pick details by a key built from the lot template fields that are
 * active, RF-visible and contain SKU_PROPERTY, and turns each match into an OutboundSerialDetail.
 * The single SerialServiceNew field does the work in two stages. It is initialised, given the
 * allocation and told to Pick, then initialised again, given history rows and the serial list, and
 * told to run Shipping.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility.Assert;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache.PlasticBag;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DocumentNoRule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Cartonization;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SerialNo;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Online.Automation;
using SCM.WMS7.Service.Online.MergeSplitPick;
using SCM.WMS7.Service.Online.OwnerHandler;
using SCM.WMS7.Service.Online.TaskExecute;
using SCM.WMS7.Service.Online.TaskExecute.BaseTask;
using SCM.WMS7.Service.TraceMonitor.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.Cache.CacheCustomFieldData;

namespace SCM.WMS7.Service.CustomsDeclaration.CALVINIX
{
    public class SerialShippingAdditionalProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private IWmsWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>
        /// One instance serves both the pick stage and the shipping stage of a call, and each stage
        /// begins with its own Init.
        /// </summary>
        SerialServiceNew serialServiceNew = new SerialServiceNew();

        private List<string> serialNos;

        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SerialShippingAdditionalProcess(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._unitofWorkWrap = unitofWorkWrap;
            this.repo = repo;
        }
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }


        /// <summary>
        /// Sets the serials that Exceute works on; if the list is null or empty, Exceute returns at
        /// once.
        /// </summary>
        public void Init(List<string> serialNos)
        {
            this.serialNos = serialNos;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            if (this.serialNos == null || !this.serialNos.Any())
            {
                return;
            }

            //获取货主和货品
            var ownerId = data.First().OWNER_ID;
            // Owner and SKU are read from the first detail only, so all details are treated as one
            // owner and SKU. An empty data list makes First throw once serials are set.
            var skuId = data.First().SKU_ID;


            //序列号校验
            serialServiceNew.Init(ownerId, skuId, ownerId);
            // The serials are checked against the SKU before any allocation is made.
            serialServiceNew.CheckHasSerialNo(skuId, this.serialNos);

            // These lot template fields form the grouping key for both the serial rows and the
            // pick details, so the two sides match only when every such field value agrees.
            var lotAttrFields = CommonMethod.GetLotTemplateFields(_unity,ownerId,skuId, new QueryModel()
            {
                 Items = new List<ConditionItem>()
                 {
                       new ConditionItem(){Field="IS_ACTIVE",Method=QueryMethod.EQUAL,Value="Y"},
                       new ConditionItem(){Field="LOT_ATTR_RF_VISIBLE",Method=QueryMethod.EQUAL,Value="Y"},
                       new ConditionItem(){Field="LOT_ATTR_FIELD",Method=QueryMethod.CONTAINS,Value=new string[]{ "SKU_PROPERTY" } }
                 },
            });

            //根据提供的序列号获取序列号信息
            var json = repo.GetByQuery<inv_serial>(p => this.serialNos.Contains(p.SERIAL_NO), true)
                .GroupBy(g => CommonMethod.GenerateUniqueKey<inv_serial>(g, lotAttrFields.ToArray()))
                .ToDictionary(k => k.Key, v => v.ToList());


            //基于批次获取批次属性
            var lotAttrService = _unity.Resolve<CacheLotData>();
            // The pick details do not carry lot attributes themselves. Each mapped DTO is filled
            // from the cached lot it names, so its key can be built from the same fields as the
            // inventory rows.
            var lots = data.Select(p => p.LOT).Distinct().ToList();
           
            lotAttrService.Init(lots);
            var pickDetailDto = WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(data);
            foreach (var item in pickDetailDto)
            {
                lotAttrService.Register(item.LOT);
                WmsAutoMapper.Mapper.Map(lotAttrService.GetLot(), item);
            }

            //根据库存条件分组
           var pickds= pickDetailDto
                .GroupBy(g => CommonMethod.GenerateUniqueKey<ShippingPickDetailQueryDTO>(g, lotAttrFields.ToArray()))
                .ToDictionary(k => k.Key, v => v.ToList());

           //去除已经扣除了的
           var serialDetails = new List<OutboundSerialDetail>();

            foreach (var pickd in pickds)
            {
                // A pick group whose key has no serial rows stops the whole run with an error that
                // names the key.
                if(!json.ContainsKey(pickd.Key))
                {
                    throw new BusinessException(C.R($"拣货明细未匹配到序列号库存{pickd.Key},请检查!"));
                }
                //找到能被扣除的序列号库存
                var inv = json[pickd.Key];

                //排除已经扣除的序列号库存
                var serialNoIds = serialDetails.Select(p => p.SERIAL_NO).Distinct().ToList();
                // Serials already assigned to an earlier group are dropped, so no serial is
                // allocated twice.
                inv = inv.Where(p => !serialNoIds.Contains(p.SERIAL_NO)).ToList();

                //先检测数量合法性
                var qty = inv.Sum(p => p.PACK_QTY);
                var dics = pickd.Value.Sum(p => p.PICKED_QTY);
                // The remaining serial PACK_QTY total of the group must equal its total
                // PICKED_QTY. CheckMsg receives the mismatch flag and a message that names the
                // key.
                CommonMethod.CheckMsg(qty != dics, $"序列号批次不匹配{pickd.Key}");

                //给拣货明细赋序列号库存
                foreach (var sql in pickd.Value)
                {
                    var PICKED_QTY = sql.PICKED_QTY;
                    foreach (var i in inv)
                    {
                        OutboundSerialDetail serialDetail = new OutboundSerialDetail()
                        {
                            INV = i,
                            SHIPPING_ORDER_ID = sql.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = sql.ORDER_LINE_ID,
                            REFERENCE_GUID = sql.PICK_ID,
                            SERIAL_NO = i.SERIAL_NO,
                            PACK_QTY = i.PACK_QTY??0
                        };
                        // The remaining quantity of the line is reduced by each serial's PACK_QTY,
                        // and the loop stops at zero or less. If GetDecReduce subtracts, lines
                        // picking 2 and 1 over serials s1, s2 and s3 of PACK_QTY 1 work like this:
                        // the first line takes s1 and s2 (2, then 1, then 0, stop), and the second
                        // line takes s3.
                        PICKED_QTY = CommonMethod.GetDecReduce(PICKED_QTY, serialDetail.PACK_QTY);
                        //更新分配量
                        serialDetails.Add(serialDetail);
                        if (PICKED_QTY <= decimal.Zero)
                        {
                            break;
                        }
                    }
                    //排除已经扣除的序列号库存
                    var serialNos = serialDetails.Select(p => p.SERIAL_NO).ToList();
                    // This local serialNos, not the field, holds every serial assigned so far.
                    // Removing those serials lets the next pick line in the group start after the
                    // ones just used.
                    inv = inv.Where(p => !serialNos.Contains(p.SERIAL_NO)).ToList();
                }           
            }
            //执行拣货
            serialServiceNew.SetIsNotFilterSerialFrom(true);
            serialServiceNew.SetProcessData(serialDetails);
            serialServiceNew.Pick();

            //获取拣货记录
            var sphs = _unitofWorkWrap.GetByQuery<shipping_serial_detail_history>(p => this.serialNos.Contains(p.SERIAL_NO));

            //执行出库
            serialServiceNew.Init(ownerId, skuId,null);
            // Shipping runs after a fresh Init with a null third argument. It is given the history
            // rows read for these serials after Pick, and the serial list itself.
            serialServiceNew.SetProcessData(sphs);
            serialServiceNew.SetProcessData(this.serialNos);
            serialServiceNew.Shipping();
        }

        /// <summary>
        /// 设置拣货ID映射
        /// </summary>
        /// <param name="splitPickIds"></param>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }
    }
}
