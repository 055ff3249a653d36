namespace UnityEngine {
public class Object {} public class Component : Object {} public class Behaviour : Component {} public class MonoBehaviour : Behaviour {} public class ScriptableObject : Object {}
public class GameObject : Object {} public class Transform : Component {} public class Renderer : Component {} public class MeshRenderer : Renderer {} public class SpriteRenderer : Renderer {} public class LineRenderer : Renderer {} public class MeshFilter : Component {}
public class Camera : Behaviour {} public class Light : Behaviour {} public class AudioSource : Behaviour {} public class AudioListener : Behaviour {}
public class AudioClip : Object {} public class Material : Object {} public class Mesh : Object {} public class Shader : Object {} public class Sprite : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class RenderTexture : Texture {} public class Font : Object {}
public sealed class MaterialPropertyBlock {} public class GUIStyle {} public class GUIContent {} public class RectOffset {} public class Event {}
public struct Vector2 {} public struct Vector2Int {} public struct Vector3 {} public struct Vector3Int {} public struct Vector4 {} public struct Quaternion {} public struct Matrix4x4 {} public struct Color {} public struct Color32 {} public struct Rect {} public struct Bounds {} public struct Plane {} public struct Ray {}
public static class Mathf {} public static class Application {} public static class Debug {} public static class GUI {} public static class Input {} public static class Resources {} public static class Screen {} public static class ScreenCapture {} public static class Time {} public static class GeometryUtility {} public static class Random {}

public class WaitForEndOfFrame {} public class WaitForSecondsRealtime {} public class WaitForSeconds {} public class Coroutine {}
public class SerializeField : System.Attribute {} public class HideInInspector : System.Attribute {} public class RangeAttribute : System.Attribute { public RangeAttribute(float a, float b) {} } public class MinAttribute : System.Attribute { public MinAttribute(float a) {} } public class HeaderAttribute : System.Attribute { public HeaderAttribute(string a) {} } public class TooltipAttribute : System.Attribute { public TooltipAttribute(string a) {} }
public class CreateAssetMenuAttribute : System.Attribute { public string menuName; public string fileName; public int order; } public class DefaultExecutionOrder : System.Attribute { public DefaultExecutionOrder(int o) {} }
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
