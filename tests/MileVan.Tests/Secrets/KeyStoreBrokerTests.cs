using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Tests.Hosting;
using SydeTor.Secrets;

namespace MileVan.Tests.Secrets;

public class KeyStoreBrokerTests
{
    [Fact]
    public async Task A_helper_borrows_the_owner_key_store_only_from_an_accepted_peer()
    {
        if (OperatingSystem.IsWindows()) return;
        using var profile = new TempProfile();
        var root = profile.Paths.RootDirectory;
        var owner = new FileKeyStore(Path.Combine(root, "owner"));
        var accept = true;
        await using var server = new KeyStoreBrokerServer(owner, root,
            socket => accept && KeyStoreBrokerProtocol.IsPeerExecutable(socket, Environment.ProcessPath!), NullLogger<KeyStoreBrokerServer>.Instance);
        await server.StartAsync();
        var helper = new BrokeredKeyStore(root, (socket, endpoint) => KeyStoreBrokerProtocol.IsPeerExecutable(socket, endpoint.ExecutablePath, endpoint.ProcessId));

        Assert.True(helper.IsAvailable);
        Assert.Equal("file", helper.ProviderId);
        var key = new byte[] { 1, 2, 3, 4 };
        Assert.Equal(key, owner.UnwrapKey(helper.WrapKey(key)));

        accept = false;
        Assert.False(helper.IsAvailable);
        Assert.Throws<InvalidOperationException>(() => helper.WrapKey(key));
        Assert.False(new BrokeredKeyStore(root, (_, _) => false).IsAvailable);
    }
}
