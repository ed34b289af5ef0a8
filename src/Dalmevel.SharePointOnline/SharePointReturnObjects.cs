/*
 * Holds the constants that the exception context provider matches against: HTTP status text, a
 * server error type name and numeric SharePoint server error codes. It also holds item
 * property-name strings.
 */
namespace Dalmevel.SharePointOnline
{
    public static class SharePointErrorCodeConstants
    {
        /// <summary>
        /// These are kept as strings because the WebException overload matches them with Contains
        /// against the exception message rather than against a numeric status.
        /// </summary>
        public const string WebExceptionBadRequest = "400";
        public const string WebExceptionForbidden = "403";
        public const string WebExceptionNotFound = "404";
        public const string WebExceptionBadGateway = "502";

        public const string PathTooLongServerErrorTypeName = "System.IO.PathTooLongException";

        /// <summary>
        /// Compared with ServerException.ServerErrorCode in the provider's switch.
        /// </summary>
        public const int ServerExceptionInvalidFile = -2147221018;
        public const int ServerExceptionListOrFieldDoesntExist = -2147024809;
        public const int ServerExceptionCantCreateFolder = -2130247165;
        public const int ServerExceptionViewThresholdExceeded = -2147024860;
        public const int ServerExceptionFileAlreadyExists = -2130575257;
    }

    public static class SharePointItemPropertyNames
    {
        public const string ListId = "listId";
        public const string Id = "Id";
    }
}
