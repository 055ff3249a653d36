// Stand-in for Unity's engine, written for this project: Camera (projection, world/screen/viewport
// conversions, rays, Camera.main, Render clearing its target) and the Camera overload of
// GeometryUtility.CalculateFrustumPlanes.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // Unity's default orthographic half height; no script sets it.
        const float OrthographicSize = 5f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        Rect viewport = new Rect(0f, 0f, 1f, 1f);
        /// <summary>The normalized viewport rectangle, clamped to the 0..1 square as Unity does.</summary>
        public Rect rect
        {
            get { return viewport; }
            set
            {
                float xMin = Mathf.Clamp01(value.xMin), yMin = Mathf.Clamp01(value.yMin);
                float xMax = Mathf.Clamp01(value.xMax), yMax = Mathf.Clamp01(value.yMax);
                viewport = new Rect(xMin, yMin, Math.Max(0f, xMax - xMin), Math.Max(0f, yMax - yMin));
            }
        }

        /// <summary>The first enabled camera tagged "MainCamera" on an active GameObject, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in Host.Objects)
                {
                    if (!go || !go.activeInHierarchy) continue;
                    foreach (Component c in go.components)
                        if (c is Camera camera && !camera.destroyed && camera.enabled && go.tag == "MainCamera") return camera;
                }
                return null;
            }
        }

        /// <summary>The viewport in pixels of the target texture, or of the screen without one.</summary>
        internal Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(viewport.x * w, viewport.y * h, viewport.width * w, viewport.height * h);
            }
        }

        internal float aspect
        {
            get { Rect p = pixelRect; return p.height > 0f ? p.width / p.height : 1f; }
        }

        /// <summary>World to camera space: the camera looks down -Z, so z is flipped after the inverse of the
        /// camera's position and rotation (its scale does not count).</summary>
        internal Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }

        /// <summary>OpenGL-style projection: clip z runs -w..w from the near to the far plane.</summary>
        internal Matrix4x4 projectionMatrix
        {
            get
            {
                float near = nearClipPlane, far = farClipPlane, depth = far - near;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (OrthographicSize * aspect);
                    m.m11 = 1f / OrthographicSize;
                    m.m22 = -2f / depth;
                    m.m23 = -(far + near) / depth;
                    m.m33 = 1f;
                }
                else
                {
                    float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                    m.m00 = f / aspect;
                    m.m11 = f;
                    m.m22 = -(far + near) / depth;
                    m.m23 = -2f * far * near / depth;
                    m.m32 = -1f;
                }
                return m;
            }
        }

        /// <summary>Normalized device x, y of a world point and its distance in front of the camera.</summary>
        Vector3 Project(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3(clip.x / w, clip.y / w, -view.z);
        }

        /// <summary>0..1 across the camera's viewport from the bottom left; z is the distance along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 ndc = Project(position);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, ndc.z);
        }

        /// <summary>Pixels from the bottom left of the screen (or target texture); z is the distance along the camera's forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewportPoint = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + viewportPoint.x * p.width, p.y + viewportPoint.y * p.height, viewportPoint.z);
        }

        /// <summary>A ray from the near plane through the pixel (from the bottom left, as Input.mousePosition);
        /// position.z is ignored. Perspective rays spread from the camera's position.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect p = pixelRect;
            float nx = p.width > 0f ? (position.x - p.x) / p.width * 2f - 1f : 0f;
            float ny = p.height > 0f ? (position.y - p.y) / p.height * 2f - 1f : 0f;
            float near = nearClipPlane;
            Vector3 viewOrigin, viewDirection;
            if (orthographic)
            {
                viewOrigin = new Vector3(nx * OrthographicSize * aspect, ny * OrthographicSize, -near);
                viewDirection = new Vector3(0f, 0f, -1f);
            }
            else
            {
                float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                viewDirection = new Vector3(nx * tan * aspect, ny * tan, -1f);
                viewOrigin = viewDirection * near;
            }
            // Camera space to world: undo the z flip, then the camera's rotation and position.
            Matrix4x4 cameraToWorld = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            Vector3 Unflip(Vector3 v) => new Vector3(v.x, v.y, -v.z);
            return new Ray(cameraToWorld.MultiplyPoint3x4(Unflip(viewOrigin)), cameraToWorld.MultiplyVector(Unflip(viewDirection)));
        }

        /// <summary>Nothing is drawn: the target texture is cleared to the background colour unless the
        /// clear flags keep the colour buffer (Depth, Nothing).</summary>
        public void Render()
        {
            if (!targetTexture || clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing) return;
            targetTexture.Fill(backgroundColor);
        }
    }

    public static partial class GeometryUtility
    {
        /// <summary>The six planes of the camera's view frustum (left, right, bottom, top, near, far), normals inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            if (!camera) throw new ArgumentNullException(nameof(camera));
            return CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        }
    }
}
