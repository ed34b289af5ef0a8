using Dalmevel.DataModel.Data;

namespace Dalmevel.SharePointOnline
{
    using System;
    using System.Runtime.Serialization;
    using Exceptions;

    /// <summary>
    /// A data access exception for when the SharePoint Online refresh token is invalid.
    /// </summary>
    /// <remarks>
    /// This class and its members should be serializable.
    /// </remarks>
    [ErrorCode(2, 42, 11, 4)]
    public class SharePointOnlineRefreshTokenInvalidException : DataAccessException
    {
        /// <summary>
        /// Each error raised through this type is tagged with error code (2, 42, 11, 4) by the
        /// attribute above.
        /// </summary>
        public SharePointOnlineRefreshTokenInvalidException()
            : base()
        {
        }

        public SharePointOnlineRefreshTokenInvalidException(string message)
            : base(message)
        {
        }

        public SharePointOnlineRefreshTokenInvalidException(string message, int errorCode)
            : base(message, errorCode)
        {
        }

        public SharePointOnlineRefreshTokenInvalidException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor is needed to rebuild the exception when it is deserialized.
        /// </summary>
        protected SharePointOnlineRefreshTokenInvalidException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
