using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// The local store (JsonConnector) as the app joins it: Initialize, JsonConnector, LoadData.
    /// </summary>
    public class LocalStoreTests
    {
        static Engine W => Engine.Worker;

        static async Task<string> Start(bool withUser = true)
        {
            var dir = await TestState.Fresh();
            W.Connector = new JsonConnector();
            if (withUser)
            {
                await W.Connector.AddUser(new User { ID = 1, Username = "doctor", Password = "password1", SecurityQuestion = "My city?", SecretAnswer = "cairo", DisplayName = "Doc" }, "password1");
            }
            await W.Connector.LoadData(null);
            return dir;
        }

        static async Task Reload(string dir)
        {
            W.Data = null;
            await W.Initialize(dir);
            await W.Connector.LoadData(null);
        }

        [Fact]
        public async Task AccountIsCreatedAuthenticatedAndReset()
        {
            await TestState.Fresh();
            W.Connector = new JsonConnector();
            await Assert.ThrowsAsync<Exception>(() => W.Connector.AddUser(new User { Username = "doctor", Password = "password1" }, "password2"));
            await Start();
            Assert.True(await W.Connector.Authinticate("doctor", "password1"));
            Assert.False(await W.Connector.Authinticate("doctor", "wrong"));
            Assert.Equal(new[] { "-1", "My city?" }, await W.Connector.GetSecurityDetails("doctor"));

            await W.Connector.ChangePassword("password1", "pass:word2", "pass:word2");
            Assert.True(await W.Connector.Authinticate("doctor", "pass:word2"));
            Assert.False(await W.Connector.Authinticate("doctor", "pass"));

            await Assert.ThrowsAsync<Exception>(() => W.Connector.ResetPassword(-1, "paris", "password3", "password3"));
            await Assert.ThrowsAsync<Exception>(() => W.Connector.ResetPassword(-1, "cairo", "short", "short"));
            await W.Connector.ResetPassword(-1, "cairo", "password3", "password3");
            Assert.True(await W.Connector.Authinticate("doctor", "password3"));
        }

        [Fact]
        public async Task OldMetadataIsCompletedAndKeepsItsPassword()
        {
            var dir = await TestState.Fresh();
            File.WriteAllText(Path.Combine(dir, "meta.dtt"), "ON_USE:\nOFF_ID:1\nOFF_USE:doctor\nOFF_PASS:password1\nPLTFRM:OFFLINE\nLOGDIN:False");
            await W.Initialize(dir);
            W.Connector = new JsonConnector();
            Assert.Null(W.Metadata.OfflineUser.SecurityQuestion);
            Assert.Null(W.Metadata.OfflineUser.DisplayName);
            Assert.Equal(Platform.OFFLINE, W.Metadata.Platform);

            await Assert.ThrowsAsync<Exception>(() => W.Connector.AddSecQuesAndAnswer("Why", "x"));
            Assert.True(await W.Connector.AddSecQuesAndAnswer("My city?", "cairo"));
            await Assert.ThrowsAsync<Exception>(() => W.Connector.AddDisplayName("D"));
            Assert.True(await W.Connector.AddDisplayName("Doc"));

            Assert.True(await W.Connector.Authinticate("doctor", "password1"));
            Assert.Equal(9, File.ReadAllLines(Path.Combine(dir, "meta.dtt")).Length);
            await W.Initialize(dir);
            Assert.Equal("My city?", W.Metadata.OfflineUser.SecurityQuestion);
            Assert.Equal("Doc", W.Metadata.OfflineUser.DisplayName);
            await W.Connector.ResetPassword(-1, "cairo", "password2", "password2");
            Assert.True(await W.Connector.Authinticate("doctor", "password2"));
        }

        [Fact]
        public async Task DropsAreAddedFinishedReactivatedAndDeleted()
        {
            var dir = await Start();
            await W.Connector.AddDrop(new DropUnit { Facility = "A", Fixed = 100 });
            await W.Connector.AddDrop(new DropUnit { Facility = "B", Fixed = 200, StartDate = new DateTime(2026, 1, 1) });
            Assert.Equal("B", W.Data.Drops[0].Facility);

            await W.Connector.FinishDrop(0, new DateTime(2026, 1, 3));
            await Reload(dir);
            Assert.False(W.Data.Drops[0].Active);
            Assert.Equal(600, W.Data.Drops[0].TotalDues);
            await W.Connector.ReactivateDrop(0);
            Assert.True(W.Data.Drops[0].Active);

            await W.Connector.DeleteDrop(0);
            await Reload(dir);
            Assert.Equal("A", Assert.Single(W.Data.Drops).Facility);
        }

        [Fact]
        public async Task CasesKeepTheirIdsAcrossARestart()
        {
            var dir = await Start();
            await W.Connector.AddDrop(new DropUnit { Facility = "A" });
            foreach (var diagnosis in new[] { "first", "second", "third" })
            {
                await W.Connector.AddCase(0, new CaseReport { Diagnosis = diagnosis, Payment = 100, Percent = 50 });
            }
            await Reload(dir);
            Assert.Equal(new[] { 3, 2, 1 }, W.Data.Drops[0].Cases.Select(c => c.ID));

            await W.Connector.EditCase(0, 2, "edited", "rest", 300, 10, new DateTime(2026, 2, 1));
            await W.Connector.DeleteCase(0, 1);
            await Reload(dir);
            Assert.Equal(new[] { "third", "edited" }, W.Data.Drops[0].Cases.Select(c => c.Diagnosis));
            Assert.Equal(300, W.Data.Drops[0].Cases[1].Payment);
            await W.Connector.AddCase(0, new CaseReport { Diagnosis = "fourth" });
            Assert.Equal(4, W.Data.Drops[0].Cases[0].ID);
        }

        [Fact]
        public async Task FinancialEntriesGoToTheirKindAndAreDeletedByKey()
        {
            var dir = await Start();
            await W.Connector.AddDrop(new DropUnit { Facility = "A" });
            await W.Connector.AddDropFinancial(0, "rent", 50, FinancialTypes.CUT_OFFS);
            await W.Connector.AddDropFinancial(0, "cash", 70, FinancialTypes.PAID);
            await W.Connector.AddDropFinancial(0, "night", 30, FinancialTypes.OTHER_PAYMENTS);
            await W.Connector.AddDropFinancial(0, "sick", 1, FinancialTypes.BREAK_DAYS);
            await Reload(dir);
            var drop = W.Data.Drops[0];
            Assert.Equal((50, 70, 30, 1), (drop.TotalFines, drop.TotalPaid, drop.TotalOtherPayments, drop.TotalBreakDays));
            var key = Assert.Single(drop.Paid).Key;
            Assert.StartsWith("offlineKey\ncash\n", key);

            await W.Connector.DeleteDropFinancial(0, key);
            await Reload(dir);
            Assert.Empty(W.Data.Drops[0].Paid);
            Assert.Equal(0, W.Data.Drops[0].TotalPaid);
            Assert.Single(W.Data.Drops[0].CutOffs);
        }

        [Fact]
        public async Task ClearDataNeedsThePassword()
        {
            await Start();
            await W.Connector.AddDrop(new DropUnit { Facility = "A" });
            await Assert.ThrowsAsync<Exception>(() => W.Connector.ClearData("wrong"));
            Assert.Single(W.Data.Drops);
            await W.Connector.ClearData("password1");
            Assert.Empty(W.Data.Drops);
        }

        [Fact]
        public async Task BackupIsImportedAndAnInvalidFileRefused()
        {
            var dir = await Start();
            await W.Connector.AddDrop(new DropUnit { Facility = "A" });
            await W.Connector.AddCase(0, new CaseReport { Diagnosis = "flu" });
            var backup = Path.Combine(dir, "backup.json");
            await W.Connector.BackupData(backup);
            await W.Connector.ClearData("password1");

            var invalid = Path.Combine(dir, "notes.txt");
            File.WriteAllText(invalid, "not a backup");
            Assert.False(await JsonConnector.CheckBackupValidity(invalid));
            File.WriteAllText(invalid, "null");
            Assert.False(await JsonConnector.CheckBackupValidity(invalid));
            Assert.True(await JsonConnector.CheckBackupValidity(backup));
            await W.Connector.ImportData(backup);
            await Reload(dir);
            Assert.Equal("flu", W.Data.Drops[0].Cases[0].Diagnosis);
        }

        [Fact]
        public async Task UpdateDataModelNumbersTheCasesOfAnOldFile()
        {
            var dir = await Start();
            File.WriteAllText(W.DataFile, "{\"Drops\":[{\"Facility\":\"A\",\"Cases\":[{\"Diagnosis\":\"a\"},{\"Diagnosis\":\"b\",\"ID\":5},{\"Diagnosis\":\"c\"}]}]}");
            await Reload(dir);
            await W.Connector.UpdateDataModel();
            await Reload(dir);
            Assert.Equal(JsonConnector.DATA_VERSION, W.Data.ModelVersion);
            Assert.Equal(new[] { 6, 5, 7 }, W.Data.Drops[0].Cases.Select(c => c.ID));

        }
    }

    public class DropUnitTests
    {
        [Fact]
        public void TotalsFollowTheEntries()
        {
            var drop = new DropUnit { Fixed = 100, StartDate = new DateTime(2026, 1, 1, 23, 0, 0), EndDate = new DateTime(2026, 1, 3, 1, 0, 0), Active = false };
            drop.Cases.Add(new CaseReport { Payment = 150, Percent = 50 });
            drop.Cases.Add(new CaseReport { Payment = 99, Percent = 10 });
            drop.OtherPayments.Add("night", 40);
            drop.BreakDays.Add("sick", 1);
            drop.CutOffs.Add("rent", 30);
            drop.Paid.Add("cash", 200);

            Assert.Equal(85, drop.TotalCases);
            Assert.Equal(7, new DropUnit { Cases = { new CaseReport { Payment = 100, Percent = 7 } } }.TotalCases);
            Assert.Equal(300 + 85 + 40 - 100, drop.TotalDues);
            Assert.Equal(230, drop.TotalCuts);
            Assert.Equal(325 - 230, drop.TotalRemainingUntil(drop.EndDate));
            Assert.Equal(325 - 30, drop.Profit);
            drop.Active = true;
            Assert.True(drop.TotalDues > 325);
        }

        [Fact]
        public void StoredTotalsStandWhileTheListsAreEmpty()
        {
            var drop = new DropUnit { TotalCases = 7, TotalBreakDays = 2, TotalFines = 3, TotalPaid = 4, TotalOtherPayments = 5 };
            Assert.Equal((7, 2d, 3d, 4d, 5d), (drop.TotalCases, drop.TotalBreakDays, drop.TotalFines, drop.TotalPaid, drop.TotalOtherPayments));
            drop.Paid.Add("cash", 10);
            drop.Cases.Add(new CaseReport { Payment = 10, Percent = 100 });
            Assert.Equal((10, 10d), (drop.TotalCases, drop.TotalPaid));
        }
    }
}
