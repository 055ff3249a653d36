namespace UnityEngine {
public class AudioSource : Behaviour {} public class AudioListener : Behaviour {}
public class AudioClip : Object {}
}
