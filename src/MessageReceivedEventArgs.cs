/*
 * Carries the text of one received chunk to MessageReceived handlers; code outside the class and
 * its subclasses can only read Message, because the setter is protected.
 */
namespace Syrorel.Net.CommControllers
{
    /// <summary>
    /// MessageReceivedEventArgs Class
    /// </summary>
    public class MessageReceivedEventArgs : System.EventArgs
    {
        private string _message;
        public string Message
        {
            get { return this._message; }
            protected set { this._message = value; }
        }

        /// <summary>
        /// Leaves Message null.
        /// </summary>
        public MessageReceivedEventArgs() { }
        

        public MessageReceivedEventArgs(string message)
            : this()
        {
            this.Message = message;
        }
    }
}
