// Stand-in for the game's sound manager (Assembly-CSharp), which can't be had here.
public class SFXManager : UnityEngine.MonoBehaviour
{
    public static SFXManager instance;
}
