namespace SCM.WMS7.DTO.Other.InventoryOperation
{
    public static class DisassemblyOrderOperationDesc
    {
    }
}
