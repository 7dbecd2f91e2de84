/*
 * Tests license checks. Each test makes a fresh GUID-based serial number, so no license saved by
 * another test or run applies. A key dated yesterday must be refused by both check and save, and
 * an edited key must be refused as invalid.
 */
using System;
using Xunit;

namespace PelteTor.Common.Tests
{
    public class SecurityFuncsTests
    {
        private const string PcID = "PC-01";

        [Fact]
        public void CheckLicense_WithNoSavedLicense_AnswersImportFailed()
        {
            var ret = SecurityFuncs.CheckLicense("SN" + Guid.NewGuid().ToString("N"), PcID);

            Assert.False(ret.Result);
            Assert.Equal("ImportFailed", ret.Msg);
        }

        [Fact]
        public void OverdueKey_IsRefusedAndNotSaved()
        {
            string sn = "SN" + Guid.NewGuid().ToString("N");
            var key = SecurityFuncs.GenLicenseKey(DateTime.Now.AddDays(-1).ToString("yyyyMMdd"), sn, PcID);

            var check = SecurityFuncs.CheckLicenseKey(key, sn, PcID);
            var save = SecurityFuncs.SaveLicense(sn, PcID, key);

            Assert.False(check.Result);
            Assert.Equal("OverdueLicense", check.Msg);
            Assert.False(save.Result);
            Assert.Equal("OverdueLicense", save.Msg);
            // The refused save stored nothing, so the serial still has no license.
            Assert.Equal("ImportFailed", SecurityFuncs.CheckLicense(sn, PcID).Msg);
        }

        [Fact]
        public void AlteredKey_IsRefusedAsInvalid()
        {
            string sn = "SN" + Guid.NewGuid().ToString("N");
            var key = SecurityFuncs.GenLicenseKey(DateTime.Now.AddDays(-1).ToString("yyyyMMdd"), sn, PcID);
            // Drops the first character and appends '0', keeping the length. Although this key is
            // also overdue, the check reports InvalidLicense.
            key.License2 = key.License2.Substring(1) + "0";

            var ret = SecurityFuncs.CheckLicenseKey(key, sn, PcID);

            Assert.False(ret.Result);
            Assert.Equal("InvalidLicense", ret.Msg);
        }
    }
}
