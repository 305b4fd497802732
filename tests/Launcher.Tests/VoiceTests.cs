using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TalleVan;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The voice chat through LauncherVoiceClient against the voice stand-in, with the sound
    /// devices of the winmm stand-in.
    /// </summary>
    [Collection("stand-in")]
    public sealed class VoiceTests : IDisposable
    {
        private readonly List<LauncherVoiceClient> _clients = new List<LauncherVoiceClient>();
        /// <summary>
        /// Six hex characters per test instance keep its names apart from those of other tests.
        /// </summary>
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 6);

        [Fact]
        public async Task PublicChannelWithPasswordShowsInAnotherClientsList()
        {
            LauncherVoiceClient owner = await Connect("owner");
            LauncherVoiceClient other = await Connect("other");
            Assert.True(owner.IsConnected);

            // Created as not private, with a password, so it should be listed for others with
            // PasswordRequired set.
            owner.CreateChannel("Отряд " + _run, false, "pass");
            // The creator counts as owner once the server assigns a nonzero channel id.
            WaitFor(() => owner.CurrentChannelId != 0 && owner.IsOwner);
            // The other client's list is only filled after it asks for it.
            other.RequestChannelList();
            WaitFor(() => other.GetChannelsSnapshot().Any(x => x.ChannelId == owner.CurrentChannelId && x.PasswordRequired && x.ChannelName == "Отряд " + _run));
        }

        [Fact]
        public async Task JoinNeedsTheChannelsPassword()
        {
            LauncherVoiceClient owner = await Connect("owner");
            LauncherVoiceClient other = await Connect("other");
            var statuses = new List<string>();
            other.StatusChanged += x => { lock (statuses) statuses.Add(x); };
            owner.CreateChannel("Закрытый " + _run, false, "pass");
            WaitFor(() => owner.CurrentChannelId != 0);

            other.JoinChannel(owner.CurrentChannelId, "wrong");
            // A wrong password yields a status text containing that word stem, and the client
            // stays outside any channel.
            WaitFor(() => { lock (statuses) return statuses.Any(x => x.IndexOf("парол", StringComparison.OrdinalIgnoreCase) >= 0); });
            Assert.Equal(0u, other.CurrentChannelId);

            other.JoinChannel(owner.CurrentChannelId, "pass");
            // Both sides must see two members before the ids are compared.
            WaitFor(() => other.GetMembersSnapshot().Count == 2 && owner.GetMembersSnapshot().Count == 2);
            Assert.Equal(owner.CurrentChannelId, other.CurrentChannelId);
        }

        [Fact]
        public async Task InviteAcceptedJoinsPrivateChannelAndDeclinedDoesNot()
        {
            LauncherVoiceClient owner = await Connect("owner");
            LauncherVoiceClient guest = await Connect("guest");
            var invites = new List<VoiceInviteInfo>();
            var statuses = new List<string>();
            guest.InviteReceived += x => { lock (invites) invites.Add(x); };
            guest.StatusChanged += x => { lock (statuses) statuses.Add(x); };
            owner.CreateChannel("Приват " + _run, true, null);
            WaitFor(() => owner.CurrentChannelId != 0);

            // Invites go by full nickname, suffix included.
            owner.Invite("guest" + _run);
            WaitFor(() => { lock (invites) return invites.Count == 1; });
            Assert.Equal(owner.CurrentChannelId, invites[0].ChannelId);
            Assert.Equal("owner" + _run, invites[0].OwnerNickname);
            // A declined invite is used up, so accepting it afterwards is refused; the refusal also
            // shows the decline was handled before the owner invites again.
            guest.RespondInvite(invites[0].ChannelId, false);
            guest.RespondInvite(invites[0].ChannelId, true);
            // This status comes from accepting the used-up invite.
            WaitFor(() => { lock (statuses) return statuses.Any(x => x.IndexOf("приглашение", StringComparison.OrdinalIgnoreCase) >= 0); });
            owner.Invite("guest" + _run);
            WaitFor(() => { lock (invites) return invites.Count == 2; });
            Assert.Equal(0u, guest.CurrentChannelId);
            // The guest is still outside, and the owner is alone in the channel.
            Assert.Single(owner.GetMembersSnapshot());

            guest.RespondInvite(invites[1].ChannelId, true);
            WaitFor(() => guest.CurrentChannelId == owner.CurrentChannelId && owner.GetMembersSnapshot().Count == 2);
        }

        [Fact]
        public async Task OwnerKicksMemberAndMemberLeaves()
        {
            LauncherVoiceClient owner = await Connect("owner");
            LauncherVoiceClient kicked = await Connect("kicked");
            LauncherVoiceClient leaver = await Connect("leaver");
            // An empty password gives an open channel that anyone can join.
            owner.CreateChannel("Рейд " + _run, false, string.Empty);
            WaitFor(() => owner.CurrentChannelId != 0);
            kicked.JoinChannel(owner.CurrentChannelId, string.Empty);
            leaver.JoinChannel(owner.CurrentChannelId, string.Empty);
            WaitFor(() => owner.GetMembersSnapshot().Count == 3);

            // Kicks address the member by PlayerId taken from the owner's member list.
            owner.Kick(owner.GetMembersSnapshot().Single(x => x.Nickname == "kicked" + _run).PlayerId);
            WaitFor(() => kicked.CurrentChannelId == 0 && owner.GetMembersSnapshot().Count == 2);
            leaver.LeaveChannel();
            // The leaver's own member list empties, and the owner stays with one member and keeps
            // ownership.
            WaitFor(() => leaver.CurrentChannelId == 0 && leaver.GetMembersSnapshot().Count == 0 && owner.GetMembersSnapshot().Count == 1);
            Assert.True(owner.IsOwner);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PushToTalkAudioReachesOtherMember(bool udp)
        {
            // Without UDP the clients are given a port that never answers, so audio goes by TCP.
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The silent socket is bound but never read, so UDP probing to it gets no answer.
                int audioPort = udp ? LauncherConfig.VoiceAudioPort : ((IPEndPoint)silent.Client.LocalEndPoint).Port;
                LauncherVoiceClient speaker = await Connect("speaker", audioPort);
                LauncherVoiceClient listener = await Connect("listener", audioPort);
                speaker.CreateChannel("Голос " + _run, false, string.Empty);
                WaitFor(() => speaker.CurrentChannelId != 0);
                listener.JoinChannel(speaker.CurrentChannelId, string.Empty);
                WaitFor(() => listener.GetMembersSnapshot().Count == 2);
                if (udp)
                    WaitFor(() => speaker.TransportText.StartsWith("UDP") && listener.TransportText.StartsWith("UDP"));
                // Nobody speaks before push-to-talk is pressed.
                Assert.False(listener.GetMembersSnapshot().Single(x => x.Nickname == "speaker" + _run).IsSpeaking);

                speaker.SetPushToTalk(true);
                WaitFor(() => listener.GetMembersSnapshot().Single(x => x.Nickname == "speaker" + _run).IsSpeaking);
                // With the silent port the speaker's transport never became UDP, yet the audio
                // still arrived.
                Assert.Equal(udp, speaker.TransportText.StartsWith("UDP"));
            }
        }

        private async Task<LauncherVoiceClient> Connect(string name, int audioPort = LauncherConfig.VoiceAudioPort)
        {
            var client = new LauncherVoiceClient();
            // Registered before connecting, so Dispose reaches the client even if ConnectAsync
            // throws.
            _clients.Add(client);
            await client.ConnectAsync(LauncherConfig.VoiceServerHost, LauncherConfig.VoiceControlPort, audioPort, name + _run, null, -1, -1);
            return client;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 100 polls 50 ms apart, about 5 seconds, then one last check that fails the
            // test if still false.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            foreach (LauncherVoiceClient client in _clients)
                client.Dispose();
        }
    }
}
