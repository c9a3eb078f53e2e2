using System;

namespace RenvaLio
{
    /// <summary>
    /// A notification from the display that may acknowledge a set command
    /// </summary>
    internal class MessageResponse : EventArgs
    {
        public AckFunctions AckFunction { get; set; }
        public string ResponseMessage { get; set; }
    }
}
