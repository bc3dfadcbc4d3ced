/*
 * Holds one link of the drive-in pick chain. It pairs an order kind's executor with its detail
 * type, order and replacement figures.
 */
using SCM.WMS7.Service.VAS.DriveInLocMethod.Interface;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.VAS.DriveInLOC;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    public class ExecutePicks
    {
        public DriveInlocStruct ExecClass { get; set; }

        public Type type { get; set; }
        /// <summary>
        /// This is the run order. Execute assigns 0 to the caller's kind and later replaces it with
        /// a quantity ratio.
        /// </summary>
        public decimal SeqNo { get; set; }
        public List<OrderPickData> OrderPickQtys { get; set; }/*获取每组数据的批次最大的数量*/
        public string MinLotNo { get; set; }

        public bool IsNeedReplace { get; set; }

    }
}
