// Stand-in for the game's sound manager (Assembly-CSharp), which can't be had here: speech is shown as a line.
public class SFXManager : UnityEngine.MonoBehaviour
{
    public static SFXManager instance;

    public void playSpeech(int channel, string path, float volume, bool loop, bool queued)
    {
        StandIn.Screen.Show("speech: " + path);
    }
}
