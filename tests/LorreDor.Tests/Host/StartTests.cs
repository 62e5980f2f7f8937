using System.IO;
using Xunit;

namespace LorreDor.Tests.Host
{
    /// <summary>The first page the app opens, as on a phone (design §2).</summary>
    [Collection("Simulated hardware")]
    public class StartTests
    {
        [Fact]
        public void ANewDeviceOpensTheHelpCarousel()
        {
            using var phone = new TestPhone();
            Assert.StartsWith("[Help > ContentPage] \"Help\"\ncarousel: 1/", phone.Screen);
            Assert.StartsWith("[Help > ContentPage]", phone.Run("tap NEXT"));
            Assert.Contains("carousel: 2/", phone.Screen);
        }

        [Fact]
        public void ASyncedDeviceWithoutASessionOpensTheLoginPage()
        {
            using var phone = new TestPhone();
            Assert.StartsWith("[Login]", phone.License(TestPhone.StartServer(), session: false));
            Assert.Contains("LoginButton Button", phone.Screen);
        }

        [Fact]
        public void ALiveSessionOpensTheDashboard()
        {
            using var phone = new TestPhone();
            Assert.StartsWith("[Dashboard]", phone.License(TestPhone.StartServer()));
            Assert.Contains("CurrentUserValue Label \"admin\"", phone.Screen);
        }

        [Fact]
        public void AStartThatFailsShowsTheErrorPage()
        {
            using var phone = new TestPhone(start: false);
            File.WriteAllText(Path.Combine(phone.Phone.DataDir, "Documents", "finddb.sqlite"), "not a database, but long enough to be read as one");
            Assert.StartsWith("[ErrorPage]", phone.Start());
        }
    }
}
