/*
 * Keeps one chess board standing on a table inside a room made of additively loaded scenes, and is
 * created at boot when a board view exists and the platform is not a phone. Start waits a bounded
 * time for add-on packs, gathers the rooms whose scenes are all loadable, picks one from the
 * command line or saved preferences, and runs LoadRoom. LoadRoom unloads the previous room's
 * scenes, loads the new ones, and finds the table spot, which sets TableCenter, FloorY and
 * BoardYaw. It then collects the room's renderers, places the board, builds the table and sets up
 * the camera. BuildTable runs again whenever the board art is rebuilt or a table is cycled, and
 * reads the board's renderer bounds, so it must follow PlaceBoard.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

/// <summary>
/// The room the table stands in: which room scenes are loaded, the spot the table goes
/// (a GameObject named "Chess Table Spot" inside the scene), and whatever lighting the scene
/// brings with it. The board shrinks to table size and is set at table height; without a
/// spot marker the fallback is the floor of the room.
/// </summary>
public class ChessPalace : MonoBehaviour
{
    /// <summary>
    /// Used only as the board width when the board has no enabled renderers; the table span is then
    /// 0.45 + 0.3 = 0.75 m.
    /// </summary>
    public const float BoardMeters = 0.45f;
    /// <summary>
    /// Added to the spot's height, so a spot at y = 0 gives a TableCenter at y = 0.76.
    /// </summary>
    public const float TableHeight = 0.76f;
    public const string TableSpotName = "Chess Table Spot";
    const string RoomPref = "chess.room", TablePref = "chess.table", BuiltTableName = "Classic";
    const float AddonWaitSeconds = 8f;

    public static ChessPalace Instance { get; private set; }

    /// <summary>True while a loaded room should drive the board, lighting and controls.</summary>
    public static bool IsActive => Instance != null && Instance.IsReady;

    public bool IsReady { get; private set; }
    /// <summary>
    /// Starts true so CycleRoom refuses to act until Start has either loaded a room or given up.
    /// </summary>
    public bool IsLoading { get; private set; } = true;

    public Vector3 TableCenter { get; private set; }
    public float FloorY { get; private set; }
    /// <summary>Yaw the board and table are turned to.</summary>
    public float BoardYaw { get; private set; }
    public Light Sun { get; private set; }

    // A room is one or more scenes loaded together; rooms whose scenes are not all in the
    // build are left out of the cycle.
    public readonly struct Room
    {
        public readonly string Name;
        public readonly string[] Scenes;

        public Room(string name, params string[] scenes)
        {
            Name = name;
            Scenes = scenes;
        }
    }

    /// <summary>
    /// A room is offered only when every one of its scene names can be loaded.
    /// </summary>
    public static readonly Room[] Rooms =
    {
        new Room("Loft", "Loft6"),
        new Room("Office", "Office18"),
        new Room("Living room", "LivingRoom"),
        new Room("Drawing room", "DrawingRoom"),
        new Room("Smoking room", "SmokingRoom"),
        new Room("Studio", "Interior7"),
    };

    /// <summary>
    /// The rooms offered for cycling, in order: the listed rooms that are loadable, then add-on
    /// rooms. _room indexes into this list.
    /// </summary>
    readonly List<Room> _available = new List<Room>();
    readonly List<string> _loadedScenes = new List<string>();
    /// <summary>
    /// The root objects each room scene had right after loading; any other root found at unload
    /// time is moved out rather than unloaded.
    /// </summary>
    readonly HashSet<GameObject> _roomRoots = new HashSet<GameObject>();
    int _room = -1;

    /// <summary>Everything the room scene paints, kept so the view button can hide it.</summary>
    readonly List<Renderer> _environment = new List<Renderer>();
    /// <summary>Raised when a room has finished loading.</summary>
    public event System.Action Changed;
    public bool EnvironmentVisible { get; private set; } = true;
    GameObject _table;

    /// <summary>
    /// Empty until a room has been loaded.
    /// </summary>
    public string RoomName => _room < 0 ? "" : _available[_room].Name;

    /// <summary>0 is the built Classic table; 1..n follow the installed table models.</summary>
    public int TableIndex { get; private set; }
    /// <summary>
    /// TableIndex 0 names the built table; otherwise it indexes Tables one lower, so index 2 is
    /// Tables[1].
    /// </summary>
    public string TableName => TableIndex == 0 ? BuiltTableName : Tables[TableIndex - 1].displayName;

    /// <summary>The table models of the current art set.</summary>
    static IReadOnlyList<ChessTableModel> Tables => ChessArtSet.Load()?.AllTables ?? System.Array.Empty<ChessTableModel>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Off on phones.
        if (Instance == null && !ChessPlatform.IsPhone && FindAnyObjectByType<ChessBoardView>() != null)
            new GameObject("Chess Palace").AddComponent<ChessPalace>();
    }

    /// <summary>
    /// Boot checks Instance, so once this is set no second palace is created.
    /// </summary>
    void Awake() => Instance = this;

    void OnDestroy()
    {
        ChessAddons.Changed -= OnAddonsChanged;
        // _board is null if Start never found a board, so it is checked before unsubscribing.
        if (_board != null) _board.ArtRebuilt -= BuildTable;
        if (Instance == this) Instance = null;
    }

    ChessBoardView _board;

    IEnumerator Start()
    {
        _board = FindAnyObjectByType<ChessBoardView>();
        // Give the add-on packs a few seconds to arrive so their rooms and tables can be
        // the starting pick; a pack that comes later is taken up by OnAddonsChanged.
        float waitUntil = Time.realtimeSinceStartup + AddonWaitSeconds;
        // Uses real time, so a paused or scaled game clock does not stretch the wait.
        while (!ChessAddons.Ready && Time.realtimeSinceStartup < waitUntil)
            yield return null;
        _available.AddRange(Rooms.Where(Loadable));
        AddAddonRooms();
        ChessAddons.Changed += OnAddonsChanged;
        // Without a board or at least one room, the game runs with no environment, and IsLoading
        // is cleared so nothing waits on it.
        if (_board == null || _available.Count == 0)
        {
            Debug.LogWarning("Chess: no room scenes are in the build settings; playing without an environment.");
            IsLoading = false;
            yield break;
        }
        _board.ArtRebuilt += BuildTable;

        string[] args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-chess-room");
        // A "-chess-room Name" argument wins over the saved preference. If the flag is the last
        // argument, the preference is used instead.
        string wanted = i >= 0 && i + 1 < args.Length ? args[i + 1] : PlayerPrefs.GetString(RoomPref, "");
        // An unknown or empty name gives -1, and Mathf.Max below turns that into the first room.
        int start = _available.FindIndex(r => r.Name == wanted);
        i = System.Array.IndexOf(args, "-chess-table");
        string table = i >= 0 && i + 1 < args.Length ? args[i + 1] : PlayerPrefs.GetString(TablePref, BuiltTableName);
        TableIndex = SavedTableIndex(table);
        yield return LoadRoom(Mathf.Max(start, 0));
    }

    /// <summary>True when every scene of the room is in the build.</summary>
    static bool Loadable(Room room) => room.Scenes.All(Application.CanStreamedLevelBeLoaded);

    /// <summary>Appends the add-on packs' rooms that aren't listed yet and whose scenes can be loaded.</summary>
    void AddAddonRooms()
    {
        foreach (ChessAddonPack.RoomEntry entry in ChessAddons.Rooms)
        {
            Room room = new Room(entry.name, entry.scenes);
            // Matching is by name, so a pack room named like one already listed is skipped and the
            // earlier entry stays.
            if (_available.All(r => r.Name != room.Name) && Loadable(room)) _available.Add(room);
        }
    }

    // A new pack may bring rooms, and the saved table may only now be installed: once a
    // room is up, switch to that table.
    void OnAddonsChanged()
    {
        AddAddonRooms();
        // Acts only while the built table is shown and a room is ready. A table the player picked
        // is left alone.
        if (TableIndex == 0)
        {
            int wanted = SavedTableIndex(PlayerPrefs.GetString(TablePref, BuiltTableName));
            if (wanted > 0 && IsReady) { TableIndex = wanted; BuildTable(); }
        }
    }

    /// <summary>0 for the built table or an unknown name, else the model's position plus one.</summary>
    static int SavedTableIndex(string name) =>
        Mathf.Max(0, Tables.ToList().FindIndex(t => t.displayName == name) + 1);

    /// <summary>Step through the table designs; BuildTable applies the new one.</summary>
    public void CycleTable(int step)
    {
        int count = Tables.Count + 1;
        // Wraps both ways. C# % keeps the sign of the dividend, so with 3 designs and TableIndex
        // 0, step -1 gives (-1 % 3 + 3) % 3 = 2.
        TableIndex = ((TableIndex + step) % count + count) % count;
        // Saves the display name rather than the index, so the choice survives a change in the
        // order of tables.
        PlayerPrefs.SetString(TablePref, TableName);
        BuildTable();
    }

    /// <summary>On Android, force a cheaper LOD of meshes that have several.</summary>
    static void Lighten(IEnumerable<Renderer> renderers)
    {
        if (Application.platform != RuntimePlatform.Android) return;
        // For a mesh with 4 LODs this forces LOD 2; with 2 LODs it forces LOD 1, the last one.
        foreach (var r in renderers)
            if (r is MeshRenderer && r.TryGetComponent(out MeshFilter f) && f.sharedMesh != null && f.sharedMesh.lodCount > 1)
                r.forceMeshLod = (short)Mathf.Min(2, f.sharedMesh.lodCount - 1);
    }

    /// <summary>Left/right on the chooser.</summary>
    public void CycleRoom(int step)
    {
        if (IsLoading || _available.Count < 2) return;
        // Same wrap-around as CycleTable: with 4 rooms and _room 0, step -1 selects room 3.
        int next = ((_room + step) % _available.Count + _available.Count) % _available.Count;
        PlayerPrefs.SetString(RoomPref, _available[next].Name);
        StartCoroutine(LoadRoom(next));
    }

    IEnumerator LoadRoom(int index)
    {
        IsLoading = true;
        Room room = _available[index];

        // Skipped on the first load, when no room scenes are loaded yet.
        if (_loadedScenes.Count > 0)
        {
            // Objects added to the room scenes after they loaded move to the board's scene
            // so they survive the unload, and the board's scene becomes active again.
            Scene boardScene = _board.gameObject.scene;
            foreach (string n in _loadedScenes)
            {
                Scene rs = SceneManager.GetSceneByName(n);
                foreach (GameObject g in rs.GetRootGameObjects())
                    if (!_roomRoots.Contains(g)) SceneManager.MoveGameObjectToScene(g, boardScene);
            }
            SceneManager.SetActiveScene(boardScene);
            // Each unload is awaited in turn before the lists are cleared.
            foreach (string n in _loadedScenes) yield return SceneManager.UnloadSceneAsync(n);
            _roomRoots.Clear();
            _loadedScenes.Clear();
            _environment.Clear();
            // Cleared so the new room picks its own sun in the light loop below.
            Sun = null;
        }

        // Additive, so the board's own scene stays loaded.
        var ops = room.Scenes.Select(s => SceneManager.LoadSceneAsync(s, LoadSceneMode.Additive)).ToArray();
        foreach (var op in ops) yield return op;
        _loadedScenes.AddRange(room.Scenes);
        // Scene handles are looked up only after every load has finished.
        var loaded = room.Scenes.Select(SceneManager.GetSceneByName).ToArray();
        foreach (var s in loaded) _roomRoots.UnionWith(s.GetRootGameObjects());
        // The last scene in the list provides the lighting.
        SceneManager.SetActiveScene(loaded[loaded.Length - 1]);
        // Rebuild the light probe tetrahedralization for the newly loaded probes.
        LightProbes.TetrahedralizeAsync();
        // Set before the spot search, so BuildTable will run from now on, even if the spot search
        // fails below.
        _room = index;

        // Lights of the board's scene go off; the room's first directional light is its sun.
        foreach (Light l in FindObjectsByType<Light>())
        {
            // Lights in the board's own scene are switched off, so only the room lights the board.
            // The first directional light met in any other scene becomes Sun.
            if (l.gameObject.scene == _board.gameObject.scene) l.enabled = false;
            else if (l.type == LightType.Directional && Sun == null) Sun = l;
        }

        // On this path the room stays loaded, but the board is not placed, no table is built,
        // IsReady is unchanged and Changed is not raised.
        if (!FindTableSpot(loaded))
        {
            Debug.LogWarning($"Chess: no table spot in {room.Name}; playing without the environment.");
            IsLoading = false;
            yield break;
        }

        foreach (Scene s in loaded)
            foreach (GameObject g in s.GetRootGameObjects())
                foreach (var r in g.GetComponentsInChildren<Renderer>())
                    if (r.enabled) _environment.Add(r);
        Lighten(_environment);

        PlaceBoard();
        BuildTable();
        // Reapplies the current choice, so a room hidden before a switch stays hidden after it.
        SetEnvironmentVisible(EnvironmentVisible);

        // Keep dynamic shadows to a short distance.
        QualitySettings.shadowDistance = Mathf.Min(QualitySettings.shadowDistance, 40f);
        Camera cam = Camera.main;
        if (cam != null && cam.GetComponent<ChessCameraRig>() is { } rig)
        {
            cam.clearFlags = CameraClearFlags.Skybox;
            EnablePostProcessing(cam, loaded[loaded.Length - 1]);
            // IsReady is still false only on the first successful load, so the view is reset then
            // and kept on later room switches.
            if (!IsReady) rig.ResetView(true);
        }
        IsReady = true;
        IsLoading = false;
        Debug.Log($"Chess: {room.Name} loaded; table at {TableCenter}, board yaw {BoardYaw}.");
        Changed?.Invoke();
    }

    bool FindTableSpot(Scene[] scenes)
    {
        foreach (Scene scene in scenes)
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Transform.Find with a plain name searches direct children only, so the spot must
                // be a root object or a child of one.
                Transform spot = root.name == TableSpotName ? root.transform : root.transform.Find(TableSpotName);
                if (spot == null) continue;
                FloorY = spot.position.y;
                BoardYaw = spot.eulerAngles.y;
                TableCenter = spot.position + Vector3.up * TableHeight;
                return true;
            }

        // Fallback for scenes with no marker: stand the table on the middle of the lower
        // floor, turned by the shape of the whole scene.
        if (!FindFloor(scenes[0], out Bounds floor, out Bounds atrium)) return false;
        FloorY = floor.max.y;
        // Turns the board to 90 degrees when the whole scene is at least as wide in x as in z, and
        // to 0 otherwise.
        BoardYaw = atrium.size.x >= atrium.size.z ? 90f : 0f;
        TableCenter = new Vector3(floor.center.x, FloorY + TableHeight, floor.center.z);
        return true;
    }

    /// <summary>
    /// Bounds of the enabled renderers named "Floor_Lower", and of all enabled renderers in
    /// the scene; false when there is no such floor.
    /// </summary>
    static bool FindFloor(Scene geometry, out Bounds floor, out Bounds atrium)
    {
        floor = default;
        atrium = default;
        bool found = false, any = false;
        foreach (GameObject root in geometry.GetRootGameObjects())
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                // The first renderer sets the bounds outright; encapsulating into the default
                // bounds would stretch them to the world origin.
                if (any) atrium.Encapsulate(r.bounds);
                else atrium = r.bounds;
                any = true;
                if (r.name != "Floor_Lower") continue;
                if (found) floor.Encapsulate(r.bounds);
                else floor = r.bounds;
                found = true;
            }
        return found;
    }

    /// <summary>Shrink the board to table size and centre it over the table.</summary>
    void PlaceBoard()
    {
        Transform t = _board.transform;
        // The scale is set absolutely, not multiplied, so repeated room loads do not shrink the
        // board further.
        t.localScale = Vector3.one * 0.05625f;
        t.rotation = Quaternion.Euler(0f, BoardYaw, 0f);
        // Runs after scaling and rotating because BoardCenterWorld depends on both. The shift
        // lands the board's centre on TableCenter.
        t.position += TableCenter - _board.BoardCenterWorld;
        _board.SizeFactor = 1f;
        // Makes colliders follow the new transform at once, rather than at the next physics step.
        Physics.SyncTransforms();
    }

    /// <summary>Shows or hides the room's renderers and the table.</summary>
    public void SetEnvironmentVisible(bool visible)
    {
        EnvironmentVisible = visible;
        foreach (Renderer r in _environment)
            if (r != null) r.enabled = visible; // null = destroyed elsewhere
        if (_table != null) _table.SetActive(visible);
    }

    /// <summary>
    /// The table, rebuilt whenever the board art changes: either the picked table model,
    /// stretched to reach the board, or a plain built table of a top and apron on four round
    /// legs with square feet. Either way the top sits at the underside of the board.
    /// </summary>
    public void BuildTable()
    {
        if (_room < 0) return;
        // Destroy takes effect at the end of the frame, and _table is replaced by the new table
        // right below.
        if (_table != null) Object.Destroy(_table);
        // The board's extent, from its enabled renderers.
        Bounds bb = default;
        bool any = false;
        foreach (Renderer r in _board.GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled) continue;
            if (any) bb.Encapsulate(r.bounds);
            else bb = r.bounds;
            any = true;
        }
        // The table top goes at the board's lowest point. Without board renderers it goes 2 cm
        // below TableCenter.
        float top = any ? bb.min.y : TableCenter.y - 0.02f;
        // The board plus 15 cm on each side.
        float span = (any ? Mathf.Max(bb.size.x, bb.size.z) : BoardMeters) + 0.3f;
        // The root sits at FloorY, so a local height of legH is exactly the board's underside.
        float legH = top - FloorY;

        ChessArtSet art = ChessArtSet.Load();
        Material wood = art != null && art.tableWood != null ? art.tableWood : FallbackWood();
        Transform root = new GameObject("Palace Table").transform;
        _table = root.gameObject;
        root.SetPositionAndRotation(new Vector3(TableCenter.x, FloorY, TableCenter.z),
            Quaternion.Euler(0f, BoardYaw, 0f));

        // A picked table model: stretched up to the board and wide enough for it, with its
        // colliders removed.
        var tables = Tables;
        if (TableIndex > 0 && TableIndex <= tables.Count)
        {
            ChessTableModel p = tables[TableIndex - 1];
            // Example: legH 0.74 and a model top height of 0.74 give a stretch of 1. A 0.45 m
            // board gives needXZ 0.53, and a 0.6 by 0.8 top then needs 0.53 / 0.6 ≈ 0.88, so xz =
            // max(1, 0.88) = 1.
            float stretch = legH / p.topHeight;
            float needXZ = span - 0.3f + 0.08f; // the board plus 4 cm each side
            float xz = Mathf.Max(stretch, needXZ / Mathf.Min(p.topSize.x, p.topSize.y));
            // Instantiated in root's local space, so it takes the table's position and yaw.
            var t = Object.Instantiate(p, root, false);
            t.transform.localScale = new Vector3(xz, stretch, xz);
            foreach (Collider c in t.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            Lighten(t.GetComponentsInChildren<Renderer>());
            _table.SetActive(EnvironmentVisible);
            return;
        }

        // The built Classic table: top, apron, then legs and feet at the four corners.
        Part(root, PrimitiveType.Cube, wood, new Vector3(0f, legH - 0.0225f, 0f), new Vector3(span, 0.045f, span));
        // A 9 cm apron centred at legH - 0.09, so it spans legH - 0.135 to legH - 0.045 and sits
        // just under the top. It is inset 6 cm on each side.
        Part(root, PrimitiveType.Cube, wood, new Vector3(0f, legH - 0.045f - 0.045f, 0f), new Vector3(span - 0.12f, 0.09f, span - 0.12f));
        float legLen = legH - 0.045f;
        float corner = span / 2f - 0.1f;
        for (int i = 0; i < 4; i++)
        {
            // i = 0..3 gives corners (-,-), (+,-), (-,+), (+,+), each 10 cm in from the edge of
            // the top.
            var pos = new Vector3(i % 2 == 0 ? -corner : corner, 0f, i < 2 ? -corner : corner);
            // Unity's cylinder primitive is 2 units tall, so a y scale of legLen / 2 makes the leg
            // reach the top's underside. The leg is 7 cm across.
            Part(root, PrimitiveType.Cylinder, wood, pos + Vector3.up * legLen / 2, new Vector3(0.07f, legLen / 2, 0.07f));
            // An 11.2 cm square foot, 6 cm tall, centred 3 cm up so it rests on the floor.
            Part(root, PrimitiveType.Cube, wood, pos + Vector3.up * 0.03f, new Vector3(0.112f, 0.06f, 0.112f));
        }
        _table.SetActive(EnvironmentVisible);
    }

    static void Part(Transform parent, PrimitiveType type, Material material, Vector3 localPosition, Vector3 localScale)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = type == PrimitiveType.Cylinder ? "Leg" : "Panel";
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localScale = localScale;
        go.GetComponent<Renderer>().sharedMaterial = material;
        // Decoration only: no colliders.
        Collider c = go.GetComponent<Collider>();
        // Destroy is deferred to the end of the frame, so the collider is disabled first to take
        // it out of physics at once.
        c.enabled = false;
        Object.Destroy(c);
    }

    static Material s_FallbackWood;

    static Material FallbackWood()
    {
        // Called on every BuildTable that lacks art wood; the material is made once and shared.
        if (s_FallbackWood != null) return s_FallbackWood;
        var m = new Material(Shader.Find("Standard")) { color = new Color(0.32f, 0.18f, 0.1f) };
        m.SetFloat("_Glossiness", 0.35f);
        return s_FallbackWood = m;
    }

    /// <summary>
    /// Points the camera's post-processing layer at the lighting scene's volume. A camera
    /// without a layer gets one built from the art set's post-processing resources, as long
    /// as both those resources and a volume are there.
    /// </summary>
    static void EnablePostProcessing(Camera cam, Scene lighting)
    {
        PostProcessVolume volume = null;
        foreach (GameObject root in lighting.GetRootGameObjects())
        {
            // Includes inactive objects; the first volume found under any root is used.
            volume = root.GetComponentInChildren<PostProcessVolume>(true);
            if (volume != null) break;
        }

        var layer = cam.GetComponent<PostProcessLayer>();
        if (layer != null)
        {
            if (volume != null)
                layer.volumeLayer = 1 << volume.gameObject.layer;
            return;
        }

        ChessArtSet art = ChessArtSet.Load();
        // The as cast yields null when the art set's object is not PostProcessResources, and the
        // method then returns.
        var resources = art != null ? art.postProcessResources as PostProcessResources : null;
        if (resources == null || volume == null) return;

        // Added while the camera object is inactive, so the layer is initialised with the
        // resources before it is enabled.
        GameObject go = cam.gameObject;
        bool wasActive = go.activeSelf;
        go.SetActive(false);
        layer = go.AddComponent<PostProcessLayer>();
        layer.Init(resources);
        layer.volumeTrigger = cam.transform;
        layer.volumeLayer = 1 << volume.gameObject.layer;
        layer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
        // Restores whatever active state the camera object had, not simply true.
        go.SetActive(wasActive);
    }
}
