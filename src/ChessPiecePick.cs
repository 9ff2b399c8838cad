/*
 * Holds a board square, as a Position, on a scene object.
 */
using ChessDotNet;
using UnityEngine;

public class ChessPiecePick : MonoBehaviour
{
    public Position Square { get; set; }
}
