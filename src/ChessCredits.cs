/*
 * Builds the credit text the game shows from a fixed table whose entries each hold a work, its
 * author, its licence, its source and whether a phone build lists it. Text and WithSources both
 * read through Shown, which on a phone keeps only the entries flagged for the phone and elsewhere
 * yields the whole table in declared order. Text follows those lines with the add-on credits and a
 * closing notice on the engine's licence and source, while WithSources gives just the table lines
 * with each source appended. StockfishLicence reads the licence text from the resources on every
 * access.
 */
using System.Collections.Generic;
using UnityEngine;

// Credits for the engine, the rules library and the assets the game uses, with their licences.
public static class ChessCredits
{
    /// <summary>
    /// An immutable credit record; Phone defaults to false, so an entry is hidden on phones unless
    /// its constructor call passes phone: true.
    /// </summary>
    public readonly struct Credit
    {
        public readonly string What, Who, Licence, Source;
        public readonly bool Phone;
        public Credit(string what, string who, string licence, string source, bool phone = false)
        {
            What = what;
            Who = who;
            Licence = licence;
            Source = source;
            Phone = phone;
        }
    }

    // Entries marked for the phone are the only ones listed in a phone build.
    public static readonly Credit[] BuiltIn = new[]
    {
        new Credit("Chess engine: Stockfish 17", "the Stockfish developers", "GPL v3",
            StockfishSource, phone: true),
        new Credit("Chess rules: ChessDotNet", "ProgramFOX", "MIT", "https://github.com/ProgramFOX/Chess.NET", phone: true),
        new Credit("Sounds: Impact, Interface and Music Jingles packs", "Kenney", "CC0", "https://kenney.nl", phone: true),
        new Credit("Music: Chopin piano works", "Musopen", "CC0", "https://archive.org/details/musopen-chopin", phone: true),
        new Credit("2D pieces", "Robin Example (Rexample)", "BSD",
            "https://commons.wikimedia.org/wiki/User:Rexample", phone: true),
        new Credit("Smoking room", "The Hallwyl Museum", "CC BY 4.0",
            "https://sketchfab.com/3d-models/the-smoking-room-2247ed77976a40b6ae81271cd6b149c8"),
        new Credit("Drawing room", "The Hallwyl Museum", "CC BY 4.0",
            "https://sketchfab.com/3d-models/the-great-drawing-room-feb9ad17e042418c8e759b81e3b2e5d7"),
        new Credit("Living room", "Renend Studio", "CC BY 4.0",
            "https://sketchfab.com/3d-models/modular-vintage-living-room-game-ready-pbr-d83c3f837bae4c9aa52fafc476500386"),
        new Credit("Studio", "modeler101", "Sketchfab Standard", "https://sketchfab.com/3d-models/interior-7-ca0a4761ac514ed3a7d4a21d23e935eb"),
        new Credit("Loft", "modeler101", "Sketchfab Standard", "https://sketchfab.com/3d-models/loft-interior-6-for-free-32b216c355894218a778345e9c91661d"),
        new Credit("Loft view: Forest Slope", "Sam Sample, Poly Haven", "CC0", "https://polyhaven.com/a/forest_slope"),
        new Credit("Office", "modeler101", "Sketchfab Standard", "https://sketchfab.com/3d-models/loft-18-mini-office-venvironment-00f610a2e4504ba59aad766e705c395e"),
        new Credit("Marquetry table", "Virtual Museums of Małopolska", "CC BY 4.0", "https://sketchfab.com/3d-models/marquetry-table-689d68be94b24799b588fd0936b5ddc0"),
        new Credit("Victorian table", "tablemaker77", "CC BY 4.0", "https://sketchfab.com/3d-models/the-royal-victorian-coffee-table-2d024f5dfc93487f90aaee18119e61f6"),
        new Credit("Walnut set", "Lee Placeholder", "Sketchfab Standard", "https://sketchfab.com/3d-models/chess-set-df8d1bd2836a42718c2212fbe93702fb"),
        new Credit("Ebony set", "Jordan Demo", "Sketchfab Standard", "https://sketchfab.com/3d-models/chess-set-15daf94ae5c74e1282c0a97ac9dd0f29"),
        new Credit("Marble set", "Console Art Cybernetic", "Sketchfab Standard", "https://sketchfab.com/3d-models/chess-set-dc104d4f62e34cb5bb948cf80f546cff"),
        new Credit("Chess clock", "Glowbox 3D", "Sketchfab Standard", "https://sketchfab.com/3d-models/wood-and-brass-analog-chess-clock-fb350ca6628549d5a5a42a3d048895d7"),
        new Credit("VR hands", "Casey Mock", "CC BY 4.0",
            "https://sketchfab.com/3d-models/mannequin-hand-photogrammetry-vr-ready-fe78bb31fce2484187c22c1a86fa7e24"),
    };

    // Where the engine's source code can be found.
    public const string StockfishSource = "https://github.com/official-stockfish/Stockfish/tree/sf_17";

    /// <summary>
    /// Each shown entry becomes "what by who (licence)" in table order, then come any add-on credit
    /// lines, and the engine notice always closes the list; the lines are joined with "\n", leaving
    /// no trailing newline. For example, on a phone with five flagged entries and no add-on lines
    /// the result has six lines.
    /// </summary>
    public static string Text
    {
        get
        {
            var lines = new List<string>();
            // Shown is evaluated afresh on every read, so the platform check runs at each access
            // rather than once.
            foreach (var c in Shown)
                lines.Add(c.What + " by " + c.Who + " (" + c.Licence + ")");
            lines.AddRange(ChessAddons.Credits);
            lines.Add("Stockfish is free software under the GNU GPL v3; its source code: " + StockfishSource);
            return string.Join("\n", lines);
        }
    }

    // The same credits with each line's source, the part of the credit that says where the work came from.
    public static string WithSources
    {
        get
        {
            // Unlike Text, this list leaves out the add-on credits and the engine notice, and puts
            // each source after a colon.
            var lines = new List<string>();
            foreach (var c in Shown)
                lines.Add(c.What + " by " + c.Who + " (" + c.Licence + "): " + c.Source);
            return string.Join("\n", lines);
        }
    }

    // The engine's licence text, loaded from the resources.
    public static string StockfishLicence
    {
        get
        {
            // Resources.Load returns null when no text asset exists at that path under a Resources
            // folder, so a missing file yields an empty string instead of an exception; nothing is
            // cached, so each read loads again.
            TextAsset t = Resources.Load<TextAsset>("Licenses/Stockfish-GPLv3");
            return t != null ? t.text : "";
        }
    }

    /// <summary>
    /// Enumerable.Where is lazy and filters each time it is enumerated; off the phone the array
    /// itself is returned unfiltered.
    /// </summary>
    static IEnumerable<Credit> Shown => ChessPlatform.IsPhone ? System.Linq.Enumerable.Where(BuiltIn, c => c.Phone) : BuiltIn;
}
