using Xunit;

namespace IxreVia.Tests
{
    public class CleanupPolicyTests
    {
        [Fact]
        public void Smoke() { Assert.True(CleanupPolicy.IsCanonicalWindowsPath(@"C:\Temp")); }
    }
}
