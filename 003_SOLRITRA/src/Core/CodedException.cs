/*
 * Carries a machine-readable ErrorCode alongside the exception message so callers can report both.
 */
using System;

namespace SOLRITRA.Core
{
    public class CodedException : Exception
    {
        public string ErrorCode { get; private set; }

        public CodedException(string errorCode, string message) : base(message)
        {
            this.ErrorCode = errorCode;
        }
    }
}
