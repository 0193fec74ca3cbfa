// Stand-in for the vendor's licence component (a licence server that is not available): it always refuses.
namespace Nop.Plugin.Misc.JalmeZa.Core.Services
{
    public enum LicenseStatus
    {
        Expired,
        TrialExpired
    }

    /// <summary>Licence check that can never pass: the status is always Expired</summary>
    public sealed class TestDataPlugin
    {
        public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Expired);
        public Task<string> GetMessageAboutLicenceAsync() =>
            Task.FromResult("The licence of the ManoMano plugin could not be verified: the licence server is not available.");
    }
}
