// Stand-in for Unity's engine (UnityEngine): Camera, Light, RenderSettings and QualitySettings as data holders.
// Nothing is rendered or lit. Camera.main follows Unity's rule (the first enabled, active camera tagged "MainCamera") and
// WorldToScreenPoint does real perspective maths against the screen size (Screen.width/height) or the target texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Every camera made, so Camera.main needs no scene search (it is read many times a frame).
        private static readonly List<Camera> Made = new List<Camera>();

        public Camera()
        {
            lock (Made) Made.Add(this);
        }

        private static List<Camera> Live()
        {
            lock (Made)
            {
                Made.RemoveAll(c => c == null);
                var live = new List<Camera>();
                foreach (var c in Made) if (c.isActiveAndEnabled) live.Add(c);
                return live;
            }
        }

        public static Camera main
        {
            get
            {
                foreach (var camera in Live()) if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = Live();
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        // Makes this camera's settings and pose match the other's, as Unity's does.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // From the near plane through the pixel (from the bottom-left of the screen).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = pixelWidth, h = pixelHeight;
            float tan = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            var through = new Vector3((2f * pos.x / w - 1f) * tan * (w / h), (2f * pos.y / h - 1f) * tan, 1f);
            Quaternion rotation = transform.rotation;
            return new Ray(transform.position + rotation * (through * nearClipPlane), rotation * through.normalized);
        }

        // Pixels from the bottom-left of the screen; z is the distance in front of the camera along its view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float w = pixelWidth, h = pixelHeight;
            float tan = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            float x = local.x / (local.z * tan * (w / h));
            float y = local.y / (local.z * tan);
            return new Vector3((0.5f + 0.5f * x) * w, (0.5f + 0.5f * y) * h, local.z);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Rectangle = 3,
        Disc = 4,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float colorTemperature { get; set; } = 6570f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
    }
}
