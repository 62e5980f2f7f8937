using System.IO;
using Xunit;

namespace LorreDor.Tests.Host
{
    /// <summary>The first page the app opens, as on a phone (design §2), when the start itself fails.</summary>
    [Collection("Simulated hardware")]
    public class StartTests
    {
        [Fact]
        public void AStartThatFailsShowsTheErrorPage()
        {
            using var phone = new TestPhone(start: false);
            File.WriteAllText(Path.Combine(phone.Phone.DataDir, "Documents", "finddb.sqlite"), "not a database, but long enough to be read as one");
            Assert.StartsWith("[ErrorPage]", phone.Start());
        }
    }
}
