// Stand-in for the Groups mod (small working replacement; the mod cannot be had here): the current group's members.
using System.Collections.Generic;
using BepInEx;

namespace Groups
{
    [BepInPlugin("org.bepinex.plugins.groups", "Groups", "1.2.0")]
    public class GroupsPlugin : BaseUnityPlugin
    {
        private void Awake() { API.LeaveGroup(); }
    }

    public struct PlayerReference
    {
        public long peerId;
        public string name;
        public PlayerReference(long peerId, string name) { this.peerId = peerId; this.name = name; }
    }

    public static class API
    {
        private static readonly List<PlayerReference> members = new List<PlayerReference>();
        public static List<PlayerReference> GroupPlayers() { return new List<PlayerReference>(members); }
        // Host side (not the mod's API): the group is formed with these members (yourself included), or left.
        public static void SetGroup(IEnumerable<PlayerReference> players) { members.Clear(); members.AddRange(players); }
        public static void LeaveGroup() { members.Clear(); }
    }
}
