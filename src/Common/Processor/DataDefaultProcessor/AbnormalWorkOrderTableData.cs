/*
 * Registers the abnormal_work_order entity with the TableDataProvide base under the name
 * "abnormal_work_order", marked with the Primarykey parameter type. The Tables getter builds a new
 * one-entry dictionary on every read, so the base class gets a fresh map each time it asks.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class AbnormalWorkOrderTableData : TableDataProvide
    {
        public AbnormalWorkOrderTableData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }


        protected override Dictionary<string, TableParamter> Tables
        {
            get
            {
                return new Dictionary<string, TableParamter>()
                {
                    {
                        "abnormal_work_order",
                        new TableParamter
                        {
                            Table = typeof(abnormal_work_order),
                            ParamType = TableParamType.Primarykey
                        }
                    },
                };
            }
        }
    }
}
