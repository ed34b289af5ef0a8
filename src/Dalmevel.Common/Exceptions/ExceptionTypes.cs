using System;

namespace Dalmevel.Exceptions.ExceptionTypes
{
    /// <summary>
    /// The data store, or a file it needs, is not there.
    /// </summary>
    public class DataStoreNotFoundException : DataAccessException
    {
        public DataStoreNotFoundException(string message, Exception inner) : base(message, inner) { }
        public DataStoreNotFoundException(string message, int errorCode) : base(message, errorCode) { }
    }

    /// <summary>
    /// The licence can't be read.
    /// </summary>
    public class LicensingException : DataAccessException
    {
        public LicensingException(string message, int errorCode) : base(message, errorCode) { }
    }

    /// <summary>
    /// The content type is not in the library.
    /// </summary>
    public class ContentTypeNotFoundException : DataAccessException
    {
        public ContentTypeNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// A file of that name is already in the data store.
    /// </summary>
    public class DataStoreFileAlreadyExistsException : DataAccessException
    {
        public DataStoreFileAlreadyExistsException(string message) : base(message) { }
    }

    /// <summary>
    /// The file is larger than the data store takes.
    /// </summary>
    public class DataStoreFileSizeLimitExceededException : DataAccessException
    {
        public DataStoreFileSizeLimitExceededException(string message) : base(message) { }
    }

    /// <summary>
    /// The data store refused the credentials.
    /// </summary>
    public class DataStoreAuthenticationException : DataAccessException
    {
        public DataStoreAuthenticationException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// No unique name could be found for an upload.
    /// </summary>
    public class AutoRenameException : DataAccessException
    {
        public AutoRenameException() : base() { }
    }

    /// <summary>
    /// A query returned more items than the data store's view allows.
    /// </summary>
    public class DataStoreQueryViewExceededException : DataAccessException
    {
    }

    /// <summary>
    /// The data store can't run the query.
    /// </summary>
    public class UnsupportedQueryException : DataAccessException
    {
    }

    /// <summary>
    /// The credential set is not available.
    /// </summary>
    public class CredentialSetNotAvailableException : DataAccessException
    {
    }

    /// <summary>
    /// The credential is not found.
    /// </summary>
    public class CredentialNotFoundException : DataAccessException
    {
    }
}
