/*
 * Pairs an id with an operation name; the empty constructor leaves both null, and the two-argument
 * constructor sets both.
 */
namespace SCM.WMS7.DTO.Other
{
    public class AttachmentValidationInfo
    {
        public AttachmentValidationInfo()
        {
        }

        public AttachmentValidationInfo(string id, string operation)
        {
            Id = id;
            Operation = operation;
        }


        public string Id { get; set; }
        public string Operation { get; set; }
    }
}
