using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

public class SettingsTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(LanguageSettingsService));
}
