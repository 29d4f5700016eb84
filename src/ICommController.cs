namespace Syrorel.Net.CommControllers
{
    using System;

    /// <summary>
    /// Interface that all communication channels need to implement.
    /// </summary>
    public interface ICommController
    {
        /// <summary>
        /// Method to Write
        /// </summary>
        /// <param name="str"></param>
        void Write(string str);

        /// <summary>
        /// Event handler for message received
        /// </summary>
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
    }
}
