// Stand-in for the script extender's asset manager (SHCDESE), which can't be had here.
namespace SHCDESE.API
{
    public class GameAssetManagerAPI
    {
        public static GameAssetManagerAPI Instance { get; } = new GameAssetManagerAPI();
    }
}
