/*
 * Pairs a title with a message text, both set by the constructor and still settable afterwards.
 */
namespace BlueTooth1.Model
{
    public class MessageClass
    {
        public string Title { set; get; }
        public string Message { set; get; }
        public MessageClass(string title, string message)
        {
            this.Title = title;
            this.Message = message;
        }
    }
}
