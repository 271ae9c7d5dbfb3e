/*
 * Checks how the revive count is shared through a Photon room property and how the F9 key writes a
 * diagnostic dump. Only the master writes the property, clients only read it, and offline play
 * uses the local count.
 */
using Photon.Pun;
using ReviveAll;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    [Fact]
    public void MasterSyncsRevivesLeftAndEveryoneSeesTheCount()
    {
        Session.Level();
        // Each 1.1 s wait leaves time for one sync of RA_Left after the role changes.
        Session.Run("wait 1", "room master", "wait 1.1");
        Assert.Equal(3, PhotonNetwork.CurrentRoom.CustomProperties["RA_Left"]);
        Plugin.Bonus = 2;
        Session.Run("wait 1.1");
        Assert.Equal(5, PhotonNetwork.CurrentRoom.CustomProperties["RA_Left"]);
        Assert.Contains(Frame.Drawn, d => d.EndsWith(": Revives left: 5"));

        // A client shows the room's value, not its own count, and writes nothing.
        Session.Run("room client");
        Plugin.Bonus = 4;
        Session.Run("wait 1.1");
        Assert.Equal(5, PhotonNetwork.CurrentRoom.CustomProperties["RA_Left"]);
        Assert.Contains(Frame.Drawn, d => d.EndsWith(": Revives left: 5"));

        Session.Run("room off", "wait 1");
        // Back offline the local count shows again: 3 plus the client's bonus of 4 gives 7.
        Assert.Contains(Frame.Drawn, d => d.EndsWith(": Revives left: 7"));
    }

    [Fact]
    public void F9WritesTheDumpAndLogsAFailureWithoutStatsManager()
    {
        Session.Level();
        // The items are loaded first, so the dump can report them as present in itemDictionary.
        Session.Run("load", "key F9");
        string dump = File.ReadAllText(Path.Combine(Session.Dir, "BepInEx", "ReviveAll_dump.txt"));
        Assert.Contains("itemDictionary enthält 'Item Revive All': True", dump);
        Assert.Contains("Verbrauchte: 0  Gekaufte: 0  Übrig: 3", dump);
        Assert.Contains("PrefabRef RegisterItem(ItemAttributes itemAttributes)", dump);
        Assert.Contains("== REPOLib-Typen ==\nREPOLib.Plugin\nREPOLib.Modules.Items", dump.Replace("\r", ""));

        // As before the game has made its StatsManager.
        StatsManager.instance = null;
        Session.Run("key F9");
        Assert.Contains("Dump fehlgeschlagen", Session.Log);
    }
}
