namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC
{
    /// <summary>
    /// Pallet kind of a TELTETEC pallet, written to LPN_TYPE_SC as its ordinal code
    /// (the "LpnType" system code): a loose-certificate pallet or a whole-certificate pallet.
    /// </summary>
    public enum LpnType
    {
        散证,
        整证
    }
}
