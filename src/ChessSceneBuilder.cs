/*
 * Builds the whole scene from code after clearing the active scene's root objects. The phone path
 * makes only a root with the clock and game controller, a camera that renders nothing, and the UI
 * object, then returns. The other path makes the board object with controller, view and HUD, two
 * directional lights, a camera whose ChessCameraRig is given that board view, and trilight ambient
 * colours.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static class ChessSceneBuilder
{
    public static void Build()
    {
        // Destroy at once, not Destroy(): objects destroyed with the frame-end call would still
        // be in the scene when the builders below look for one by name.
        foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects())
            Object.DestroyImmediate(go);

        if (ChessPlatform.IsPhone)
        {
            BuildPhone();
            return;
        }

        var board = new GameObject("Chess");
        // The controller is added before the view and HUD, and AddComponent runs Awake at once, so
        // its Awake runs before theirs.
        board.AddComponent<ChessGameController>();
        board.AddComponent<ChessBoardView>();
        board.AddComponent<ChessHud>();

        // lights
        var sun = new GameObject("Sun");
        var light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.15f;
        light.color = new Color(1f, 0.96f, 0.88f);
        light.shadows = LightShadows.Soft;
        sun.transform.rotation = Quaternion.Euler(52f, -35f, 0f);

        // A dimmer, bluish second light without shadows comes from another side and lifts the
        // faces the sun leaves dark.
        var fill = new GameObject("Fill");
        var fillLight = fill.AddComponent<Light>();
        fillLight.type = LightType.Directional;
        fillLight.intensity = 0.25f;
        fillLight.color = new Color(0.75f, 0.85f, 1f);
        fill.transform.rotation = Quaternion.Euler(18f, 120f, 0f);

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        var camera = camGo.AddComponent<Camera>();
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.18f, 0.22f, 0.28f);
        camera.fieldOfView = 42f;
        camGo.AddComponent<AudioListener>();
        camGo.transform.position = new Vector3(4f, 11.26f, -2.5f);
        camGo.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
        var rig = camGo.AddComponent<ChessCameraRig>();
        rig.Board = board.GetComponent<ChessBoardView>();
        if (ChessPlatform.IsVr) ChessVrManager.Create(rig.Board, camera);

        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.55f, 0.62f, 0.72f);
        RenderSettings.ambientEquatorColor = new Color(0.42f, 0.4f, 0.38f);
        RenderSettings.ambientGroundColor = new Color(0.2f, 0.18f, 0.16f);
    }

    // The phone build: everything here is made at run time.
    static void BuildPhone()
    {
        var root = new GameObject("Chess");
        // Unlike the other build, the phone root carries a ChessClock and has no board view or
        // HUD.
        root.AddComponent<ChessClock>();
        root.AddComponent<ChessGameController>();

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        var cam = camGo.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = ChessPhoneKit.Background;
        cam.cullingMask = 0;                 // every pixel is the canvas's, so there is nothing to render
        camGo.AddComponent<AudioListener>();

        var canvasGo = new GameObject("Phone UI");
        canvasGo.AddComponent<ChessPhoneUI>();
    }
}
