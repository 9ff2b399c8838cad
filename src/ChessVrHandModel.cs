/*
 * Places, turns and scales a rigged hand model each frame from tracked joint positions. Create
 * builds a mount, mirrored for the left hand, and Init finds the wrist and finger bones and
 * records their bind pose. Apply then sets the whole model from a frame built on the wrist and
 * finger bases, and re-aims each finger bone, starting from its bind rotation, at the next tracked
 * joint. Init and Apply both index the Chains table, so each bone stays paired with its joint.
 * SetPinching only swaps the skinned mesh's colour between its starting colour and a fixed pinch
 * colour.
 */
using System;
using UnityEngine;
using UnityEngine.XR.Hands;

// Drives the hand model straight from the hand tracking.
//
// The whole model is placed and turned by a frame built from the wrist and
// the finger bases, and scaled by the length of the middle finger. Each
// finger bone is then turned, starting from its bind pose, so that it points
// at the next tracked joint. This is why finger lengths and proportions can
// differ and the hand still follows the player's own.
public class ChessVrHandModel : MonoBehaviour
{
    /// <summary>
    /// Find prepends this to every chain name and to "hand", and the result must equal a child's
    /// name exactly.
    /// </summary>
    const string Prefix = "RightHand2:hands:b_r_";

    // Each chain pairs the model's bone names (without the prefix) with the
    // tracked joint each bone sits on. The last bone of a chain is only aimed
    // at. It is never turned itself.
    static readonly (string, XRHandJointID)[][] Chains = new[]
    {
        new[] // thumb
        {
            ("thumb1", XRHandJointID.ThumbMetacarpal),
            ("thumb2", XRHandJointID.ThumbProximal),
            ("thumb3", XRHandJointID.ThumbDistal),
            ("thumb_ignore", XRHandJointID.ThumbTip),
        },
        new[] // index finger
        {
            ("index1", XRHandJointID.IndexProximal),
            ("index2", XRHandJointID.IndexIntermediate),
            ("index3", XRHandJointID.IndexDistal),
            ("index_ignore", XRHandJointID.IndexTip),
        },
        new[] // middle finger
        {
            ("middle1", XRHandJointID.MiddleProximal),
            ("middle2", XRHandJointID.MiddleIntermediate),
            ("middle3", XRHandJointID.MiddleDistal),
            ("middle_ignore", XRHandJointID.MiddleTip),
        },
        new[] // ring finger
        {
            ("ring1", XRHandJointID.RingProximal),
            ("ring2", XRHandJointID.RingIntermediate),
            ("ring3", XRHandJointID.RingDistal),
            ("ring_ignore", XRHandJointID.RingTip),
        },
        new[] // little finger
        {
            ("pinky0", XRHandJointID.LittleMetacarpal),
            ("pinky1", XRHandJointID.LittleProximal),
            ("pinky2", XRHandJointID.LittleIntermediate),
            ("pinky3", XRHandJointID.LittleDistal),
            ("pinky_ignore", XRHandJointID.LittleTip),
        },
    };

    static readonly Color Pinched = new Color(0.62f, 0.82f, 1f);

    /// <summary>
    /// Returns null when a bone or the wrist is missing. Destroying the mount also removes the
    /// prefab copy parented under it.
    /// </summary>
    public static ChessVrHandModel Create(GameObject prefab, Transform parent, bool left)
    {
        var mount = new GameObject(left ? "Left Hand Model" : "Right Hand Model");
        mount.transform.SetParent(parent, false);
        // The model is a right hand. The left hand uses it mirrored on X.
        if (left) mount.transform.localScale = new Vector3(-1f, 1f, 1f);

        var hand = mount.AddComponent<ChessVrHandModel>();
        if (!hand.Init(Instantiate(prefab, mount.transform, false), left))
        {
            Destroy(mount);
            return null;
        }
        return hand;
    }

    bool _left;
    Transform _model;
    Transform _wrist;
    Transform[][] _bones;
    Quaternion[][] _bindLocal;                 // each model bone's local rotation at bind
    Quaternion _bindFrameInverse;              // inverse of the wrist frame at bind
    Vector3 _bindWrist;                        // wrist position at bind, model space
    float _bindLength;                         // wrist -> fingertip along the middle finger at bind
    Material _material;
    Color _idle;
    /// <summary>
    /// Carried between frames and eased toward the measured ratio. It starts at 1, so the model
    /// begins at bind size.
    /// </summary>
    float _scale = 1f;

    bool Init(GameObject model, bool left)
    {
        _left = left;
        _model = model.transform;
        _wrist = Find("hand");

        // The arrays are jagged because the little-finger chain has five entries and the others
        // have four.
        _bones = new Transform[Chains.Length][];
        _bindLocal = new Quaternion[Chains.Length][];
        for (int c = 0; c < Chains.Length; c++)
        {
            _bones[c] = new Transform[Chains[c].Length];
            _bindLocal[c] = new Quaternion[Chains[c].Length];
            for (int i = 0; i < Chains[c].Length; i++)
            {
                _bones[c][i] = Find(Chains[c][i].Item1);
                if (_bones[c][i] == null)
                {
                    Debug.LogWarning("Chess VR: hand model is missing bone " + Chains[c][i].Item1);
                    return false;
                }
                // Bind rotations are read here, before Apply has moved any bone, and Apply
                // restores them every frame.
                _bindLocal[c][i] = _bones[c][i].localRotation;
            }
        }

        if (_wrist == null) return false;
        _bindWrist = ModelPoint(_wrist);
        // _bones[4][1] is pinky1, the little proximal bone, not pinky0. This way the bind frame
        // uses the same three joints Apply reads: index, middle and little proximal.
        _bindFrameInverse = Quaternion.Inverse(Frame(_bindWrist,
            ModelPoint(_bones[1][0]), ModelPoint(_bones[2][0]), ModelPoint(_bones[4][1])));
        // _bones[2] is the middle chain including its tip bone. That gives wrist to middle1,
        // middle2, middle3 and tip, the same four spans Apply sums.
        _bindLength = HandLength(_bindWrist, _bones[2], ModelPoint);

        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skin != null)
        {
            // Unity's Renderer.material gives this renderer its own material instance, so the
            // colour change stays on this hand.
            _material = skin.material;
            _idle = _material.color;
        }
        return true;
    }

    // Searched by full name among all children, inactive ones included.
    Transform Find(string bone)
    {
        // This is a linear scan over the whole hierarchy, run once per bone during Init, and the
        // first matching name wins.
        foreach (Transform child in _model.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == Prefix + bone) return child;
        }
        return null;
    }

    Vector3 ModelPoint(Transform t) => _model.InverseTransformPoint(t.position);

    // In the mount's space, the space the tracked joints are given in.
    Vector3 RigPoint(Transform t) => transform.InverseTransformPoint(t.position);

    // Bind length of a finger from the wrist out, summed straight - the same
    // quantity the per-frame scale is measured as, so a hand at bind reads as
    // 1 rather than merely close to it.
    static float HandLength(Vector3 wrist, Transform[] middle, Func<Transform, Vector3> point)
    {
        float d = Vector3.Distance(wrist, point(middle[0]));
        // With n bones the loop adds n - 1 spans, on top of the wrist span above.
        for (int i = 0; i + 1 < middle.Length; i++)
            d += Vector3.Distance(point(middle[i]), point(middle[i + 1]));
        return d;
    }

    // Wrist-centred right-handed frame built from three points: the axis the
    // hand points along (wrist -> middle base), the axis across the palm, and
    // the back-of-hand normal between them. Only the relative rotation between
    // two same-hand frames is ever used, so which world axis each one lands on
    // is unimportant - it just has to be the same axis for both.
    static Quaternion Frame(Vector3 wrist, Vector3 index, Vector3 middle, Vector3 little)
    {
        Vector3 forward = middle - wrist;
        // The cross of the pointing axis with the little-to-index axis is the palm normal. It
        // serves as LookRotation's up.
        Vector3 backward = Vector3.Cross(forward, index - little);
        return Quaternion.LookRotation(forward, backward);
    }

    public void SetPinching(bool pinching)
    {
        if (_material != null)
            _material.color = pinching ? Pinched : _idle;
    }

    // Poses the model from the tracked joint positions, given in the mount's
    // parent space and indexed by joint. The pose is skipped unless every
    // joint the model uses is tracked.
    public void Apply(Vector3[] positions, bool[] valid)
    {
        // This converts parent-space points into the mirrored mount's space. For a left hand,
        // (0.1, 0, 0) becomes (-0.1, 0, 0), matching what RigPoint measures.
        Vector3 P(XRHandJointID id)
        {
            Vector3 p = positions[id.ToIndex()];
            return _left ? new Vector3(-p.x, p.y, p.z) : p;
        }

        // An early return leaves the previous frame's pose in place instead of posing from partial
        // data.
        if (!Valid(valid, XRHandJointID.Wrist)) return;
        foreach (var chain in Chains)
        {
            for (int i = 0; i < chain.Length; i++)
            {
                if (!Valid(valid, chain[i].Item2)) return;
            }
        }

        Vector3 wrist = P(XRHandJointID.Wrist);
        // The tracked frame times the inverse bind frame is the turn that carries the bind frame
        // onto the tracked one. Applied to the model, it lines its bind hand up with the player's.
        Quaternion rotation = Frame(wrist, P(XRHandJointID.IndexProximal),
            P(XRHandJointID.MiddleProximal), P(XRHandJointID.LittleProximal)) * _bindFrameInverse;
        float length = Vector3.Distance(wrist, P(XRHandJointID.MiddleProximal))
            + Vector3.Distance(P(XRHandJointID.MiddleProximal), P(XRHandJointID.MiddleIntermediate))
            + Vector3.Distance(P(XRHandJointID.MiddleIntermediate), P(XRHandJointID.MiddleDistal))
            + Vector3.Distance(P(XRHandJointID.MiddleDistal), P(XRHandJointID.MiddleTip));
        // For example, a tracked length of 0.20 against a bind length of 0.18 gives 1.11. A ratio
        // of 2 would be held at 1.4.
        float scale = Mathf.Clamp(length / _bindLength, 0.7f, 1.4f);
        // Each frame closes 5% of the gap. From 1 toward 1.11, the first frame gives about 1.0056.
        _scale = Mathf.Lerp(_scale, scale, 0.05f);

        _model.localRotation = rotation;
        _model.localScale = Vector3.one * _scale;
        // The wrist bone sits at _bindWrist in model space. After scaling and rotating,
        // subtracting that offset lands it exactly on the tracked wrist.
        _model.localPosition = wrist - rotation * (_bindWrist * _scale);

        for (int c = 0; c < Chains.Length; c++)
        {
            Transform[] bones = _bones[c];
            // Resetting to bind first keeps each frame's turns from piling onto the last frame's.
            for (int i = 0; i < bones.Length; i++)
                bones[i].localRotation = _bindLocal[c][i];

            // Bones go root to tip, so each bone's current direction already includes its parents'
            // new turns. The tip bone is only aimed at.
            for (int i = 0; i + 1 < bones.Length; i++)
            {
                Vector3 current = RigPoint(bones[i + 1]) - RigPoint(bones[i]);
                Vector3 target = P(Chains[c][i + 1].Item2) - P(Chains[c][i].Item2);
                Quaternion parentRotation = RigRotation(bones[i].parent);
                // The delta that swings the bone's current direction onto the tracked one is
                // applied to the bone's mount-space rotation.
                Quaternion turned = Quaternion.FromToRotation(current, target)
                    * (parentRotation * bones[i].localRotation);
                // Removing the parent's mount-space rotation turns the result back into a local
                // rotation.
                bones[i].localRotation = Quaternion.Inverse(parentRotation) * turned;
            }
        }
    }

    // Rotation of a transform relative to the mount, built from local
    // rotations so the mount's mirroring does not enter it.
    Quaternion RigRotation(Transform t)
    {
        Quaternion rotation = Quaternion.identity;
        // The walk stops at the mount, or at the root if the transform is not under it.
        for (; t != null && t != transform; t = t.parent)
            rotation = t.localRotation * rotation;
        return rotation;
    }

    /// <summary>
    /// Both arrays passed to Apply must be long enough for every joint index this reads.
    /// </summary>
    static bool Valid(bool[] valid, XRHandJointID id) => valid[id.ToIndex()];
}
