using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Server-facing rules through OnlineConnector.
    /// </summary>
    public class OnlineRulesTests
    {
        static Engine W => Engine.Worker;

        static async Task<OnlineConnector> Connect()
        {
            Environment.SetEnvironmentVariable("DOCTOURIST_API", ServerFixture.Shared.ApiUrl);
            await TestState.Fresh();
            return new OnlineConnector();
        }

        static User NewUser(string username = null) => new User { Username = username ?? "doc" + Guid.NewGuid().ToString("N")[..8], Password = "secret1", DisplayName = "Dr Test", SecurityQuestion = "City?", SecretAnswer = "cairo" };

        [Fact]
        public async Task AccountsAreCheckedByTheServer()
        {
            var c = await Connect();
            var user = NewUser();
            await c.AddUser(user, user.Password);
            var taken = await Assert.ThrowsAsync<Exception>(() => c.AddUser(NewUser(user.Username), "secret1"));
            Assert.Equal("Username already exists", taken.Message);
            var missing = await Assert.ThrowsAsync<Exception>(() => c.AddUser(new User { Username = "nobody" }, ""));
            Assert.Equal(4, missing.Message.Split('\n').Count(l => l.StartsWith("- ") && l.EndsWith("required")));

            await Assert.ThrowsAsync<Exception>(() => c.Login(user.Username, "wrong1"));
            Assert.True(await c.Login(user.Username, user.Password));
            W.Metadata.OnlineUser.DisplayName = null;
            Assert.True(await c.ValidateToken(W.Metadata.OnlineUser.Token));
            Assert.Equal("Dr Test", W.Metadata.OnlineUser.DisplayName);
            var unknown = await Assert.ThrowsAsync<Exception>(() => c.ValidateToken(Guid.NewGuid().ToString()));
            Assert.Equal("Invalid token", unknown.Message);
        }

        [Fact]
        public async Task DropTotalsRoundTrip()
        {
            var c = await Connect();
            var user = NewUser();
            await c.AddUser(user, user.Password);
            await c.Login(user.Username, user.Password);
            await c.AddDrop(new DropUnit { Facility = "Aswan", Fixed = 100, StartDate = new DateTime(2024, 1, 1), Rates = { 10, 20 } });
            var drop = Assert.Single(W.Data.Drops);
            Assert.Equal(new List<float> { 10, 20 }, drop.Rates);
            Assert.True(drop.Active);
            Assert.Equal(new DateTime(1, 1, 1), drop.EndDate);

            await c.AddCase(0, new CaseReport { Diagnosis = "Flu", Management = "Rest", Payment = 150, Percent = 50, VisitDate = new DateTime(2024, 1, 2) });
            await c.AddCase(0, new CaseReport { Diagnosis = "Cut", Management = "Stitch", Payment = 99, Percent = 10, VisitDate = new DateTime(2024, 1, 3) });
            await c.AddDropFinancial(0, "Advance", 300, FinancialTypes.PAID);
            await c.AddDropFinancial(0, "Late", 40, FinancialTypes.CUT_OFFS);
            await c.LoadData(W.Metadata.OnlineUser.Token);
            Assert.Equal(85, W.Data.Drops[0].TotalCases);
            Assert.Equal(300, W.Data.Drops[0].TotalPaid);
            Assert.Equal(40, W.Data.Drops[0].TotalFines);

            var details = await c.GetDropDetails(drop.ID);
            Assert.Equal(2, details.Cases.Count);
            Assert.Equal(85, details.TotalCases);
            var paid = Assert.Single(details.Paid);
            Assert.Matches(@"^\d+\nAdvance$", paid.Key);
            await c.DeleteDropFinancial(0, paid.Key);
            Assert.Empty((await c.GetDropDetails(drop.ID)).Paid);

            var other = NewUser();
            await c.AddUser(other, other.Password);
            await c.Login(other.Username, other.Password);
            await Assert.ThrowsAsync<Exception>(() => c.GetDropDetails(drop.ID));
        }
    }
}
