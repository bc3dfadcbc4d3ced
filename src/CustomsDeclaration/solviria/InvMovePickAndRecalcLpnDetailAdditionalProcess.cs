/*
 * Extends the inventory-move pick step so that, when whole cartons are moved, the picked quantity
 * is put onto a newly numbered LPN. Callers call Init(toLoc, pickedQty) before Exceute. Exceute
 * first runs the base move for the pick rows. When isCartonMove, inherited from the base class, is
 * true, it prepares the LPN detail service from the first row's TO_LPN_ID. It then generates one
 * LPN_ID number, moves pickedQty into it through the CreateLpnProcess, and passes that number to
 * SetToLpnId.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class InvMovePickAndRecalcLpnDetailAdditionalProcess : InvMovePickAdditionalProcess
    {
        private LpnDetailTypeService lpnDetailTypeService;
        private CreateLpnProcess createLpnProcess;
        private IWmsWorkContext unity;
        /// <summary>
        /// 拣货数量; 写入LPN_DETAIL的时候需要用到
        /// </summary>
        private decimal pickedQty;

        public InvMovePickAndRecalcLpnDetailAdditionalProcess(
            IWmsWorkContext unity,
            CreateLpnProcess createLpnProcess,
            IInvMoveConfirmService invMoveService,
            CacheLotData lotData,
            LpnDetailTypeService lpnDetailTypeService
        ) : base(invMoveService, lotData, unity)
        {
            this.unity = unity;
            this.createLpnProcess = createLpnProcess;
            this.lpnDetailTypeService = lpnDetailTypeService;
        }

        /// <summary>
        /// Sets the target location through the base Init and stores the quantity to move onto the
        /// new LPN. If this overload is not called, pickedQty stays 0.
        /// </summary>
        public void Init(string toLoc, decimal pickedQty)
        {
            Init(toLoc);
            this.pickedQty = pickedQty;
        }

        public override void Exceute(List<shipping_pick_detail> data)
        {
            // An empty batch returns before the base move runs, so no LPN number is used up.
            if (data.Count == 0)
            {
                return;
            }
            //捡整箱，重新生成lpn
            base.Exceute(data);
            //生成Lpn
            if (isCartonMove)
            {
                //目前所有的拣货来源都是按照同一个LPN来的
                var first = data.First();
                // The source LPN comes from the first row only, so rows with other TO_LPN_ID
                // values are not looked at here.
                lpnDetailTypeService.Init(null, first.TO_LPN_ID, 20);
                var lpnNum = GenerateToLpnId();
                // The move happens before SetToLpnId, so the new number is recorded only after the
                // quantity has been moved.
                lpnDetailTypeService.Move(createLpnProcess, lpnNum, pickedQty);
                SetToLpnId(lpnNum);
            }
        }
        private void CheckLpnGenerateSucceed(List<string> lpnNums)
        {
            // Anything other than exactly one generated number, including none, throws.
            if (lpnNums.Count != 1)
            {
                throw new BusinessException(C.R("InboundInfoService_000234"));
            }
        }

        /// <summary>
        /// One new pallet number for the moved cartons.
        /// </summary>
        private string GenerateToLpnId()
        {
            // Asks the number generator for a single LPN_ID value. Unlike the receiving code, no
            // warehouse argument is passed.
            var lpnNums = unity.Resolve<SCM.WMS7.Service.NextNumGenService>().GenNextNumStr("LPN_ID", 1, unity);
            CheckLpnGenerateSucceed(lpnNums);
            return lpnNums.First();
        }
    }
}
