// Stand-in for the Unity engine (no registry serves it): XR subsystems and XR Hands. The headset is the host,
// so no hand subsystem is found here and no hand is ever tracked; joint IDs and their indexing are real.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.XR.Hands;

namespace UnityEngine
{
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public static class SubsystemManager
    {
        // Subsystems the host provides; none here.
        static readonly List<object> s_Subsystems = new List<object>();

        public static void GetSubsystems<T>(List<T> subsystems)
        {
            subsystems.Clear();
            subsystems.AddRange(s_Subsystems.OfType<T>());
        }
    }
}

namespace UnityEngine.XR.Hands
{
    // Wrist and palm, then thumb and fingers from the hand outwards, as laid out by the hands package.
    public enum XRHandJointID
    {
        Invalid = 0,
        BeginMarker = 1,
        Wrist = 1, Palm,
        ThumbMetacarpal, ThumbProximal, ThumbDistal, ThumbTip,
        IndexMetacarpal, IndexProximal, IndexIntermediate, IndexDistal, IndexTip,
        MiddleMetacarpal, MiddleProximal, MiddleIntermediate, MiddleDistal, MiddleTip,
        RingMetacarpal, RingProximal, RingIntermediate, RingDistal, RingTip,
        LittleMetacarpal, LittleProximal, LittleIntermediate, LittleDistal, LittleTip,
        EndMarker,
    }

    public static class XRHandJointIDUtility
    {
        public static int ToIndex(this XRHandJointID id) => (int)id - (int)XRHandJointID.BeginMarker;
        public static XRHandJointID FromIndex(int index) => (XRHandJointID)(index + (int)XRHandJointID.BeginMarker);
    }

    public struct XRHandJoint
    {
        internal bool m_Valid;
        internal Pose m_Pose;
        public bool TryGetPose(out Pose pose) { pose = m_Pose; return m_Valid; }
    }

    public struct XRHand
    {
        internal XRHandJoint[] m_Joints;
        public bool isTracked { get; internal set; }
        public XRHandJoint GetJoint(XRHandJointID id) => m_Joints != null ? m_Joints[id.ToIndex()] : default;
    }

    public class XRHandSubsystem
    {
        public bool running { get; internal set; }
        public XRHand leftHand { get; internal set; }
        public XRHand rightHand { get; internal set; }
    }
}
