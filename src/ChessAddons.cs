/*
 * The add-on packs: ChessAddonPack assets found under Resources/Addons on first use. Their rooms join
 * the palace's list and their credit lines the credits. Packs are read at once, so Ready is true from
 * the start and Changed is raised by nothing yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// One pack of extra content: rooms for the palace and the credit lines for what it brings.
public class ChessAddonPack : ScriptableObject
{
    [Serializable]
    public class RoomEntry
    {
        public string name;
        public string[] scenes = new string[0];
    }

    public RoomEntry[] rooms = new RoomEntry[0];
    public string[] credits = new string[0];
}

public static class ChessAddons
{
    const string ResourceFolder = "Addons";
    static ChessAddonPack[] s_Packs;

    static ChessAddonPack[] Packs => s_Packs ??= Resources.LoadAll<ChessAddonPack>(ResourceFolder);

    public static bool Ready => true;
    public static event Action Changed;
    public static IEnumerable<ChessAddonPack.RoomEntry> Rooms => Packs.SelectMany(p => p.rooms);
    public static IEnumerable<string> Credits => Packs.SelectMany(p => p.credits);
}
