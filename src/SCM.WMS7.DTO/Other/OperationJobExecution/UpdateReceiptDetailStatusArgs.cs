namespace SCM.WMS7.DTO.Other.OperationJobExecution
{
    public class UpdateReceiptDetailStatusArgs
    {
    }
}
