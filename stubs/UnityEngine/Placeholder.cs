namespace UnityEngine {
public class Renderer : Component {} public class MeshRenderer : Renderer {} public class SpriteRenderer : Renderer {} public class LineRenderer : Renderer {} public class MeshFilter : Component {}
public class Camera : Behaviour {} public class Light : Behaviour {}
public class Material : Object {} public class Mesh : Object {} public class Shader : Object {} public class Sprite : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class RenderTexture : Texture {}
public sealed class MaterialPropertyBlock {}
public static class ScreenCapture {}
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
