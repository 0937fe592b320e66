/*
 * Identifies an item by Id and its parent's Id.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class Query
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
    }
}
