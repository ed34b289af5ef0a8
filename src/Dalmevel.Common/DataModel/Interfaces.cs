using System.Collections.Generic;
using System.IO;
using Dalmevel.DataModel.Data;

namespace Dalmevel.DataModel.Interfaces
{
    /// <summary>
    /// Gives the licence data.
    /// </summary>
    public interface ILicenceDataAccessor
    {
        LicenceData GetLicenceData();
    }

    /// <summary>
    /// Gives the licence data of a server, once initialized.
    /// </summary>
    public interface IServerLicenceDataAccessor : ILicenceDataAccessor
    {
        void Initialize();
    }

    /// <summary>
    /// The data store calls that the host makes of an accessor.
    /// </summary>
    public interface IDataStoreAccessor
    {
        bool IsDataStoreLocationValid(string dataStoreLocation);
        bool RequiresCredentials(string dataStoreLocation);
        void SetCredentials(UserCredential userCredential, string dataStoreLocation);
        void SetCredentials(UserCredential userCredential, string dataStoreLocation, string accessToken, string refreshToken, string appid, string refreshSecret);
        Dictionary<string, string> GetCredentials();
        string Archive(Stream fileStream, string dataStoreLocation, string relativePath, IDictionary<string, object> metadata);
        IList<DataStoreDocument> Search(string dataStoreLocation, DataStoreQuery dataStoreQuery);
        void Delete(string dataStoreLocation, string documentReference);
        Stream Download(string dataStoreLocation, string documentReference);
        bool TestConnection(string dataStoreLocation);
    }
}
