/*
 * Checks that ReplayWindow accepts each sequence number once and refuses any number 64 or more
 * below the highest accepted: 36 fails after 100, 37 passes out of order.
 */
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class ReplayWindowTests
{
    [Fact]
    public void RefusesDuplicateAndTooOldAcceptsOutOfOrderOnce()
    {
        var w = new ReplayWindow();
        Assert.True(w.Accept(1));
        Assert.True(w.Accept(100));
        Assert.False(w.Accept(100));   // tekrar
        Assert.False(w.Accept(36));    // 64 geride
        Assert.True(w.Accept(37));     // pencere içinde, sırasız
        Assert.False(w.Accept(37));
        Assert.True(w.Accept(200));    // pencere kayar
        Assert.False(w.Accept(136));   // kayan pencerenin dışında
    }
}
