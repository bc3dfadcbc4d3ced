/*
 * Creates one LPN detail record for a batch of sale-return receipt history rows. The record is
 * generated by CreateLpnProcess from the first row and that row's LPN_ID. It then gets the total
 * received quantity and status LpnDetailStatus.三方实收, and is saved through ILpnDetailService.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class SaleReturnReceivingAddtionalProcess : IDataProcessor<receipt_detail_history>
    {
        #region 字段属性

        private ILpnDetailService lpnDetailService;

        private CreateLpnProcess createLpnProcess;

        public SaleReturnReceivingAddtionalProcess(IWmsWorkContext unity)
        {
            this.lpnDetailService = unity.Resolve<ILpnDetailService>();
            this.createLpnProcess = unity.Resolve<CreateLpnProcess>();
        }

        #endregion

        #region 处理点实现


        public void Exceute(List<receipt_detail_history> data)
        {
            CreateLpnDetail(data);
        }

        private void CreateLpnDetail(List<receipt_detail_history> rdhs)
        {
            // First throws on an empty list; other rows add only their quantity, not their LPN or
            // item data.
            var firstRdh = rdhs.First();
            LpnDetailEditDTO lpnDetail = createLpnProcess.GenrateLpnDetail(firstRdh, firstRdh.LPN_ID);
            // Sum skips null quantities, so rows with 2, null and 3 give 5.
            lpnDetail.QTY = rdhs.Sum(x => x.RECEIVED_QTY).Value;
            lpnDetail.STATUS = LpnDetailStatus.三方实收.Ordinal();
            lpnDetailService.Create(lpnDetail);
        }

        #endregion

    }
}
