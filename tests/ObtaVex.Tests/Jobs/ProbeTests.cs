using Xunit;
namespace ObtaVex.Tests.Jobs;
public class ProbeTests
{
    [Fact]
    public void Probe() { var s = ObtaVex.Services.UserAuthorization.CanCreateTransactions; Assert.False(s); }
}
