using System;
using System.Collections.Generic;

namespace Dalmevel.DataModel.Data
{
    /// <summary>
    /// A licence: its number, expiry, registration and the users it covers.
    /// </summary>
    public class LicenceData
    {
        /// <summary>
        /// Holds the licence number alone: not registered, and expired since DateTime.MinValue.
        /// </summary>
        public LicenceData(string licenceNumberFull)
            : this(licenceNumberFull, DateTime.MinValue, false)
        {
        }

        public LicenceData(string licenceNumber, DateTime expiryDate, bool isRegistered)
        {
            LicenceNumber = licenceNumber;
            ExpiryDate = expiryDate;
            IsRegistered = isRegistered;
        }

        public string LicenceNumber { get; private set; }
        public DateTime ExpiryDate { get; private set; }
        public bool IsRegistered { get; private set; }
        public List<string> Users { get; } = new List<string>();

        /// <summary>
        /// A licence number is there, and the licence is registered or has not expired yet.
        /// </summary>
        public bool IsLicenceValid
        {
            get { return !String.IsNullOrEmpty(LicenceNumber) && (IsRegistered || DateTime.Now < ExpiryDate); }
        }
    }
}
