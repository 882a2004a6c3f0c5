using ExitGames.Client.Photon;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Teams;
using Photon.Pun;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// Team modes in a room of the Photon stand-in: a match from a map's game block (assign,
    /// balance, the master declares the winner) and the start countdown the engines wait for.
    /// </summary>
    [Collection("game")]
    public sealed class TeamsTests
    {
        private readonly GameFixture _game;
        public TeamsTests(GameFixture game) { _game = game; }

        [Fact]
        public void TeamMatch_FromGameBlock_AssignBalanceAndMasterDeclaresWinner()
        {
            Room(SessionPhase.Airport, 0);
            var map = new PeakMap { Id = "teamtest", Teams = new TeamsSpec { Mode = "teams", Count = 2 } };
            Assert.True(TeamState.HostSetConfig(TeamConfig.FromMap(map), true));
            _game.Frames(3);
            Assert.Equal("teams", TeamState.Config.Mode);
            Assert.True(TeamState.HostAssign(TeamRules.KeyOf(PhotonNetwork.LocalPlayer), 1, true));
            _game.Frames(3);
            Assert.Equal(1, TeamRules.TeamOf(PhotonNetwork.LocalPlayer));
            Assert.True(TeamState.HostBalance());
            _game.Frames(3);
            Assert.InRange(TeamRules.TeamOf(PhotonNetwork.LocalPlayer), 0, 1);

            Room(SessionPhase.Running, 1, PhotonNetwork.Time - 10d);
            Assert.True(TeamMatch.DeclareWinner(1, "test"));
            _game.Frames(3);
            Assert.Equal(1, TeamState.Winner);
            // Only one winner per run.
            Assert.False(TeamMatch.DeclareWinner(0, "test"));
        }

        [Fact]
        public void StartCountdown_MatchStartsCountdownAfterRelease()
        {
            // The second release lies Seconds + 1 s back, and a start time must be above zero; offline,
            // Photon's clock counts from the start of the process, so it has to be past that first.
            while (PhotonNetwork.Time < StartCountdown.Seconds + 1.5d)
            {
                _game.Frames(1);
                System.Threading.Thread.Sleep(10);
            }
            double now = PhotonNetwork.Time;
            Room(SessionPhase.Running, 7, now);
            Assert.Equal(now + StartCountdown.Seconds, StartCountdown.MatchT0(SessionState.Room), 3);
            Assert.False(StartCountdown.MatchStarted(SessionState.Room, out _));
            Assert.True(StartCountdown.InputLocked);

            Room(SessionPhase.Running, 7, now - StartCountdown.Seconds - 1d);
            Assert.True(StartCountdown.MatchStarted(SessionState.Room, out double t0));
            Assert.Equal(now - 1d, t0, 3);
            Assert.False(StartCountdown.InputLocked);
        }

        [Fact]
        public void StartCountdown_RoomWithoutStartTime_StartsAtOnceButNotBeforeRunning()
        {
            Room(SessionPhase.Loading, 8);
            Assert.False(StartCountdown.MatchStarted(SessionState.Room, out _));
            Room(SessionPhase.Running, 8);
            Assert.True(StartCountdown.MatchStarted(SessionState.Room, out double t0));
            Assert.Equal(0d, t0);
        }

        [Fact]
        public void MatchTactic_OutsideBombRounds_HasNoBombAndNothingToDo()
        {
            Room(SessionPhase.Running, 9, PhotonNetwork.Time - 10d);
            var map = new PeakMap { Id = "coop", Teams = new TeamsSpec { Mode = "coop" } };
            TeamState.HostSetConfig(TeamConfig.FromMap(map), true);
            _game.Frames(3);
            Assert.False(MatchTactic.Active);
            Assert.Equal(MatchTactic.BNone, MatchTactic.TheBomb.State);
            Assert.Equal(0, MatchTactic.CanDo);
            Assert.False(MatchTactic.HostagesDone);
        }
    }
}
