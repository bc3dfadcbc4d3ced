namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Replenishment levels of a SKU's replenishment setting (sku_replenishment.REPLENISHMEN_LEVEL, text,
    /// compared with Ordinal().ToDigit()/OrdinalCode()). The level is a pack level: an empty level is stored
    /// as "1" (Sku; "补货级别为空时默认为1"), a case or pallet level selects its own pack detail
    /// (GetPackDetail(level)), a pallet level replenishes in unit "4" and is compared with that unit, a
    /// "4" level is replenished by the pallet before the CASE level. So the piece levels are 1, the case
    /// levels 3 and the pallet levels 4; the other levels have no code shown and take values of their own.
    /// </summary>
    public enum SkuReplenishmenLevel
    {
        Sku = 1,
        Pick = 1,
        PieceLevel = 1,
        Case = 3,
        CASE = 3,
        CaseLevel = 3,
        Pallet = 4,
        PALLET = 4,
        CasePieceLevel = 11,
        WholeLevel = 12,
        Lpn = 13,
        LofPcOrCase = 14,
        CaseInPalletLoc = 15,
        PalletLoc = 16,
        Box2Bottle = 17,
        Carton = 18,
        Split = 19,
        AnyBegin = 20,
        AnyMixed = 21,
        Mixed = 22,
        COLLECT = 23,
        PalletCase = 24,
        LpnBarcode = 25,
        LpnName = 26,
    }
}
