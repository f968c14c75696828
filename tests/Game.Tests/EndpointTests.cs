/*
 * Checks storage addresses built for the active environment, "local".
 */
using System;
using LANNOLIX.EndpointConfigs;
using Xunit;

public class EndpointTests
{
    [Fact]
    public void BuildsStorageAddressesFromTheActiveEnvironment()
    {
        Assert.Equal("local", EndpointManager.CurrentServerEnv);
        Assert.Equal("http://localhost:8080/content/cards/base.json", EndpointManager.GetS3Endpoint("cards/base.json"));
        // A leading slash is dropped; staging gets the staging-content folder, and a null path
        // throws.
        Assert.Equal("http://localhost:8080/content/cards/base.json", EndpointManager.GetS3Endpoint("local", "/cards/base.json"));
        Assert.Equal("http://localhost:8080/staging-content/cards/base.json", EndpointManager.GetS3Endpoint("staging", "cards/base.json"));
        Assert.Contains("parameter is Null", Assert.Throws<Exception>(() => EndpointManager.GetS3Endpoint(null)).Message);
    }
}
