using Lordalin.AcmeConnector;
using Xunit;

namespace Lordalin.AcmeConnector.Tests;

public class NonceStoreTests
{
    [Fact]
    public void NonceIsAcceptedOnceThenRefusedAsReplay()
    {
        var nonce = NonceStore.Issue();
        Assert.True(NonceStore.TryConsume(nonce));
        Assert.False(NonceStore.TryConsume(nonce));
        Assert.False(NonceStore.TryConsume("never-issued"));
    }
}
