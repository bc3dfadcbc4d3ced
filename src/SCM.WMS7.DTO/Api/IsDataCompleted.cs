namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// A paged row that can be marked as the filler row added when the data is complete but the
    /// page is short (GoSkipProcessor, IListExtensions.FillCompletedItem).
    /// </summary>
    public interface IsDataCompleted
    {
        bool IsCompleted { get; set; }
    }
}
