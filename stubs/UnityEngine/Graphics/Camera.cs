// Stand-in for UnityEngine.Camera and Light (the engine is not rebuilt; nothing is rendered:
// a camera render leaves its target texture cleared to the background colour). Ray queries use
// the camera's transform and its perspective or orthographic projection.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float m_Aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target unless set explicitly.</summary>
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsOfType<Camera>())
                    if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy && cam.gameObject.CompareTag("MainCamera"))
                        return cam;
                return null;
            }
        }

        /// <summary>Nothing is drawn: the target texture is only cleared as the clear flags say.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            if (clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor)
                targetTexture.Fill(backgroundColor);
        }

        /// <summary>Ray from the near plane through a viewport point ((0,0) bottom-left, (1,1) top-right).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float nx = pos.x * 2f - 1f, ny = pos.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            Vector3 camPos = transform.position;
            if (orthographic)
            {
                var local = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(camPos + rot * local, rot * Vector3.forward);
            }
            float tanHalf = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 dir = rot * new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            return new Ray(camPos + dir * nearClipPlane, dir);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }
}
