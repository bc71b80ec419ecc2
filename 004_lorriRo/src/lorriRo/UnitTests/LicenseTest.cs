/*
 * NUnit tests for license persistence. One test writes a UserLicense to a file under
 * Constants.TempDir, loads it back and checks its properties. After each test, TearDown deletes
 * that file and clears CurrentObject.
 */
using System;
using NUnit.Framework;
using lorriRo.Core.Licensing;
using lorriRo.Utils;

namespace lorriRo.UnitTests
{
    public class LicenseTest : AssertionHelper
    {
        public string LicenseFile = Constants.TempDir + Constants.LicenseSourceFilename;

        /// <summary>
        /// The target object for ExpectValue, which must be set before calling it.
        /// </summary>
        object CurrentObject = null;

        [SetUp]
        public void SetUp()
        {
        }

        [TearDown]
        public void TearDown()
        {
            CurrentObject = null;
            PathUtility.TryDeleteFile(LicenseFile);
        }

        [Test]
        public void InitializePathsTest()
        {
            // Only reads Constants.AppDir, so this test fails only if that getter throws.
            String temp = Constants.AppDir;
        }

        [Test]
        public void SaveAndLoadLicenseFileTest()
        {
            const string serialNumber = "ML001234";

            UserLicense a = new UserLicense {SerialNumber = serialNumber, BetaExpDate = null};
            DateTime? vfrExp;
            DateTime? ifrExp;

            // Save
            a.VfrExpDate = vfrExp = new DateTime(2011, 11, 15);
            // The IFR expiry is set ten days before the VFR one so the two dates differ, and a
            // swap on load would fail the checks below.
            a.IfrExpDate = ifrExp = vfrExp.Value.Subtract(TimeSpan.FromDays(10));
            // Each address field is set to its own property name, which is the value
            // AssertPropertiesEqualPropertyName expects.
            a.Address1 = "Address1";
            a.Address2 = "Address2";
            a.City = "City";
            a.State = "State";
            a.Zip = "Zip";
            a.FirstName = "FirstName";
            a.LastName = "LastName";
            a.Save(LicenseFile);

            // Load
            UserLicense b = UserLicense.Load(LicenseFile);

            CurrentObject = b;
            ExpectValue("SerialNumber", serialNumber);
            ExpectValue("BetaExpDate", null);
            ExpectValue("VfrExpDate", vfrExp);
            ExpectValue("IfrExpDate", ifrExp);

            // Compare
            AssertPropertiesEqualPropertyName(b, "Address1", "Address2", "City", "State", "Zip", "FirstName", "LastName");

            CurrentObject = null;
        }

        /// <summary>Asserts the value of the passed property name has the expected constraint </summary>    
        public void ExpectValue(string propertyName, Object expectedPropertyValue)
        {
            Expect(CurrentObject, Property(propertyName).EqualTo(expectedPropertyValue));
        }

        /// <summary>
        /// Expects each named property to hold a string equal to its name; for example, City must
        /// be "City".
        /// </summary>
        public void AssertPropertiesEqualPropertyName(Object propertyOwner, params String[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
                Expect(propertyOwner, Property(propertyName).EqualTo(propertyName));
        }
    }
}
