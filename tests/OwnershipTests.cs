/*
 * Checks which session the plugin gives each dungeon object to as the local player and peers move
 * in and out of the interior. Each test loads the plugin into the example world, places players,
 * plays frames and then reads owners. The last two tests check that the game's own ownership pass
 * runs instead when the plugin is disabled or its check throws.
 */
using LazyDungeons;
using UnityEngine;
using Xunit;

public class OwnershipTests : WorldTest
{
    private static readonly long Session = ZDOMan.GetSessionID();

    [Fact]
    public void InteriorObjectsGoOnlyToClientsInsideAndWithinTheRadius()
    {
        ZDO leftBehind = Example.Objects[6];
        // Uid 9 is never added as a peer here, so this object starts with an owner that is not
        // connected.
        leftBehind.SetOwner(9L);
        Load();
        Player player = PlayerAtTheEntrance();
        Assert.False(Skeleton.HasOwner());
        Assert.False(Generator.HasOwner());
        Assert.Equal(Session, Tree.GetOwner());

        // A peer's claim on an interior object is replaced once the local player is inside.
        Skeleton.SetOwner(Example.PeerUid);
        player.transform.position = Example.Inside;
        Example.Frames(1);
        Assert.Equal(Session, Skeleton.GetOwner());
        Assert.Equal(Session, Generator.GetOwner());
        Assert.Equal(Session, leftBehind.GetOwner());
        // Per the test's name, only objects within the radius go to the inside client, so the
        // chest stays unowned.
        Assert.False(Chest.HasOwner());

        player.transform.position = Example.Entrance;
        Example.Frames(1);
        // Leaving the interior releases what was taken.
        Assert.False(Skeleton.HasOwner());
    }

    [Fact]
    public void AnOwnerKeepsWhatItMaySimulateWhileAnotherClientPassesBy()
    {
        Tree.SetOwner(Example.PeerUid);
        Load();
        Example.SpawnPlayer(Example.Inside);
        Example.Frames(1);
        ZNet.instance.m_peers.Add(new ZNetPeer(3L, Example.Inside));
        Example.Frames(1);
        Assert.Equal(Session, Skeleton.GetOwner());
        Assert.Equal(Example.PeerUid, Tree.GetOwner());

        // Moving the peer's reference position 2000 m away hands the tree to the local session on
        // the next frame.
        ZNet.instance.GetPeer(Example.PeerUid).m_refPos = new Vector3(2000f, 0f, 2000f);
        Example.Frames(1);
        Assert.Equal(Session, Tree.GetOwner());
    }

    [Fact]
    public void NonPersistentObjectsAreLeftAlone()
    {
        Skeleton.Persistent = false;
        Load();
        PlayerAtTheEntrance();
        // The plugin leaves a non-persistent object with its existing peer owner.
        Assert.Equal(Example.PeerUid, Skeleton.GetOwner());
    }

    [Fact]
    public void DisabledRunsTheGamesOwnPass()
    {
        Load("[1 - General]\nEnabled = false\n");
        PlayerAtTheEntrance();
        Assert.Equal(Session, Generator.GetOwner());
    }

    [Fact]
    public void WhenThePluginsPassThrowsTheGamesOwnPassRuns()
    {
        Fault(nameof(Interior.PeerMaySimulate));
        Load();
        PlayerAtTheEntrance();
        Assert.Equal(Session, Generator.GetOwner());
        // PlayerAtTheEntrance plays two frames, but the failure is logged only once.
        Assert.Equal(1, Count("ReleaseNearbyZDOS failed (further errors here are not logged)"));
    }
}
