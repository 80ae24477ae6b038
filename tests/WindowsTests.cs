using System.ComponentModel;
using System.Security.Cryptography;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Windows;
using Xunit;

namespace Crm.RemoteControl.Tests;

public sealed class HostSessionTests
{
    private readonly List<string> log = [];
    private readonly HostControlRouter router;

    /// <summary>
    /// Input reaching the router's output is logged as the member id and the packet's second byte.
    /// </summary>
    public HostSessionTests() => router = new((id, packet) => log.Add($"input {id} {packet[1]}"));

    /// <summary>
    /// Each state report logs whether the member controls, the viewer count, and the controller's
    /// name, which is the id in upper case.
    /// </summary>
    private void Add(string id) => router.Add(id, id.ToUpperInvariant(), state =>
        log.Add($"{id} {(state.CanControl ? "controls" : "watches")} {state.Viewers} {state.Controller}"));

    [Fact]
    public void ControlStartsWithTheFirstMemberAndMovesOnlyByTheRules()
    {
        Add("a");
        Add("b");
        router.Input("b", RemoteInput.Packet(0, 1, 1, 0));
        router.Input("a", RemoteInput.Packet(0, 1, 1, 0));
        // a, the first member, controls. b's input is dropped and a's is forwarded.
        Assert.Equal(["a controls 1 A", "a controls 2 A", "b watches 2 A", "input a 0"], log);

        // Ignored: giving up control one does not hold, taking it again, an unknown member.
        router.Take("b", false);
        router.Take("a", true);
        router.Take("x", true);
        Assert.Equal(4, log.Count);

        // The owner's keys and buttons are released before control moves.
        router.Take("b", true);
        // Before handing over, the router sends a release for a, which shows as "input a 6".
        Assert.Equal(["input a 6", "a watches 2 B", "b controls 2 B"], log[4..]);
        router.Take("b", false);
        // Giving up control leaves no controller, so the name comes out empty.
        Assert.Equal(["input b 6", "a watches 2 ", "b watches 2 "], log[7..]);
    }

    [Fact]
    public void FourMembersAtMostAndRemovingTheControllerReleasesItsInput()
    {
        foreach (var id in new[] { "a", "b", "c", "d" }) Add(id);
        // A fifth member is refused, and so is a duplicate id.
        Assert.Throws<InvalidOperationException>(() => Add("e"));
        router.Remove("a");
        Add("a");
        Assert.Throws<InvalidOperationException>(() => Add("a"));
        log.Clear();
        router.Remove("b");
        // A second removal of b is ignored and produces no further reports.
        router.Remove("b");
        Assert.Equal(["a watches 3 ", "c watches 3 ", "d watches 3 "], log.Order());
        router.Take("c", true);
        log.Clear();
        router.Remove("c");
        // Removing controller c releases its input first (log[0]), before the other members are
        // told.
        Assert.Equal(["a watches 2 ", "d watches 2 ", "input c 6"], log.Order());
        Assert.Equal("input c 6", log[0]);
    }

    [Fact]
    public async Task LockStateIsCapturedOnTheFirstJoinAndRestoredOnTheLastLeave()
    {
        int captures = 0, restores = 0;
        // The factory counts captures, and each restore it returns counts restores.
        var lifetime = new HostSessionLifetime(() =>
        {
            captures++;
            return new SessionLockRestore(() => Task.FromResult(++restores));
        });
        await lifetime.JoinAsync("a");
        await lifetime.JoinAsync("b");
        // Joining twice with the same id throws, and leaving with an unknown id is ignored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lifetime.JoinAsync("b"));
        await lifetime.LeaveAsync("a");
        await lifetime.LeaveAsync("unknown");
        Assert.Equal((1, 0), (captures, restores));
        await lifetime.LeaveAsync("b");
        Assert.Equal((1, 1), (captures, restores));
        await lifetime.JoinAsync("c");
        // Once everyone has left, the next join captures again.
        Assert.Equal(2, captures);
    }

    [Fact]
    public void InputDispatchReportsBlockedAndRecoveredOncePerChange()
    {
        var denied = true;
        var dispatch = new InputDispatch(_ =>
        {
            if (denied) throw new Win32Exception(5);
            log.Add("applied");
        }, _ => log.Add("blocked"), () => log.Add("recovered"));
        foreach (var state in new[] { true, true, false, false, true, true })
        {
            denied = state;
            dispatch.Apply(RemoteInput.Packet(0, 0, 0, 0));
        }
        // The first denial reports "blocked" and a repeat stays silent. The first success after a
        // block applies first and then reports "recovered".
        Assert.Equal(["blocked", "applied", "recovered", "applied", "blocked"], log);
    }
}

[Collection(ServiceFixture.Name)]
public sealed class SoftwareUpdateTests(ServiceFixture service)
{
    [Fact]
    public async Task ANewerVersionIsOfferedAndADownloadThatDiffersIsRefused()
    {
        // 200,000 random bytes for the update file.
        var setup = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(Path.Combine(service.Updates, "setup.exe"), setup);
        File.WriteAllText(Path.Combine(service.Updates, "installer.json"), """{"version":"9.1.0.0","file":"setup.exe"}""");
        PrivateServerPreference.Save(service.Origin);
        try
        {
            var updates = new SoftwareUpdates();
            var targets = new List<string?>();
            updates.DownloadTargetChanged += manifest => targets.Add(manifest?.Version);
            // The same version offers nothing and raises no event.
            Assert.Null(await updates.CheckAsync("9.1.0.0", default));
            var manifest = await updates.CheckAsync("9.0.0.0", default);
            // The newer manifest raises DownloadTargetChanged once.
            Assert.Equal(["9.1.0.0"], targets);

            long received = 0;
            var path = await updates.DownloadAsync(manifest!, default, bytes => received = bytes);
            Assert.Equal(setup.Length, received);
            SoftwareUpdates.OpenVerified(path, manifest!).Dispose();
            // Flipping one bit makes OpenVerified refuse the file.
            setup[1000] ^= 1;
            File.WriteAllBytes(path, setup);
            Assert.Throws<InvalidDataException>(() => SoftwareUpdates.OpenVerified(path, manifest!));
        }
        finally
        {
            PrivateServerPreference.Clear();
        }
    }
}
