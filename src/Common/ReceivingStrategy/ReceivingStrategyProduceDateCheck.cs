/*
 * Rejects a receipt when a line's production date is later than its receipt date, and only when a
 * rule is configured.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using System;
using System.Linq;
using ReceivingStrategyEnum = SCM.WMS7.DTO.Enum.ReceivingStrategy;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyProduceDateCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategyProduceDateCheck(IWmsWorkContext unity) : base(unity)
        {
            this.crudRepository = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase crudRepository;

        public override ReceivingStrategyEnum Strategy => ReceivingStrategyEnum.ProduceDateCheck;

        public override void Check()
        {
            if (Rule != null)
            {
                foreach (var data in Data.Where(s => !string.IsNullOrEmpty(s.PRODUCE_DATE.ToString())).ToList())
                {
                    // Equal dates pass; only a production date strictly after the receipt date
                    // throws, and the first such line stops the check.
                    if (data.PRODUCE_DATE > data.RECEIPT_DATE)
                    {
                        // The receipt ID and line ID are joined with no separator to identify the
                        // offending line.
                        throw new BusinessException(string.Format("录入的生产日期需小于等于实收日期{0}", data.RECEIPT_ID + data.RECEIPT_LINE_ID));
                    }
                }
            }
        }
    }
}
