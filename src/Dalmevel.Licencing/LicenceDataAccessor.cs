/*
 * Wraps a LicenceData, either given or built from a full licence number. If the licence reports
 * itself valid, the constructor adds the current process user's cleaned name to its Users list,
 * and GetLicenceData hands back that same object.
 */
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Interfaces;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.Utilities;

namespace Dalmevel.Licencing
{
    public class LicenceDataAccessor : ILicenceDataAccessor
    {


        private LicenceData licenceData;


        public LicenceDataAccessor(string licenceNumberFull)
            : this(new LicenceData(licenceNumberFull))
        {
        }

        public LicenceDataAccessor(LicenceData licenceData)
        {
	        this.licenceData = licenceData;
            if (licenceData.IsLicenceValid)
            {
				licenceData.Users.Add(UserAccounts.GetCleanUserName(UserAccounts.GetCurrentProcessUserName()));
			}
        }

        public LicenceData GetLicenceData()
        {
            return licenceData;
        }
    }
}
