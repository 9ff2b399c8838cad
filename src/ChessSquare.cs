using ChessDotNet;
using UnityEngine;

public class ChessSquare : MonoBehaviour
{
    public File File;
    public int Rank;

    public Position Position { get { return new Position(File, Rank); } }
}
