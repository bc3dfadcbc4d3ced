namespace SCM.WMS7.DTO.Enum
{
    public enum SkuReplenishmenLevel
    {
        Pick,
        PieceLevel,
        CasePieceLevel,
        CaseLevel,
        WholeLevel,
        Lpn,
        LofPcOrCase,
        CaseInPalletLoc,
        PalletLoc,
        Box2Bottle,
        Pallet,
        Carton,
        Split,
        AnyBegin,
        AnyMixed,
        Mixed,
        CASE,
        COLLECT,
        PALLET,
        PalletCase,
        Case,
        Sku,
    }
}
