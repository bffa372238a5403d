using Talnozo.Core;
using Xunit;

namespace Talnozo.Tests;

public class CoreTests
{
    [Fact]
    public void SearchMatchesEveryWord() => Assert.True(Search.Matches(new Family { Name = "Chair Oak" }, "oak chair"));
}
