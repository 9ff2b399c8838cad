// Stand-in for the ChessDotNet rules library, written from the project's callers: the pieces, told apart
// by type and by owner.
namespace ChessDotNet
{
    public abstract class Piece
    {
        readonly char _letter;

        protected Piece(Player owner, char letter)
        {
            Owner = owner;
            _letter = letter;
        }

        public Player Owner { get; }

        /// <summary>The FEN letter: upper case for White, lower case for Black.</summary>
        public char GetFenCharacter() => Owner == Player.White ? char.ToUpperInvariant(_letter) : _letter;
    }
}

namespace ChessDotNet.Pieces
{
    public class Pawn : Piece { public Pawn(Player owner) : base(owner, 'p') { } }
    public class Knight : Piece { public Knight(Player owner) : base(owner, 'n') { } }
    public class Bishop : Piece { public Bishop(Player owner) : base(owner, 'b') { } }
    public class Rook : Piece { public Rook(Player owner) : base(owner, 'r') { } }
    public class Queen : Piece { public Queen(Player owner) : base(owner, 'q') { } }
    public class King : Piece { public King(Player owner) : base(owner, 'k') { } }
}
