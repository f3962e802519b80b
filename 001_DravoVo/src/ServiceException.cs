using System;

namespace DravoVo
{
    /// <summary>
    /// Holds an ErrorCode next to the message. The code can only be set through the constructor.
    /// </summary>
    public class ServiceException : Exception
    {
        /// <summary>
        /// Error code
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <param name="message">Error message</param>
        public ServiceException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
