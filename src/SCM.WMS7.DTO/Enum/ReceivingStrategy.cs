namespace SCM.WMS7.DTO.Enum
{
    public enum ReceivingStrategy
    {
        AnalysisReceipedDateByMonth,
        AnalysisReceipedDateByWeek,
        Buyout,
        FactoryCheck,
        ExpireDateFloatDays,
        BusinessScopeValidation,
        LpnCaseMax,
        LpnExistCheck,
        LPNFloorCheck,
        LPNPackCheck,
        PriceControl,
        ReceivedQtyCheck,
        ShelfLifeCheck,
        SluggishDaysCheck,
        SKUSpecificProduceDateFloatDays,
        Unknown,
        ValidLpnSkuUniqueZone,
        ValidSkuProduceDate,
        ValidityShelfLife,
        WeightLotControll,
    }
}
