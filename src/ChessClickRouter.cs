/*
 * Left clicks arrive through OnGUI, get their y flipped into screen space and go to Route. Route
 * lets the HUD claim the click, then builds a ray from the main camera for Select. Select
 * raycasts, presses a ChessVrButton if one was hit, or else maps the hit to a square and hands it
 * to the controller's TrySelect. The result is stored in LastClick. Select and
 * RaycastPreferButtons are public and take any ray.
 */
using UnityEngine;

/// <summary>
/// Sends left clicks either to the HUD or, through a physics raycast from the main camera, to the board
/// and its in-world buttons.
/// </summary>
public class ChessClickRouter : MonoBehaviour
{
    void OnGUI()
    {
        Event e = Event.current;
        // Alt and Shift left drags move ChessCameraRig, so those presses are not treated as
        // clicks.
        if (e.type != EventType.MouseDown || e.button != 0 || e.alt || e.shift)
        {
            return;
        }

        Vector2 p = e.mousePosition;
        // IMGUI's y runs down from the top of the screen and Screen's up from the bottom, so y is
        // flipped before the HUD test and the ray.
        LastClick = Route(new Vector2(p.x, Screen.height - p.y));
    }

    /// <summary>One place to decide what a click means. The HUD wins, then whatever the ray hits.</summary>
    static string Route(Vector2 screenPos)
    {
        // The HUD is tested first, so a click on a panel never reaches the board behind it.
        if (ChessHud.BlocksScreenPoint(screenPos))
        {
            return "Clicked the HUD.";
        }

        Camera cam = Camera.main;
        if (cam == null)
        {
            return "No camera tagged MainCamera.";
        }

        Ray ray = cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        return Select(ray);
    }

    /// <summary>Where the last click landed.</summary>
    public static string LastClick { get; private set; } = "No click yet.";

    /// <summary>
    /// Shared scratch buffer for RaycastPreferButtons. Only the first 32 hits the query returns are
    /// looked at.
    /// </summary>
    static readonly RaycastHit[] s_Hits = new RaycastHit[32];

    /// <summary>The nearest collider along the ray, up to 1000 units away.</summary>
    public static bool Raycast(Ray ray, out RaycastHit hit)
    {
        return Physics.Raycast(ray, out hit, 1000f);
    }

    /// <summary>
    /// Like Raycast, but when the nearest hit is a piece, a ChessVrButton further along the ray is chosen
    /// instead, as long as nothing other than pieces lies in front of it.
    /// </summary>
    public static bool RaycastPreferButtons(Ray ray, out RaycastHit hit)
    {
        if (!Raycast(ray, out hit))
        {
            return false;
        }
        if (hit.collider.GetComponentInParent<ChessPiecePick>() == null)
        {
            return true;
        }

        // Pieces can stand in front of a button, so search the whole ray for a button instead.
        int count = Physics.RaycastNonAlloc(ray, s_Hits, 1000f);
        float buttonDist = float.MaxValue;
        // blockerDist holds the nearest hit that is neither a button nor a piece, such as the board.
        // Only that kind of hit can hide a button.
        float blockerDist = float.MaxValue;
        int pick = -1;
        for (int i = 0; i < count; i++)
        {
            Collider c = s_Hits[i].collider;
            if (c.GetComponentInParent<ChessVrButton>() != null)
            {
                if (s_Hits[i].distance < buttonDist)
                {
                    buttonDist = s_Hits[i].distance;
                    pick = i;
                }
            }
            else if (c.GetComponentInParent<ChessPiecePick>() == null)
            {
                blockerDist = Mathf.Min(blockerDist, s_Hits[i].distance);
            }
        }

        // With a piece at 3, a button at 5 and the board at 6, the button is taken. With the board
        // at 4, the piece hit stays. Either way the ray has hit something, so the result is true.
        if (pick >= 0 && buttonDist < blockerDist)
        {
            hit = s_Hits[pick];
        }
        return true;
    }

    public static ChessDotNet.Position SquareFromHit(RaycastHit hit)
    {
        // The piece is checked first, so clicking a piece selects the square it stands on. The
        // result is null when the collider belongs to neither.
        ChessPiecePick piece = hit.collider.GetComponentInParent<ChessPiecePick>();
        if (piece != null)
        {
            return piece.Square;
        }
        ChessSquare square = hit.collider.GetComponentInParent<ChessSquare>();
        return square != null ? square.Position : null;
    }

    /// <summary>
    /// One place to drive the board's select/place logic: presses a button the ray hits, otherwise
    /// selects the square under it. Returns what happened, which is also kept in LastClick.
    /// </summary>
    public static string Select(Ray ray, bool preferButtons = false)
    {
        ChessGameController controller = ChessGameController.Instance;
        if (controller == null)
        {
            string log = "No game controller in the scene.";
            LastClick = log;
            return log;
        }

        RaycastHit hit;
        if (!(preferButtons ? RaycastPreferButtons(ray, out hit) : Raycast(ray, out hit)))
        {
            string log = "Pointed at nothing.";
            LastClick = log;
            return log;
        }

        // Buttons win over squares, and a press ends the click without selecting anything.
        ChessVrButton button = hit.collider.GetComponentInParent<ChessVrButton>();
        if (button != null)
        {
            button.Press();
            string log = "Pressed '" + button.Label + "'.";
            LastClick = log;
            return log;
        }

        ChessDotNet.Position pos = SquareFromHit(hit);
        if (pos == null)
        {
            string log = "Hit '" + hit.collider.name + "', which is not a square.";
            LastClick = log;
            return log;
        }

        // TrySelect decides whether the square is taken. Its result only changes the log text.
        bool accepted = controller.TrySelect(pos);
        string logSquare = "Selected " + pos.ToString().ToLowerInvariant() + " (" + (accepted ? "accepted" : "rejected") + ").";
        LastClick = logSquare;
        return logSquare;
    }
}
