// Stand-in for the game's text table, language and settings (Assembly-CSharp), which can't be had here:
// the texts the code looks up (goods names, popup buttons), the chosen locale and the settings it reads.
using System.Collections.Generic;
using System.Globalization;

public class Translate
{
    public static Translate Instance = new Translate();

    private static readonly Dictionary<int, string> Goods = new Dictionary<int, string>
    {
        { 2, "Wood" }, { 3, "Hops" }, { 4, "Stone" }, { 6, "Iron" }, { 7, "Pitch" }, { 9, "Wheat" },
        { 10, "Bread" }, { 11, "Cheese" }, { 12, "Meat" }, { 13, "Apples" }, { 14, "Ale" }, { 15, "Gold" },
        { 16, "Flour" }, { 17, "Bows" }, { 18, "Crossbows" }, { 19, "Spears" }, { 20, "Pikes" }, { 21, "Maces" },
        { 22, "Swords" }, { 23, "Leather Armour" }, { 24, "Metal Armour" }
    };

    private static readonly string[] PopupButtons = { "Allies", "Yes", "No", "OK" };

    public string lookUpText(Enums.eTextSections section, int id)
    {
        string text;
        if (section == Enums.eTextSections.GoodsSingular && Goods.TryGetValue(id, out text))
            return text;
        if (section == Enums.eTextSections.PopupButtons && id >= 0 && id < PopupButtons.Length)
            return PopupButtons[id];
        return "TEXT_" + section + "_" + id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The good whose name is given (any case), or -1.</summary>
    public static int GoodByName(string name)
    {
        foreach (KeyValuePair<int, string> good in Goods)
            if (string.Equals(good.Value.Replace(" ", ""), name, System.StringComparison.OrdinalIgnoreCase))
                return good.Key;
        return -1;
    }
}

public static class FatControler
{
    public static string locale = "enen";
    public static bool arabic;
}

public static class ConfigSettings
{
    public static bool Settings_SH1RTSControls;
    public static bool Settings_ArabicL2R;
}

namespace Enums
{
    public enum eTextSections
    {
        PopupButtons,
        GoodsSingular
    }
}
