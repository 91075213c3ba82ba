using Xunit;

public class SelfTestTests
{
    [Fact]
    public void SelftestSwitchPasses()
    {
        Assert.Equal(0, Tests.Run());
    }
}
