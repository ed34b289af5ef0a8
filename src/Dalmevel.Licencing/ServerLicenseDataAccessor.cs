/*
 * Reads the server licence settings from an XML configuration file. The constructor only checks
 * and stores the path, so Initialize must run before GetLicenceData returns anything but null.
 * Initialize confirms the file exists and loads the document once. It then builds a LicenceData
 * from the starter text, the registrationStart tick count plus thirty days, and whether a
 * registrationCode has text. Last, it appends the upper-cased, cleaned names of the user elements
 * under users. Failures inside that step reach the callback given to ExceptionHandler.Execute,
 * which logs them and rethrows them as DataAccessException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dalmevel.DataModel.Constants;
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.DataModel.Interfaces;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.Utilities;

namespace Dalmevel.Licencing
{
    public sealed class ServerLicenseDataAccessor : IServerLicenceDataAccessor
    {

        /// <summary>
        /// Each name is matched with Descendants, so the element may sit at any depth. Only the
        /// first match is read for starter, registrationStart and registrationCode.
        /// </summary>
        const string usersElementName = "users";
        const string userElementName = "user";
        const string licenseElementName = "licence";
        const string starterElementName = "starter";
        const string registrationElementName = "registrationCode";
        const string registrationStartElementName = "registrationStart";

        /// <summary>
        /// Filled on the first LoadConfigFile call and kept afterwards. A later Initialize rebuilds
        /// the licence from this cached XML, not from the file on disk.
        /// </summary>
        XDocument _doc;

        public string ConfigFilePath { get; private set; }
        /// <summary>
        /// Stays null until Initialize reaches the LicenceData construction.
        /// </summary>
        public LicenceData CachedLicenseData { get; private set; }


        public ServerLicenseDataAccessor(string configFilePath)
        {
            // if not configuration path exists throw exception
            if (String.IsNullOrEmpty(configFilePath))
            {
                throw new ArgumentException("The path of the config file is null or empty", "configFilePath");
            }

            Logger.Log(LogLevels.Debug, "Creating LicenseDataAccessor with filepath {0}", configFilePath);

            ExceptionHandler.Execute(() =>
           {
               ConfigFilePath = configFilePath;
           },
           null,
           ex =>
           {
               Logger.Log(LogLevels.Error, $"License configuration file failded: {configFilePath}", ex);
               // re-throw a more accurate exception. 
               throw new DataStoreNotFoundException($"License configuration file failded: {configFilePath}", ex);
           });
        }

        public LicenceData GetLicenceData()
        {
            Logger.LogMethodStart();
            return CachedLicenseData;
        }

        /// <summary>
        /// Initializes the file access
        /// </summary>
        public void Initialize()
        {
            Logger.LogMethodStart();

            // if no file, then throw exception
            if (!File.Exists(ConfigFilePath))
            {
                Logger.Log(LogLevels.Error, "License configuration file does not exist at path: {0}", ConfigFilePath);
                throw new DataStoreNotFoundException("File does not exist", ErrorCodes.Generate(4, 3, 2, 3));
            }

            ExceptionHandler.Execute(() =>
            {
                LoadConfigFile();
                // The arguments are evaluated left to right. A missing or empty starter therefore
                // throws before the other two values are read.
                CachedLicenseData = new LicenceData(GetLicenseNumber(),
                                                    GetExpiryDate(),
                                                    IsRegistered());

                // This must follow the assignment above, because it adds names straight into
                // CachedLicenseData.Users. Its returned list is not used.
                GetUsersInFile();



            },
            null,
            ex =>
            {
                // This also catches the LicensingException and DataStoreNotFoundException thrown
                // by GetLicenseNumber, and wraps them.
                Logger.Log(LogLevels.Error, $"Create : {ConfigFilePath}", ex);
                // re-throw a more accurate exception. 
                DataAccessException dAE = new DataAccessException($"Unable to initialize the accessor: {ConfigFilePath}", ex);
                dAE.ErrorCode = ErrorCodes.Generate(4, 19, 3, 3);
                throw dAE;
            });
        }

        void LoadConfigFile()
        {
            if (_doc == null)
            {
                _doc = XDocument.Load(ConfigFilePath);
            }
        }

        string GetLicenseNumber()
        {
            Logger.LogMethodStart();

            var starterElement = _doc.Descendants(starterElementName);
            // Only the starter element is mandatory. The other readers fall back to default values
            // instead of throwing.
            if (starterElement.Count() == 0)
            {
                Logger.Log(LogLevels.Error, "License element not present in configuration file at path: {0}", ConfigFilePath);
                throw new LicensingException("License not present in file", ErrorCodes.Generate(4, 34, 7, 5));

            }

            string licenseNumberRaw = starterElement.First().Value;


            // Text made only of whitespace passes this check and is returned as it is.
            if (String.IsNullOrEmpty(licenseNumberRaw))
            {
                Logger.Log(LogLevels.Error, "License values is null or empty in configuration file at path: {0}", ConfigFilePath);
                throw new DataStoreNotFoundException("License value is null or empty", ErrorCodes.Generate(4, 35, 7, 5));

            }

            return licenseNumberRaw;
        }

        DateTime GetExpiryDate()
        {
            var expiryDateElement = _doc.Descendants(registrationStartElementName);
            bool hasError = false;
            if (expiryDateElement.Count() == 0)
            {
                Logger.Log(LogLevels.Error, "Registration Start element not present in configuration file at path: {0}", ConfigFilePath);
                hasError = true;
            }

            string expiryTicksStr = hasError ? null : expiryDateElement.First().Value;
            if (!hasError && String.IsNullOrEmpty(expiryTicksStr))
            {
                Logger.Log(LogLevels.Error, "Registration Start value is null or empty in configuration file at path: {0}", ConfigFilePath);
                hasError = true;
            }


            long expiryTicks = 0;
            if (!hasError)
            {
                try
                {
                    expiryTicks = Convert.ToInt64(expiryTicksStr);
                }
                catch
                {
                    hasError = true;
                }
            }

            // A missing element, empty text or a non-numeric value all yield DateTime.MinValue
            // instead of an exception.
            if (hasError)
            {
                return DateTime.MinValue;
            }

            // The value is taken as DateTime ticks. For example, 864000000000 (one day) gives
            // DateTime.MinValue plus 31 days. Negative ticks, or a result past DateTime.MaxValue,
            // throw here outside the try block, so the error reaches Initialize's error callback.
            return new DateTime(expiryTicks).Add(new TimeSpan(30, 0, 0, 0));
        }

		bool IsRegistered()
		{
			var registrationElement = _doc.Descendants(registrationElementName);
			bool hasError = false;
			if (registrationElement.Count() == 0)
			{
				Logger.Log(LogLevels.Error, "Registration element not present in configuration file at path: {0}", ConfigFilePath);
				hasError = true;
			}

			string registration = hasError ? null : registrationElement.First().Value;
			if (!hasError && String.IsNullOrEmpty(registration))
			{
				Logger.Log(LogLevels.Error, "Registration value is null or empty in configuration file at path: {0}", ConfigFilePath);
				hasError = true;
			}

			if (hasError)
			{
				return false;
			}

			// Reaching this line means the text is non-empty, so true is returned. Registration
			// depends only on whether the text is present, not on what it says.
			return !String.IsNullOrEmpty(registration);
		}


		/**
		 * Get the list of users allowed to work with the server, from the given file
		 */
		private List<String> GetUsersInFile()
        {
            Logger.LogMethodStart();
            var users = new List<String>();

            // Only user elements inside a users element are collected. Every match is added, so a
            // name listed twice appears twice.
            var _users = _doc.Descendants(usersElementName);
            var _user = _users.Descendants(userElementName);

            foreach (var u in _user)
            {
                // The name is upper-cased before cleaning, so names that differ only in letter
                // case end up the same.
                CachedLicenseData.Users.Add(UserAccounts.GetCleanUserName(u.Value.ToUpper()));
            }

            return users;

        }
    }
}
