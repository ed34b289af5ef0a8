/*
 * Carries a data access failure with a numeric error code and an ExceptionContext of messages.
 * Constructors given no code take it from the ErrorCodeAttribute on the runtime type, or 0 without
 * one; only the message and errorCode constructor uses a passed code.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Dalmevel.Exceptions
{
    /// <summary>
    /// The exception that the product's data access code throws, with its error code and context.
    /// </summary>
    [Serializable]
    public class DataAccessException : Exception
    {
        public DataAccessException()
            : base()
        {
            ErrorCode = GetAttributeErrorCode();
        }

        public DataAccessException(string message)
            : base(message)
        {
            ErrorCode = GetAttributeErrorCode();
        }

        public DataAccessException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public DataAccessException(string message, Exception inner)
            : base(message, inner)
        {
            ErrorCode = GetAttributeErrorCode();
        }

        protected DataAccessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public int ErrorCode { get; set; }

        public ExceptionContext Context { get; } = new ExceptionContext();

        private int GetAttributeErrorCode()
        {
            // GetType() is the runtime type, so a subclass marked with ErrorCodeAttribute yields
            // its own packed code even when built through these base constructors.
            ErrorCodeAttribute attribute = GetType().GetCustomAttribute<ErrorCodeAttribute>();
            return attribute == null ? 0 : attribute.ErrorCode;
        }
    }
}
