/*
 * Records a stock move for picked shipping lines held in Data, which maps each pick detail to the
 * quantity to move toward the location given to Init. When the first line's location differs from
 * the target, inventory rows are built and the move is created and confirmed in one call through
 * the move confirm service. When the locations match, a confirmed move header, its status rows and
 * its move and move-pick detail rows are queued directly on the unit of work instead. Callers set
 * Data, the target location and optionally the target LPN and move type before Exceute, and MoveId
 * then holds the resulting move number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class InvMovePickAdditionalProcess : IPickAdditionProcess
    {
        IInvMoveConfirmService invMoveService;
        /// <summary>
        /// InvMove uses this for each pick line: Register selects the line's lot, then GetLot
        /// returns that lot's attributes or null.
        /// </summary>
        CacheLotData lotData;

        public InvMovePickAdditionalProcess(IInvMoveConfirmService invMoveService, CacheLotData lotData, IWmsWorkContext unity)
        {
            this.invMoveService = invMoveService;
            this.lotData = lotData;
            this._unity = unity;
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// InvMove sets this from the confirm service, or CreateOrder sets it from the number
        /// generator; every status and detail row on the same-location path copies it.
        /// </summary>
        public string MoveId { get; private set; }

        /// <summary>
        /// Each key is a pick line and its value is the quantity to move. Both move paths build
        /// their rows from this map, not from the list passed to Exceute.
        /// </summary>
        public Dictionary<shipping_pick_detail,decimal> Data   { get; set; }

        /// <summary>
        /// This stays null unless SetMoveType has run, and InvMove then falls back to CancelPicked.
        /// CreateOrder writes CancelPicked whatever this holds.
        /// </summary>
        public string MoveType { get; private set; }

        string toLpnId;
        protected string toLoc;
        /// <summary>
        /// Records which path the last Exceute(list) call took: true for a move through the
        /// service, false for the same-location rows.
        /// </summary>
        protected  bool isCartonMove = true;
        public void Init(string toLoc)
        {
            this.toLoc = toLoc;
        }

        public virtual void Exceute()
        {
            InvMove(Data.Keys.ToList());
        }

        public virtual void Exceute(List<shipping_pick_detail> data)
        {
            // Only the first line's LOC is compared, and without regard to case. For example, LOC
            // A-01 with toLoc a-01 takes the same-location branch.
            if (!data.FirstOrDefault().LOC.Equals(toLoc,StringComparison.OrdinalIgnoreCase))
            {
                InvMove(data);
                isCartonMove = true;
            }
            else
            {
                //移入的库位和移出的库位在相同库位时需要转换为特定的移动方式
                SameLocInvMove(data);
                isCartonMove = false;
            }
        }

        public void SetToLpnId(string toLpnId)
        {
            this.toLpnId = toLpnId;
        }

        public void InvMove(List<shipping_pick_detail> data)
        {
            // An empty list writes nothing and leaves MoveId unchanged.
            if (data.Count == 0)
            {
                return;
            }

            // This check runs before any row is built, so a single line already at the target
            // location, or already bound for it, aborts the whole move.
            CheckLocSame(data);
            
            InvMoveDTO invMoveDTO = new InvMoveDTO()
            {
                ownerid = data.First().OWNER_ID,
                moveModeSc="OrderMove",
                moveTypeSc=this.MoveType ?? "CancelPicked",
                externalMoveId2 = data.First().SHIPPING_ORDER_ID,
            };

            // Inventory rows come from every entry in Data. Each row carries its mapped quantity
            // as both its stock quantity and its available quantity.
            List<vinventory> invs = Data.Select(n =>
            {
                vinventory vinv = new vinventory()
                {
                    OWNER_ID = n.Key.OWNER_ID,
                    SKU_ID = n.Key.SKU_ID,
                    SKU_NAME = n.Key.SKU_NAME,
                    INV_QTY = n.Value,
                    AVAILABLE_QTY = n.Value,
                    LOT = n.Key.LOT,
                    LOC = n.Key.LOC,
                    LPN_ID = n.Key.LPN_ID,
                    CASE_ID = n.Key.CASE_ID,
                };
                lotData.Register(n.Key.LOT);
                lot_attribute lot = lotData.GetLot();
                if (lot != null)
                {
                    vinv.Extend(lot);
                }
                return vinv;
            }
            ).ToList();
            // The destination is toLoc together with whatever LPN SetToLpnId stored. The two items
            // of the returned tuple are handed on to CreateAndOneClickConfirm.
            var t=invMoveService.GenerateByInvs(invMoveDTO,
                invs,
                new InvKey() { LOC = toLoc, LPN_ID = this.toLpnId }, null, null);

            invMoveService.SetInvMoveInvs(invs);

            // The move number returned by the service becomes MoveId.
            MoveId = invMoveService.CreateAndOneClickConfirm(t.Item1, t.Item2);
        }

        void SameLocInvMove(List<shipping_pick_detail> data)
        {
            // The order of these calls matters: CreateOrder assigns MoveId, which the status rows
            // and detail rows then copy.
            CreateOrder();
            CreateProcessStatus();
            CreateOrderDetails();
        }

        DateTime _nowDt;
        /// <summary>Fills the audit fields of a new row from the work context.</summary>
        private void AutoFillModelData<T>(T oraModel) => CommonMethod.AutoFillModelData(oraModel, _unity);

        /// <summary>
        /// The value is cached on first read, so the header, status and detail rows of one move
        /// share a single timestamp.
        /// </summary>
        DateTime NowDt
        {
            get
            {
                if (_nowDt == default)
                {
                    _nowDt = DateTime.Now;
                }

                return _nowDt;
            }
        }
        void CreateOrder()
        {
            // The move number is drawn from the INV_MOVE sequence of the current warehouse.
            MoveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE",CommonMethod.GetWh(_unity));
            // The move total and the confirm total are both the sum of Data's quantities; for
            // example, quantities 3 and 2 give 5. The header is stored already confirmed.
            decimal totalQty = this.Data.Sum(x => x.Value);
            inv_move order = new inv_move()
            {
                MOVE_ID = MoveId,
                OWNER_ID = this.Data.First().Key.OWNER_ID,
                MOVE_MODE_SC = "OrderMove",
                MOVE_TYPE_SC = "CancelPicked",
                EXTERNAL_MOVE_ID2 = this.Data.First().Key.SHIPPING_ORDER_ID,

                MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                TOTAL_MOVE_QTY = totalQty,
                TOTAL_CONFIRM_QTY = totalQty,

                MOVE_CONFIRM_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID,
                MOVE_CONFIRM_DATE = this.NowDt,
                MOVE_DATE = this.NowDt,
                IS_BILLING = "N",
            };

            this.AutoFillModelData(order);
            _unitOfWorkWrap.Insert(order);
        }

        void CreateProcessStatus()
        {
            var status = new List<inv_move_status>();
            var fieldInfos = typeof(InvMoveStatus).GetFields();
            var sysCode = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.INV_MOVE_STATUS, this._unity);
            // Sequence numbers step by ten, so the first kept status gets 10 and the second gets
            // 20.
            decimal seqNo = 10;
            foreach (var fieldInfo in fieldInfos)
            {
                // Fields whose names contain Part are skipped. Every other public field of
                // InvMoveStatus yields one status row, with its code and Chinese description taken
                // from the INV_MOVE_STATUS system codes.
                if (fieldInfo.Name.Contains("Part"))
                {
                    continue;
                }

                var sysCodeDetail = sysCode.GetDetail(fieldInfo.GetValue(fieldInfo).ToString());
                inv_move_status s = new inv_move_status()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    ORDER_ID = MoveId,
                    SEQ_NO = seqNo,
                    STATUS = int.Parse(sysCodeDetail.SYS_CODE),
                    STATUS_NAME = sysCodeDetail.SYS_CODE_DESCR_CH,
                };
                // The Closed step gets no executor and no times. Every other step is stamped with
                // the current user and NowDt.
                if (s.STATUS != InvMoveStatus.Closed)
                {
                    s.EXECUTE_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                    s.EXECUTE_E_DATE = s.EXECUTE_B_DATE = this.NowDt;
                }
                this.AutoFillModelData(s);
                status.Add(s);
                seqNo += 10;
            }

            _unitOfWorkWrap.Insert(status);
        }

        void CreateOrderDetails()
        {
            var details = new List<inv_move_detail>();
            var pickeDetails = new List<inv_move_pick_detail>();
            decimal lineIndex = 1;
            // Every detail's TO_ columns share one target: toLoc with the LPN and case of Data's
            // first entry.
            var toInvKey = new InvKey()
            {
                LOC = toLoc,
                LPN_ID = this.Data.First().Key.LPN_ID,
                CASE_ID = this.Data.First().Key.CASE_ID,
            };
            foreach (var item in this.Data)
            {
                inv_move_detail detail = new inv_move_detail();
                // Source columns are copied from the pick line first, and then the target key
                // fills the columns prefixed with TO_.
                detail.Extend(item.Key);
                detail.Extend(toInvKey, "TO_");
                detail.MOVE_ID = MoveId;
                // Line ids start at 1 and follow the order in which Data is enumerated.
                detail.LINE_ID = lineIndex++;
                detail.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                // The allocated, move and confirm quantities all equal the mapped quantity.
                detail.MOVE_ALLOCATED_QTY = detail.MOVE_QTY = detail.MOVE_CONFIRM_QTY = item.Value;
                this.AutoFillModelData(detail);
                details.Add(detail);
                // Each detail is also mapped into a matching move-pick detail row, and both lists
                // are inserted after the loop.
                var pickDetail = WmsAutoMapper.Mapper.Map<inv_move_detail, inv_move_pick_detail>(detail, new inv_move_pick_detail());
                pickeDetails.Add(pickDetail);
            }
            _unitOfWorkWrap.Insert(details);
            _unitOfWorkWrap.Insert(pickeDetails);
        }

        public virtual void CheckLocSame(List<shipping_pick_detail> data)
        {
            // This comparison is exact and case-sensitive, unlike the check in Exceute(list),
            // which ignores case.
            if (data.Any(n => n.LOC == toLoc || n.TO_LOC == toLoc))
            {
                throw new BusinessException(string.Format(C.R("Outbound_001243")));
            }
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
            
        }

        private IWmsWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            Data = processData;
        }

        public void SetMoveType(string moveType)
        {
            MoveType = moveType;
        }
    }

}
