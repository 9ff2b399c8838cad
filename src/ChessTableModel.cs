using UnityEngine;

// An alternative table top.
public class ChessTableModel : MonoBehaviour
{
    public string displayName;
    public float topHeight = 1f;
    public Vector2 topSize = Vector2.one;
}
