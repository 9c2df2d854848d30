using System.IO;
using Xunit;

namespace DorleLia.Tests
{
    public class AccountTests
    {
        static string AccountFile { get { return Path.Combine(Lib.Root, "account.dat"); } }

        [Fact]
        public void LogInKeepsTheTokenAndLogOutDropsIt()
        {
            using (var site = new SiteRun())
            {
                Account.Api = site.Url;
                // Logging in by email still gives the name "ada", because the site matches the
                // login against name or email, ignoring case, and answers with the name.
                Assert.Null(Account.LogIn("ada@example.com", "letmein"));
                // Cleared in memory so the next lines show that Load restores them from
                // account.dat.
                Account.Name = Account.Token = null;

                Account.Load();
                Assert.Equal("ada", Account.Name);
                Assert.True(Account.Check());
                // The site's log reaches the test through a pipe, so it may come a moment after the answer.
                site.WaitFor("GET /api/me");

                Account.LogOut();
                Assert.Null(Account.Name);
                Assert.False(File.Exists(AccountFile));
            }
        }

        [Fact]
        public void WrongPasswordShowsTheSitesError()
        {
            using (var site = new SiteRun())
            {
                Account.Api = site.Url;
                Account.LogOut();
                Assert.Equal("Wrong username or password.", Account.LogIn("ada", "nope"));
                Assert.Null(Account.Token);
                Assert.False(File.Exists(AccountFile));
            }
        }

        [Fact]
        public void CheckSignsOutWhenTheSiteNoLongerKnowsTheToken()
        {
            using (var site = new SiteRun())
            {
                Account.Api = site.Url;
                Assert.Null(Account.LogIn("ada", "letmein"));
                // Only a 401 signs out: a site that can't be reached keeps the token.
                Account.Api = "http://127.0.0.1:1";
                Assert.True(Account.Check());
                Assert.Equal("ada", Account.Name);
                Account.Api = site.Url;
                site.Restart();

                Assert.False(Account.Check());
                Assert.Null(Account.Name);
                Assert.False(File.Exists(AccountFile));
            }
        }
    }
}
