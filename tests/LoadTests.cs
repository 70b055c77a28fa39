using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingShowsEveryFeatureOn()
    {
        Assert.Contains("Upgrade Lag Fix 1.1.2 loaded. cache=ON, cleanup-skip=ON, prepare-skip=ON, sort-skip=ON, stack-table=ON", Session.Loaded);
        Assert.Contains("Cleanup memo ready: instrumented", Session.Loaded);
    }
}
