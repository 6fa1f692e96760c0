/*
 * Exercises ChangeJournalDB on the database for volume "tests". Rows are added singly or in a
 * batch, turned into paths by following each row's parent FRN, then moved and deleted. The test
 * also checks that a repeated FRN and an unreadable row each leave the table usable.
 */
using System.Data.SQLite;
using System.Threading;
using WDIO;
using Xunit;

namespace WDEngine.Tests
{
    public class ChangeJournalDBTests
    {
        [Fact]
        public void StoreResolvesPathsThroughTheParentChainFollowsChangesAndRefusesARepeatedFRN()
        {
            using (ChangeJournalDB db = new ChangeJournalDB("tests"))
            {
                Assert.True(db.Add(new USNInfo[] {
                    new USNInfo { frn = 1, pfrn = 0, name = "dir" },
                    new USNInfo { frn = 2, pfrn = 1, name = "sub" } }));
                Assert.True(db.Add(new USNInfo { frn = 3, pfrn = 2, name = "file.txt" }));
                // Names run from the top ancestor down, each followed by a backslash; the walk
                // stops at parent 0.
                Assert.Equal(@"dir\sub\file.txt\", db.GetPath(3));

                // Refused without an Add log line, so the count stays at 3.
                Assert.False(db.Add(new USNInfo { frn = 2, pfrn = 1, name = "again" }));
                Assert.DoesNotContain("ChangeJournalDB::Add", Log.Text);
                Assert.Equal(3, db.Count());

                Assert.True(db.Change(new USNInfo { frn = 2, pfrn = 0, name = "moved" }));
                Assert.Equal(@"moved\file.txt\", db.GetPath(3));
                Assert.True(db.Delete(2));
                // Deleting the parent leaves no row to follow, so the path is the file's name
                // alone.
                Assert.Equal(@"file.txt\", db.GetPath(3));
                Assert.Equal(2, db.Count());

                // A row that can't be read ends the walk: it is not read again and again
                using (SQLiteConnection other = new SQLiteConnection("Data Source=" + Path.Combine(SpecialFolderPath.AppDataPath(), "ChangeJournaltests.db3")))
                {
                    // Same file Open builds for volume "tests", so db reads this row; its PFRN is
                    // text, not a number.
                    other.Open();
                    new SQLiteCommand("INSERT INTO [USNQueue] ([FRN], [PFRN], [Name]) VALUES (9, 'none', 'file')", other).ExecuteNonQuery();
                }
                Thread unreadable = new Thread(() => db.GetPath(9)) { IsBackground = true };
                unreadable.Start();
                Assert.True(unreadable.Join(5000));
                Assert.Contains("ChangeJournalDB::GetPath", Log.Text);
                // The unreadable row with FRN 9 is still counted.
                Assert.Equal(3, db.Count());

                db.Empty();
                Assert.Equal(0, db.Count());
            }
        }
    }
}
