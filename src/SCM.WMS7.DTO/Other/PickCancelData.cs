namespace SCM.WMS7.DTO.Other
{
    /// <summary>The pick-cancel state of an order line action: whether the order's picks are cancelled.</summary>
    public class PickCancelData
    {
        public bool OrderCanceled { get; set; }
    }
}
