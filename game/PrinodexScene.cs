namespace Prinodex { public class PrinodexScene : UnityEngine.MonoBehaviour { } }
