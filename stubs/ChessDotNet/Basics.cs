// Stand-in for the ChessDotNet rules library, written from the project's callers: the sides, squares and
// moves that the game passes around.
using System;

namespace ChessDotNet
{
    public enum Player { White, Black, None }

    public enum File { A, B, C, D, E, F, G, H }

    /// <summary>What MakeMove did. Every legal move has Move set, plus any of the other flags.</summary>
    [Flags]
    public enum MoveType
    {
        Invalid = 1,
        Move = 2,
        Capture = 4,
        Castling = 8,
        Promotion = 16,
        EnPassant = 32
    }

    /// <summary>A board square; "E2" and "e2" both name the same one, and ToString gives "E2".</summary>
    public class Position : IEquatable<Position>
    {
        public File File { get; }
        public int Rank { get; }

        public Position(File file, int rank)
        {
            if (file < File.A || file > File.H || rank < 1 || rank > 8)
                throw new ArgumentException("No such square: " + file + rank);
            File = file;
            Rank = rank;
        }

        public Position(string square)
            : this(square != null && square.Length == 2 ? (File)(char.ToUpperInvariant(square[0]) - 'A') : (File)(-1),
                   square != null && square.Length == 2 ? square[1] - '0' : 0) { }

        public bool Equals(Position other) => other is not null && File == other.File && Rank == other.Rank;
        public override bool Equals(object obj) => Equals(obj as Position);
        public override int GetHashCode() => (int)File * 8 + Rank;
        public static bool operator ==(Position a, Position b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Position a, Position b) => !(a == b);
        public override string ToString() => File.ToString() + Rank;
    }

    /// <summary>
    /// A move of one side's piece; Promotion names the piece a pawn becomes (Q, R, B or N, either case).
    /// SAN is filled in for the moves that ChessGame.Moves records.
    /// </summary>
    public class Move
    {
        public Position OriginalPosition { get; }
        public Position NewPosition { get; }
        public Player Player { get; }
        public char? Promotion { get; }
        public string SAN { get; internal set; }

        public Move(Position originalPosition, Position newPosition, Player player, char? promotion = null)
        {
            OriginalPosition = originalPosition;
            NewPosition = newPosition;
            Player = player;
            Promotion = promotion == null ? null : char.ToUpperInvariant(promotion.Value);
        }

        public Move(string originalPosition, string newPosition, Player player, char? promotion = null)
            : this(new Position(originalPosition), new Position(newPosition), player, promotion) { }

        public override string ToString() => OriginalPosition + "-" + NewPosition + (Promotion == null ? "" : "=" + Promotion);
    }
}
