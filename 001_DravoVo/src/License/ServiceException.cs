/*
 * Carries a service error code alongside the exception message.
 */
using System;
namespace DravoVo.License
{
    public class ServiceException : Exception
    {
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public string ErrorCode { get; private set; }
        public ServiceException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
