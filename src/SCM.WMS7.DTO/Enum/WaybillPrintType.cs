namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names waybill print methods and outputs, among them web, cloud, PDF, plugin and attachment
    /// printing, plus NONE.
    /// </summary>
    public enum WaybillPrintType
    {
        CainiaoWebPrint,
        ATTACHMENT,
        Required,
        POST,
        PDF,
        JDWL,
        WaybillPrintDataJson,
        Single,
        CloudPrinting,
        NO_NEEDED_CLIENT,
        NONE,
        PLUGIN,
        SOFT,
        ExpressBillWillPrint,
    }
}
