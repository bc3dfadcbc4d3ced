namespace SCM.WMS7.DTO.RabbitMQ
{
    public class GenerateInvTransferDTO
    {
    }
}
