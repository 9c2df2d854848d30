using System.Linq;
using Xunit;

namespace DorleLia.Tests
{
    public class DiscordTests
    {
        [Fact]
        public void PresenceReachesDiscordOnceAndAgainAfterItRestarts()
        {
            using (var discord = new StandIn("Discord.exe", "", "discord: listening"))
            using (var rpc = new DiscordPresence())
            {
                rpc.Set(new DiscordPresence.Activity { Details = "Playing Ember Road", State = "on PC · DorleLia", Start = 1700000000 });
                discord.WaitFor("discord: activity Playing Ember Road | on PC · DorleLia | start 1700000000");
                Assert.Contains("discord: handshake from app " + DiscordPresence.AppId, discord.Lines());

                // Setting the same activity again must send nothing; a second of pumping gives a
                // repeat time to show.
                int sent = discord.Lines().Count(l => l.StartsWith("discord: activity"));
                rpc.Set(new DiscordPresence.Activity { Details = "Playing Ember Road", State = "on PC · DorleLia", Start = 1700000000 });
                Wait.Pump(1000);
                Assert.Equal(sent, discord.Lines().Count(l => l.StartsWith("discord: activity")));

                // After Discord restarts, the next Set has to reconnect and handshake again by
                // itself.
                discord.Restart();
                rpc.Set(new DiscordPresence.Activity { Details = "Browsing DorleLia", State = "dorlelia.example" });
                // With no Start, no timestamps are sent, and the listener prints "-".
                discord.WaitFor("discord: activity Browsing DorleLia | dorlelia.example | start -");
                Assert.True(rpc.Connected);
            }
        }
    }
}
