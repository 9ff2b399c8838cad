/*
 * Rebuilds one hand from XR Hands joint poses each frame and turns it into a pointer. ReadHand
 * finds a running hand subsystem and copies joint positions and validity flags. Either an authored
 * hand model or the sphere-and-capsule visual is then posed from those joints, and UpdatePinch
 * turns the thumb-to-index gap into a held flag and a press edge. Aim runs from an estimated
 * shoulder through the knuckles, while grab and poke points come from the fingertips. Init must
 * run first, since Update returns while the visual is unset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Hands;

/// <summary>
/// One tracked hand on Quest, rebuilt from joint poses since there is no rigged
/// hand mesh. Each joint is a small sphere and each finger a capsule between
/// them; thumb and index tips change colour while pinching.
///
/// Pinch on index tip against thumb tip counts as the select press.
/// </summary>
public class ChessVrHand : ChessVrPointer
{
    /// <summary>
    /// A pinch starts when the tips come closer than PinchOn and ends only once they are PinchOff
    /// or more apart. A gap of 0.025 keeps whatever state the hand is already in.
    /// </summary>
    const float PinchOn = 0.018f;
    const float PinchOff = 0.035f;

    /// <summary>
    /// Each chain starts at the wrist, and a bone joins each consecutive pair: 4 bones for the
    /// thumb and 5 per finger, 24 in all.
    /// </summary>
    static readonly XRHandJointID[][] Fingers =
    {
        new[] { XRHandJointID.Wrist, XRHandJointID.ThumbMetacarpal, XRHandJointID.ThumbProximal, XRHandJointID.ThumbDistal, XRHandJointID.ThumbTip },
        new[] { XRHandJointID.Wrist, XRHandJointID.IndexMetacarpal, XRHandJointID.IndexProximal, XRHandJointID.IndexIntermediate, XRHandJointID.IndexDistal, XRHandJointID.IndexTip },
        new[] { XRHandJointID.Wrist, XRHandJointID.MiddleMetacarpal, XRHandJointID.MiddleProximal, XRHandJointID.MiddleIntermediate, XRHandJointID.MiddleDistal, XRHandJointID.MiddleTip },
        new[] { XRHandJointID.Wrist, XRHandJointID.RingMetacarpal, XRHandJointID.RingProximal, XRHandJointID.RingIntermediate, XRHandJointID.RingDistal, XRHandJointID.RingTip },
        new[] { XRHandJointID.Wrist, XRHandJointID.LittleMetacarpal, XRHandJointID.LittleProximal, XRHandJointID.LittleIntermediate, XRHandJointID.LittleDistal, XRHandJointID.LittleTip },
    };

    /// <summary>
    /// Scratch list that GetSubsystems refills whenever a running subsystem has to be found again.
    /// </summary>
    static readonly List<XRHandSubsystem> s_Subsystems = new();

    public Transform Head;

    /// <summary>
    /// Indexed by XRHandJointIDUtility.ToIndex, with one slot per joint ID. _jointPositions holds
    /// the last valid pose, and _jointValid says whether this frame's read succeeded.
    /// </summary>
    readonly Transform[] _joints = new Transform[XRHandJointIDUtility.ToIndex(XRHandJointID.EndMarker)];
    readonly Vector3[] _jointPositions = new Vector3[XRHandJointIDUtility.ToIndex(XRHandJointID.EndMarker)];
    readonly bool[] _jointValid = new bool[XRHandJointIDUtility.ToIndex(XRHandJointID.EndMarker)];
    readonly List<(XRHandJointID from, XRHandJointID to, Transform bone)> _bones = new();
    XRHandSubsystem _subsystem;
    GameObject _visual;
    Material _skin, _skinPinched;
    bool _tracked, _pinching, _pressedThisFrame;
    ChessVrHandModel _model;

    public void Init(bool left, Transform origin, Transform head)
    {
        Left = left;
        Origin = origin;
        Head = head;
        name = (left ? "Left" : "Right") + " Hand";

        _skin = new Material(Shader.Find("Standard")) { color = new Color(0.86f, 0.74f, 0.66f) };
        _skin.SetFloat("_Glossiness", 0.35f);
        _skinPinched = new Material(Shader.Find("Standard")) { color = new Color(0.45f, 0.75f, 1f) };

        // Created before the parts below, which all parent to it, and kept inactive until Update
        // sees tracking.
        _visual = new GameObject("Visual");
        _visual.transform.SetParent(transform, false);

        for (int i = 0; i < _joints.Length; i++)
        {
            var id = XRHandJointIDUtility.FromIndex(i);
            float size = id == XRHandJointID.Palm ? 0.004f : id == XRHandJointID.Wrist ? 0.02f : 0.014f;
            _joints[i] = Part(PrimitiveType.Sphere, Vector3.one * size).transform;
            _joints[i].name = id.ToString();
        }
        foreach (var chain in Fingers)
            for (int i = 0; i < chain.Length - 1; i++)
                _bones.Add((chain[i], chain[i + 1], Part(PrimitiveType.Capsule, Vector3.one * 0.01f).transform));

        _visual.SetActive(false);

        // One authored hand from the bundle replaces the joint spheres, if the
        // rig is there. Without it the spheres and capsules stay.
        var prefab = ChessArtSet.Load()?.vrHand;
        if (prefab != null)
        {
            // Create may return null, which leaves the primitive visual in use.
            _model = ChessVrHandModel.Create(prefab, transform, left);
            if (_model != null)
                _model.gameObject.SetActive(false);
        }
    }

    GameObject Part(PrimitiveType type, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(_visual.transform, false);
        go.transform.localScale = scale;
        var col = go.GetComponent<Collider>();
        col.enabled = false;
        // Disabled first because Destroy only takes effect at the end of the frame.
        Object.Destroy(col);
        var mr = go.GetComponent<Renderer>();
        mr.sharedMaterial = _skin;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    public override bool IsTracked => _tracked;
    protected override bool SelectPressedThisFrame() => _pressedThisFrame;

    // Midpoint of thumb tip and index tip, so the picked-up piece sits between
    // the fingertips rather than engulfing the hand.
    public override bool TryGetGrabPoint(out Vector3 position)
    {
        position = default;
        int thumbTip = XRHandJointIDUtility.ToIndex(XRHandJointID.ThumbTip);
        int indexTip = XRHandJointIDUtility.ToIndex(XRHandJointID.IndexTip);
        if (!_tracked || !_jointValid[thumbTip] || !_jointValid[indexTip])
            return false;
        position = (_jointPositions[thumbTip] + _jointPositions[indexTip]) * 0.5f;
        return true;
    }

    public override bool TryGetPokePoint(out Vector3 position)
    {
        int i = XRHandJointIDUtility.ToIndex(XRHandJointID.IndexTip);
        // The position may be stale from an earlier frame, so callers must check the return value.
        position = _jointPositions[i];
        return _tracked && _jointValid[i];
    }
    protected override float SelectRayLagSeconds => 0.12f;

    protected override bool GrabHeld => _pinching;
    public override bool GrabPressedThisFrame => _pressedThisFrame;

    protected override bool TryGetAim(out Vector3 position, out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        if (!_tracked || Head == null)
            return false;

        int thumbProximal = XRHandJointIDUtility.ToIndex(XRHandJointID.ThumbProximal);
        int indexProximal = XRHandJointIDUtility.ToIndex(XRHandJointID.IndexProximal);
        if (!_jointValid[thumbProximal] || !_jointValid[indexProximal])
            return false;

        // The returned position is the knuckle midpoint. The shoulder point only sets the
        // direction.
        position = (_jointPositions[thumbProximal] + _jointPositions[indexProximal]) * 0.5f;

        // The ray starts from an estimated shoulder point beside and below the
        // head and passes through the knuckles between thumb and index.
        var yaw = Quaternion.Euler(0f, Head.localEulerAngles.y, 0f);
        Vector3 origin = Head.localPosition + yaw * new Vector3(Left ? -0.17f : 0.17f, -0.20f, -0.05f);

        var dir = position - origin;
        // A near-zero direction has no usable LookRotation, so aiming fails for that frame.
        if (dir.sqrMagnitude < 0.000001f)
            return false;
        rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        return true;
    }

    void Update()
    {
        if (_visual == null)
            return;
        // Cleared first because UpdatePinch may return early or not run at all, and a press must
        // last only one frame.
        _pressedThisFrame = false;

        _tracked = ReadHand(out var hand);
        // The spheres show only when no authored model exists. The model, if there is one, uses
        // the same tracked-and-focused condition.
        _visual.SetActive(_tracked && HasFocus && _model == null);
        if (_model != null)
            _model.gameObject.SetActive(_tracked && HasFocus);

        if (_tracked)
        {
            if (_model != null)
                _model.Apply(_jointPositions, _jointValid);
            else
                UpdateVisual();
            UpdatePinch();
        }
        else
        {
            // Losing tracking drops a held pinch without raising a press, and the tips and model
            // show an open hand again. If the fingers are still together when tracking returns,
            // that counts as a new press.
            if (_pinching) ShowPinch(false);
            _pinching = false;
        }

        UpdatePointer();
    }

    bool ReadHand(out XRHand hand)
    {
        hand = default;
        // The subsystem is searched for again whenever it is missing or has stopped, and the first
        // running one is taken.
        if (_subsystem == null || !_subsystem.running)
        {
            _subsystem = null;
            SubsystemManager.GetSubsystems(s_Subsystems);
            foreach (var s in s_Subsystems)
                if (s.running) { _subsystem = s; break; }
        }
        if (_subsystem == null)
            return false;

        hand = Left ? _subsystem.leftHand : _subsystem.rightHand;
        if (!hand.isTracked)
            return false;

        for (int i = 0; i < _joints.Length; i++)
        {
            var joint = hand.GetJoint(XRHandJointIDUtility.FromIndex(i));
            _jointValid[i] = joint.TryGetPose(out var pose);
            // Invalid joints keep their old position; only the flag changes.
            if (_jointValid[i])
                _jointPositions[i] = pose.position;
        }
        return true;
    }

    void UpdateVisual()
    {
        for (int i = 0; i < _joints.Length; i++)
        {
            _joints[i].gameObject.SetActive(_jointValid[i]);
            if (_jointValid[i])
                _joints[i].localPosition = _jointPositions[i];
        }

        foreach (var (from, to, bone) in _bones)
        {
            int a = XRHandJointIDUtility.ToIndex(from), b = XRHandJointIDUtility.ToIndex(to);
            bool valid = _jointValid[a] && _jointValid[b];
            bone.gameObject.SetActive(valid);
            if (!valid)
                continue;

            var p = _jointPositions[a];
            var q = _jointPositions[b];
            var axis = q - p;
            float length = axis.magnitude;
            // Bones shorter than 0.0001 are hidden, because dividing by such a length would give
            // an unstable direction.
            if (length < 0.0001f)
            {
                bone.gameObject.SetActive(false);
                continue;
            }
            bone.localPosition = (p + q) * 0.5f;
            bone.localRotation = Quaternion.FromToRotation(Vector3.up, axis / length);
            // Unity's capsule primitive is 2 units tall along y, so a y scale of half the length
            // spans the two joints. Joints 0.04 apart give a scale of 0.02.
            bone.localScale = new Vector3(0.011f, length * 0.5f, 0.011f);
        }
    }

    void UpdatePinch()
    {
        int thumbTip = XRHandJointIDUtility.ToIndex(XRHandJointID.ThumbTip);
        int indexTip = XRHandJointIDUtility.ToIndex(XRHandJointID.IndexTip);
        // Without both tips valid, the pinch state is left unchanged.
        if (!_jointValid[thumbTip] || !_jointValid[indexTip])
            return;

        float gap = Vector3.Distance(_jointPositions[thumbTip], _jointPositions[indexTip]);
        bool pinching = _pinching ? gap < PinchOff : gap < PinchOn;
        _pressedThisFrame = pinching && !_pinching;

        // Materials and the model are updated only when the state flips, not every frame.
        if (pinching != _pinching) ShowPinch(pinching);
        _pinching = pinching;
    }

    /// <summary>Colours the thumb and index tips and poses the hand model for a pinch or an open hand.</summary>
    void ShowPinch(bool pinching)
    {
        var mat = pinching ? _skinPinched : _skin;
        _joints[XRHandJointIDUtility.ToIndex(XRHandJointID.ThumbTip)].GetComponent<Renderer>().sharedMaterial = mat;
        _joints[XRHandJointIDUtility.ToIndex(XRHandJointID.IndexTip)].GetComponent<Renderer>().sharedMaterial = mat;
        if (_model != null)
            _model.SetPinching(pinching);
    }
}
