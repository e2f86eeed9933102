/*
 * Checks that the DPAPI key store's availability matches the host platform, that its provider id
 * is "dpapi", that a whitespace scope is rejected, and that entropy differs between scopes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Secrets;

namespace MileVan.Tests.Secrets;

public class WindowsDpapiKeyStoreTests
{
    [Fact]
    public void Off_Windows_the_store_reports_itself_unavailable_so_the_vault_falls_back()
    {
        var store = new WindowsDpapiKeyStore(NullLogger.Instance, "MileVan", ["Legacy"]);

        // Comparing against the platform check lets one assertion pass on Windows and elsewhere.
        Assert.Equal(OperatingSystem.IsWindows(), store.IsAvailable);
        Assert.Equal("dpapi", store.ProviderId);
    }

    [Fact]
    public void A_blank_scope_is_refused_and_entropy_is_bound_to_the_scope()
    {
        Assert.Throws<ArgumentException>(() => new WindowsDpapiKeyStore(NullLogger.Instance, " ", null));
        // Only two scopes are compared.
        Assert.NotEqual(WindowsDpapiKeyStore.EntropyFor("MileVan"), WindowsDpapiKeyStore.EntropyFor("Other"));
    }
}
