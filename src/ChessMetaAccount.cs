/*
 * Holds one shared sign-in state for online chess and lets callers await sign-in, which polls that
 * state until it leaves Starting or ten seconds pass. Because Available is false, SignInAsync
 * returns false right away, and ProofAsync yields null.
 */
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Shared sign-in state for online chess.
/// </summary>
public static class ChessMetaAccount
{
	public const string AppId = "YOUR_META_APP_ID";
	public enum Phase { Off, Starting, SignedIn, Failed }
	public static Phase State { get; private set; } = Phase.Off;
	public static string UserId { get; private set; } = "";
	public static string Name { get; private set; } = "";
	public static bool SignedIn { get { return State == Phase.SignedIn; } }
	public static bool NotOwned { get; private set; }
	private const float ProofTimeoutSeconds = 5f;
	private const float SignInTimeoutSeconds = 10f;
	private static bool Available { get { return false; } }

	public static async Task<bool> SignInAsync()
	{
		// Returns before touching State, so an unowned or unavailable service never starts a
		// sign-in.
		if (!Available || NotOwned) { return false; }
		if (State == Phase.Off || State == Phase.Failed) { Start(); }
		// Waits 100 ms per pass and adds 0.1 to the counter, so the loop makes about 100 passes
		// before the ten-second limit ends it.
		for (float waited = 0f; State == Phase.Starting && waited < SignInTimeoutSeconds; waited += 0.1f)
		{
			await Task.Delay(100);
		}
		return SignedIn;
	}

	public static async Task<string> ProofAsync()
	{
		await Task.CompletedTask;
		return null;
	}

	private static void Start()
	{
	}

	private static void Fail(string reason)
	{
		State = Phase.Failed;
		string note = NotOwned ? "Chess: " + reason + "; online play is off." : "Chess: " + reason + "; using the device account.";
		Debug.LogWarning(note);
	}
}
