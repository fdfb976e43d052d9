using Xunit;

namespace DorlaLia.Tests;

/// <summary>
/// Tests that change environment variables run one at a time
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}
