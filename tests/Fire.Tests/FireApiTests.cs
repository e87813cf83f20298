using System;
using FireNative;
using Xunit;

public class FireApiTests
{
    [Fact]
    public void OnlyABareHttpsOriginIsAccepted()
    {
        new FireApi("https://service.example");
        foreach (string origin in new[] { "http://service.example", "https://service.example/path", "https://service.example/?q=1", "https://user@service.example" })
            Assert.Throws<ArgumentException>(() => new FireApi(origin));
    }
}
