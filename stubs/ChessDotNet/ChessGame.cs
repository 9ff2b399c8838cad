// Stand-in for the ChessDotNet rules library, written from the project's callers: one game of standard chess,
// with legal moves, check, mate, stalemate, draws, FEN and the history in SAN.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using ChessDotNet.Pieces;

namespace ChessDotNet
{
    public class ChessGame
    {
        const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
        static readonly (int Df, int Dr)[] KnightSteps = { (1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2) };
        static readonly (int Df, int Dr)[] Straight = { (1, 0), (-1, 0), (0, 1), (0, -1) };
        static readonly (int Df, int Dr)[] Diagonal = { (1, 1), (1, -1), (-1, 1), (-1, -1) };
        // Castling rights in FEN order (K, Q, k, q): the king's and the rook's home squares of each.
        static readonly int[] RightKing = { 4, 4, 60, 60 };
        static readonly int[] RightRook = { 7, 0, 63, 56 };

        // Square index = (rank - 1) * 8 + file.
        readonly Piece[] _cells = new Piece[64];
        readonly bool[] _castle = new bool[4];
        int _enPassant = -1;
        int _halfMoves;
        int _fullMove = 1;
        readonly List<Move> _moves = new List<Move>();
        readonly List<string> _seen = new List<string>();

        public ChessGame() : this(StartFen) { }

        /// <summary>Starts from a FEN position; the two move counters may be left out.</summary>
        public ChessGame(string fen)
        {
            var parts = (fen ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var ranks = parts.Length >= 4 ? parts[0].Split('/') : null;
            if (ranks == null || ranks.Length != 8) throw new ArgumentException("Bad FEN: " + fen);
            for (int r = 0; r < 8; r++)
            {
                int f = 0;
                foreach (var c in ranks[7 - r])
                {
                    if (c >= '1' && c <= '8') f += c - '0';
                    else if (f < 8) _cells[r * 8 + f++] = Create(c) ?? throw new ArgumentException("Bad FEN: " + fen);
                    else f = 9;
                }
                if (f != 8) throw new ArgumentException("Bad FEN: " + fen);
            }
            WhoseTurn = parts[1] == "w" ? Player.White : parts[1] == "b" ? Player.Black : throw new ArgumentException("Bad FEN: " + fen);
            for (int i = 0; i < 4; i++) _castle[i] = parts[2].IndexOf("KQkq"[i]) >= 0;
            if (parts[3] != "-") _enPassant = Index(new Position(parts[3]));
            if (parts.Length >= 6 && (!int.TryParse(parts[4], out _halfMoves) || !int.TryParse(parts[5], out _fullMove)))
                throw new ArgumentException("Bad FEN: " + fen);
            _seen.Add(Key());
        }

        public Player WhoseTurn { get; private set; }

        /// <summary>The moves played since the start position, oldest first, each with its SAN.</summary>
        public ReadOnlyCollection<Move> Moves => _moves.AsReadOnly();

        public Piece GetPieceAt(Position position) => _cells[Index(position)];

        /// <summary>
        /// The legal moves of the piece on the square when its side is to move. A pawn reaching its last rank
        /// gives one move per square, with no promotion piece chosen yet.
        /// </summary>
        public ReadOnlyCollection<Move> GetValidMoves(Position from)
        {
            var result = new List<Move>();
            var piece = _cells[Index(from)];
            if (piece != null && piece.Owner == WhoseTurn)
                foreach (var (to, _) in Legal(Index(from)))
                    result.Add(new Move(from, ToPosition(to), piece.Owner));
            return result.AsReadOnly();
        }

        /// <summary>
        /// Plays the move if it is legal and returns what kind of move it was, else MoveType.Invalid and the
        /// game is unchanged. The callers hand in moves from the network and the engine with
        /// alreadyValidated set and rely on Invalid coming back, so the move is checked either way. A
        /// promotion with no piece named becomes a queen.
        /// </summary>
        public MoveType MakeMove(Move move, bool alreadyValidated)
        {
            if (move == null || move.Player != WhoseTurn) return MoveType.Invalid;
            int from = Index(move.OriginalPosition), to = Index(move.NewPosition);
            var piece = _cells[from];
            if (piece == null || piece.Owner != move.Player) return MoveType.Invalid;
            MoveType type = MoveType.Invalid;
            foreach (var m in Legal(from)) if (m.To == to) type = m.Type;
            if (type == MoveType.Invalid) return MoveType.Invalid;
            char? promotion = null;
            if ((type & MoveType.Promotion) != 0)
            {
                promotion = move.Promotion ?? 'Q';
                if ("QRBN".IndexOf(promotion.Value) < 0) return MoveType.Invalid;
            }
            else if (move.Promotion != null) return MoveType.Invalid;

            var san = San(from, to, type, promotion);
            var placed = promotion == null ? piece
                : Create(piece.Owner == Player.White ? promotion.Value : char.ToLowerInvariant(promotion.Value));
            bool pawn = piece is Pawn;
            Apply(_cells, from, to, type, placed);
            _enPassant = pawn && Math.Abs(to - from) == 16 ? (from + to) / 2 : -1;
            _halfMoves = pawn || (type & MoveType.Capture) != 0 ? 0 : _halfMoves + 1;
            if (WhoseTurn == Player.Black) _fullMove++;
            for (int i = 0; i < 4; i++)
                if (from == RightKing[i] || from == RightRook[i] || to == RightRook[i]) _castle[i] = false;
            WhoseTurn = Other(WhoseTurn);
            if (IsInCheck(WhoseTurn)) san += HasLegalMoves(WhoseTurn) ? "+" : "#";
            _moves.Add(new Move(move.OriginalPosition, move.NewPosition, move.Player, promotion) { SAN = san });
            _seen.Add(Key());
            return type;
        }

        public bool IsInCheck(Player player) => Attacked(_cells, KingSquare(_cells, player), Other(player));

        public bool IsCheckmated(Player player) => IsInCheck(player) && !HasLegalMoves(player);

        public bool IsStalemated(Player player) => player == WhoseTurn && !IsInCheck(player) && !HasLegalMoves(player);

        /// <summary>
        /// A draw by the position's own rules, stalemate aside: fifty moves by each side with no capture or
        /// pawn move, the same position the third time, or too little material left to mate.
        /// </summary>
        public bool IsDraw()
        {
            if (_halfMoves >= 100) return true;
            var key = Key();
            int repeats = 0;
            foreach (var seen in _seen) if (seen == key) repeats++;
            return repeats >= 3 || InsufficientMaterial();
        }

        /// <summary>The position in FEN, all six fields.</summary>
        public string GetFen() => Key() + " " + _halfMoves + " " + _fullMove;

        // The first four FEN fields: what makes two positions the same for a repetition.
        string Key()
        {
            var sb = new StringBuilder();
            for (int r = 7; r >= 0; r--)
            {
                int empty = 0;
                for (int f = 0; f < 8; f++)
                {
                    var p = _cells[r * 8 + f];
                    if (p == null) { empty++; continue; }
                    if (empty > 0) sb.Append(empty);
                    empty = 0;
                    sb.Append(p.GetFenCharacter());
                }
                if (empty > 0) sb.Append(empty);
                if (r > 0) sb.Append('/');
            }
            sb.Append(WhoseTurn == Player.White ? " w " : " b ");
            int rights = sb.Length;
            for (int i = 0; i < 4; i++) if (_castle[i]) sb.Append("KQkq"[i]);
            if (sb.Length == rights) sb.Append('-');
            sb.Append(' ').Append(_enPassant < 0 ? "-" : ToPosition(_enPassant).ToString().ToLowerInvariant());
            return sb.ToString();
        }

        bool InsufficientMaterial()
        {
            int minors = 0, bishopColours = 0;
            for (int i = 0; i < 64; i++)
            {
                var p = _cells[i];
                if (p == null || p is King) continue;
                if (p is Pawn || p is Rook || p is Queen) return false;
                minors++;
                if (p is Bishop) bishopColours |= 1 << ((i / 8 + i % 8) % 2);
                else bishopColours = 3;
            }
            // A lone minor piece, or bishops that all stand on squares of one colour.
            return minors <= 1 || bishopColours != 3;
        }

        bool HasLegalMoves(Player player)
        {
            for (int i = 0; i < 64; i++)
                if (_cells[i] != null && _cells[i].Owner == player && Legal(i).Count > 0) return true;
            return false;
        }

        // The moves of the piece on the square that do not leave its own king attacked.
        List<(int To, MoveType Type)> Legal(int from)
        {
            var piece = _cells[from];
            var legal = new List<(int To, MoveType Type)>();
            foreach (var m in Pseudo(from))
            {
                var after = (Piece[])_cells.Clone();
                Apply(after, from, m.To, m.Type, piece);
                if (!Attacked(after, KingSquare(after, piece.Owner), Other(piece.Owner))) legal.Add(m);
            }
            return legal;
        }

        // The moves the piece's own movement allows, before its king's safety is checked.
        List<(int To, MoveType Type)> Pseudo(int from)
        {
            var list = new List<(int To, MoveType Type)>();
            var piece = _cells[from];
            var me = piece.Owner;
            int f = from % 8, r = from / 8;
            void Step(int df, int dr, bool slide)
            {
                for (int tf = f + df, tr = r + dr; On(tf, tr); tf += df, tr += dr)
                {
                    var target = _cells[tr * 8 + tf];
                    if (target == null) list.Add((tr * 8 + tf, MoveType.Move));
                    else if (target.Owner != me) list.Add((tr * 8 + tf, MoveType.Move | MoveType.Capture));
                    if (target != null || !slide) return;
                }
            }
            switch (piece)
            {
                case Pawn:
                    int dir = me == Player.White ? 1 : -1;
                    var promote = r + dir == (me == Player.White ? 7 : 0) ? MoveType.Promotion : 0;
                    if (On(f, r + dir) && _cells[(r + dir) * 8 + f] == null)
                    {
                        list.Add(((r + dir) * 8 + f, MoveType.Move | promote));
                        if (r == (me == Player.White ? 1 : 6) && _cells[(r + 2 * dir) * 8 + f] == null)
                            list.Add(((r + 2 * dir) * 8 + f, MoveType.Move));
                    }
                    foreach (var df in new[] { -1, 1 })
                    {
                        if (!On(f + df, r + dir)) continue;
                        int to = (r + dir) * 8 + f + df;
                        if (_cells[to] != null && _cells[to].Owner != me)
                            list.Add((to, MoveType.Move | MoveType.Capture | promote));
                        else if (_cells[to] == null && to == _enPassant && me == WhoseTurn)
                            list.Add((to, MoveType.Move | MoveType.Capture | MoveType.EnPassant));
                    }
                    break;
                case Knight:
                    foreach (var (df, dr) in KnightSteps) Step(df, dr, false);
                    break;
                case King:
                    foreach (var (df, dr) in Straight) Step(df, dr, false);
                    foreach (var (df, dr) in Diagonal) Step(df, dr, false);
                    int home = me == Player.White ? 0 : 56, right = me == Player.White ? 0 : 2;
                    var them = Other(me);
                    if (from != home + 4 || Attacked(_cells, from, them)) break;
                    if (_castle[right] && _cells[home + 7] is Rook && _cells[home + 7].Owner == me
                        && _cells[home + 5] == null && _cells[home + 6] == null && !Attacked(_cells, home + 5, them))
                        list.Add((home + 6, MoveType.Move | MoveType.Castling));
                    if (_castle[right + 1] && _cells[home] is Rook && _cells[home].Owner == me
                        && _cells[home + 1] == null && _cells[home + 2] == null && _cells[home + 3] == null
                        && !Attacked(_cells, home + 3, them))
                        list.Add((home + 2, MoveType.Move | MoveType.Castling));
                    break;
                default:
                    if (!(piece is Bishop)) foreach (var (df, dr) in Straight) Step(df, dr, true);
                    if (!(piece is Rook)) foreach (var (df, dr) in Diagonal) Step(df, dr, true);
                    break;
            }
            return list;
        }

        // SAN of a legal move, worked out before it is played; check and mate marks are added after.
        string San(int from, int to, MoveType type, char? promotion)
        {
            if ((type & MoveType.Castling) != 0) return to % 8 == 6 ? "O-O" : "O-O-O";
            var piece = _cells[from];
            var sb = new StringBuilder();
            bool capture = (type & MoveType.Capture) != 0;
            if (piece is Pawn)
            {
                if (capture) sb.Append((char)('a' + from % 8));
            }
            else
            {
                sb.Append(char.ToUpperInvariant(piece.GetFenCharacter()));
                bool rivals = false, sameFile = false, sameRank = false;
                for (int i = 0; i < 64; i++)
                {
                    if (i == from || _cells[i] == null || _cells[i].GetFenCharacter() != piece.GetFenCharacter()) continue;
                    if (!Legal(i).Exists(m => m.To == to)) continue;
                    rivals = true;
                    sameFile |= i % 8 == from % 8;
                    sameRank |= i / 8 == from / 8;
                }
                if (rivals && (!sameFile || sameRank)) sb.Append((char)('a' + from % 8));
                if (sameFile) sb.Append(from / 8 + 1);
            }
            if (capture) sb.Append('x');
            sb.Append(ToPosition(to).ToString().ToLowerInvariant());
            if (promotion != null) sb.Append('=').Append(promotion.Value);
            return sb.ToString();
        }

        // Moves the piece on a board, taking the pawn passed by en passant and bringing the rook when castling.
        static void Apply(Piece[] cells, int from, int to, MoveType type, Piece placed)
        {
            cells[from] = null;
            cells[to] = placed;
            if ((type & MoveType.EnPassant) != 0) cells[from / 8 * 8 + to % 8] = null;
            if ((type & MoveType.Castling) != 0)
            {
                int rookFrom = to % 8 == 6 ? to + 1 : to - 2, rookTo = to % 8 == 6 ? to - 1 : to + 1;
                cells[rookTo] = cells[rookFrom];
                cells[rookFrom] = null;
            }
        }

        static bool Attacked(Piece[] cells, int square, Player by)
        {
            if (square < 0) return false;
            int f = square % 8, r = square / 8;
            bool Holds(int tf, int tr, Func<Piece, bool> kind) =>
                On(tf, tr) && cells[tr * 8 + tf] is Piece p && p.Owner == by && kind(p);
            int back = by == Player.White ? -1 : 1;
            if (Holds(f - 1, r + back, p => p is Pawn) || Holds(f + 1, r + back, p => p is Pawn)) return true;
            foreach (var (df, dr) in KnightSteps) if (Holds(f + df, r + dr, p => p is Knight)) return true;
            foreach (var (df, dr) in Straight)
                if (Holds(f + df, r + dr, p => p is King) || Slides(cells, f, r, df, dr, by, p => p is Rook || p is Queen)) return true;
            foreach (var (df, dr) in Diagonal)
                if (Holds(f + df, r + dr, p => p is King) || Slides(cells, f, r, df, dr, by, p => p is Bishop || p is Queen)) return true;
            return false;
        }

        // Whether the first piece met along the line from (f, r) is one of by's that moves along it.
        static bool Slides(Piece[] cells, int f, int r, int df, int dr, Player by, Func<Piece, bool> slider)
        {
            for (int tf = f + df, tr = r + dr; On(tf, tr); tf += df, tr += dr)
                if (cells[tr * 8 + tf] is Piece p) return p.Owner == by && slider(p);
            return false;
        }

        static int KingSquare(Piece[] cells, Player player)
        {
            for (int i = 0; i < 64; i++) if (cells[i] is King && cells[i].Owner == player) return i;
            return -1;
        }

        static Piece Create(char fen)
        {
            var owner = char.IsUpper(fen) ? Player.White : Player.Black;
            switch (char.ToLowerInvariant(fen))
            {
                case 'p': return new Pawn(owner);
                case 'n': return new Knight(owner);
                case 'b': return new Bishop(owner);
                case 'r': return new Rook(owner);
                case 'q': return new Queen(owner);
                case 'k': return new King(owner);
                default: return null;
            }
        }

        static Player Other(Player player) => player == Player.White ? Player.Black : player == Player.Black ? Player.White : Player.None;
        static bool On(int file, int rank) => file >= 0 && file < 8 && rank >= 0 && rank < 8;
        static int Index(Position p) => (p.Rank - 1) * 8 + (int)p.File;
        static Position ToPosition(int index) => new Position((File)(index % 8), index / 8 + 1);
    }
}
