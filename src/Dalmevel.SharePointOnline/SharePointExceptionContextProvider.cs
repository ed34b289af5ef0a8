/*
 * Turns exceptions raised while talking to SharePoint into message keys and error codes on an
 * ExceptionContext, with one GetContextForException overload per exception type. Every overload
 * first rejects a null exception or a null context with ArgumentNullException. It then calls
 * AddToUserMessage, AddToAdminMessage and, in some cases, SetErrorCode on the context passed in.
 * Nothing is returned and the provider keeps no state of its own. Matching on server error codes,
 * error type names and HTTP status text uses the values in SharePointErrorCodeConstants. Only the
 * ArgumentException overload overrides the base provider, and it defers to the base before adding
 * its own messages.
 */
namespace Dalmevel.SharePointOnline
{
    using System;
    using DataModel.Constants;
    using Exceptions;
    using Exceptions.ExceptionTypes;
    using Microsoft.SharePoint.Client;
    using ServerException = Microsoft.SharePoint.Client.ServerException;
    using WebException = System.Net.WebException;

    /// <summary>
    /// This class will Build an ExceptionContext (displayed in a timeline)
    /// </summary>
    /// <remarks>
    /// This class and its members should be serializable.
    /// </remarks>
    [CLSCompliant(false)]
    public class SharePointExceptionContextProvider : ExceptionContextProvider
    {
        public virtual void GetContextForException(CredentialSetNotAvailableException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // Both keys go to a single AddToAdminMessage call, and no separate user message or
            // error code is set for this exception.
            exceptionContext.AddToAdminMessage(
                "ExceptionMessage_CredentialSetNotAvailable_User",
                "ExceptionMessage_CredentialSetNotAvailable_Admin");
        }

        public virtual void GetContextForException(CredentialNotFoundException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // Same shape as the credential-set case, but with the keys for a missing credential.
            exceptionContext.AddToAdminMessage(
                "ExceptionMessage_CredentialNotFound_User",
                "ExceptionMessage_CredentialNotFound_Admin");
        }
        //Microsoft Exceptions

        public virtual void GetContextForException(ServerException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // Known SharePoint error codes each pick a case that records its own mix of messages,
            // and only the invalid-file case sets an error code. Any other code falls to default,
            // which then checks the error type name instead.
            switch (exception.ServerErrorCode)
            {
                case SharePointErrorCodeConstants.ServerExceptionInvalidFile:
                    exceptionContext.AddToUserMessage("ExceptionMessage_ServerExceptionInvalidFile");
                    // The admin call also receives exception.Message, while the user call gets the
                    // key alone.
                    exceptionContext.AddToAdminMessage("ExceptionMessage_ServerExceptionInvalidFile", exception.Message);
                    exceptionContext.SetErrorCode(ErrorCodes.Generate(1, 19, 3, 2));
                    break;

                case SharePointErrorCodeConstants.ServerExceptionListOrFieldDoesntExist:
                    exceptionContext.AddToUserMessage("ExceptionMessage_ListOrFieldDoesntExist");
                    // Only a user message is added for this code, and the admin message and error
                    // code are left as they were.
                    break;

                case SharePointErrorCodeConstants.ServerExceptionCantCreateFolder:
                    exceptionContext.AddToAdminMessage(exception.Message, "ExceptionMessage_ServerExceptionFileAlreadyExistsWithDifferentCase");
                    exceptionContext.AddToUserMessage(exception.Message, "ExceptionMessage_ServerExceptionFileAlreadyExistsWithDifferentCase");
                    break;

                case SharePointErrorCodeConstants.ServerExceptionViewThresholdExceeded:
                    // Both the admin and the user message get the server text here, unlike in the
                    // invalid-file case.
                    exceptionContext.AddToAdminMessage("ExceptionMessage_ViewThresholdExceeded", exception.Message);
                    exceptionContext.AddToUserMessage("ExceptionMessage_ViewThresholdExceeded", exception.Message);
                    break;

                default:
                    // A path-length failure is recognised by exact equality of the type name,
                    // because it does not come through one of the matched numeric codes. A
                    // ServerErrorTypeName of "System.IO.PathTooLongException" selects this branch
                    // and sets its own error code.
                    if (exception.ServerErrorTypeName == SharePointErrorCodeConstants.PathTooLongServerErrorTypeName)
                    {
                        exceptionContext.AddToAdminMessage("ExceptionMessage_FilePathTooLong");
                        exceptionContext.AddToUserMessage("ExceptionMessage_FilePathTooLong");
                        exceptionContext.SetErrorCode(ErrorCodes.Generate(1, 5, 3, 2));
                    }
                    else
                    {
                        // The message is coalesced to an empty string, so a null server message
                        // still produces an admin entry.
                        exceptionContext.AddToAdminMessage("ExceptionMessage_ServerExcpetionUnknownServerErrorCode", exception.Message ?? string.Empty);
                    }

                    break;
            }
        }

        public virtual void GetContextForException(PropertyOrFieldNotInitializedException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // The exception is logged at Error level before the admin message is added, so a log
            // entry exists even though no user message or error code is set.
            Utilities.Logger.Log(DataModel.Enums.LogLevels.Error, exception, "SharePoint property or field not initialized. This can be caused by faulty Dalmevel configuration or a recent change to Data Store values in the registry");
            exceptionContext.AddToAdminMessage("ExceptionMessage_SharePoint2010IncompleteConfiguration", exception.Message);
        }

        /// <inheritdoc/>
        public override void GetContextForException(ArgumentException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // The base provider runs first, so anything it adds to the context comes before the
            // URL messages below.
            base.GetContextForException(exception, exceptionContext);
            // A null ParamName matches no case and goes straight to the common message.
            switch (exception.ParamName)
            {
                case "webFullUrl":
                    exceptionContext.AddToAdminMessage("-IsBadUrlMessage");
                    break;
            }

            // This is added for every ArgumentException. For ParamName "webFullUrl", the admin
            // message therefore gets "-IsBadUrlMessage" followed by "ExceptionMessage_BadUrl".
            exceptionContext.AddToAdminMessage("ExceptionMessage_BadUrl");
        }

        // http://msdn.microsoft.com/en-us/library/system.uriformatexception.aspx
        public virtual void GetContextForException(UriFormatException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // The user gets the expanded bad-URL key and the admin gets the short one, both with
            // the "-URL" argument.
            exceptionContext.AddToUserMessage("ExceptionMessage_BadUrl_Expanded", "-URL");
            exceptionContext.AddToAdminMessage("ExceptionMessage_BadUrl", "-URL");
            // Uses the same code as the generic WebException fallback below.
            exceptionContext.SetErrorCode(ErrorCodes.Generate(1, 17, 3, 2));
        }

        public virtual void GetContextForException(WebException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // Status codes are found by a substring search of the message text, tested in the
            // order 403, 404, 400, and the first match wins. For example, "The remote server
            // returned an error: (404) Not Found." contains "404" but not "403", so it takes the
            // second branch.
            if (exception.Message.Contains(SharePointErrorCodeConstants.WebExceptionForbidden))
            {
                exceptionContext.AddToUserMessage("ExceptionMessage_CommonWebException_403", "-URL");
                exceptionContext.AddToAdminMessage("ExceptionMessage_CommonWebException_403", "-URL");
            }
            else if (exception.Message.Contains(SharePointErrorCodeConstants.WebExceptionNotFound))
            {
                // A 404 adds only a user message.
                exceptionContext.AddToUserMessage("ExceptionMessage_CommonWebException_404", "-URL");
            }
            else if (exception.Message.Contains(SharePointErrorCodeConstants.WebExceptionBadRequest))
            {
                // A 400 adds only an admin message.
                exceptionContext.AddToAdminMessage("ExceptionMessage_CommonWebException_400", "-URL");
            }
            else
            {
                // A message containing none of the three codes gets both messages, and this is the
                // only WebException case that sets an error code.
                exceptionContext.AddToUserMessage("ExceptionMessage_CommonWebException", "-URL");
                exceptionContext.AddToAdminMessage("ExceptionMessage_CommonWebException", "-URL");
                exceptionContext.SetErrorCode(ErrorCodes.Generate(1, 17, 3, 2));
            }
        }

        public virtual void GetContextForException(ClientRequestException exception, ExceptionContext exceptionContext)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (exceptionContext == null)
            {
                throw new ArgumentNullException("exceptionContext");
            }

            // Unlike the other overloads, this one passes literal English text rather than message
            // keys.
            exceptionContext.AddToUserMessage("Client exception occurred when trying to reach we SharePoint web service. Please make sure that we SharePoint server is reachable from the SharePointOnlineNamespace server");
            exceptionContext.AddToAdminMessage("Client exception occurred when trying to reach we SharePoint web service.", "Server should know how to create an absolute url");
        }
    }
}
