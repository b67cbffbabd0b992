// Stand-in for the game's executable: the player's use of the allies panel, the confirmation popup and the ally
// orders; the game's popups, speech and messages print as they happen.
using System.Globalization;
using System.Linq;
using System.Text;
using CrusaderDE;
using StandIn;

namespace Host
{
    public sealed partial class CommandRunner
    {
        partial void RegisterPanelCommands()
        {
            Screen.LineShown += line => { if (!Quit) Print(line); };
            MainViewModel.Boot();
            _commands["panel"] = args => ShowPanel();
            _commands["click"] = args => Panel.ButtonClicked(args.Length > 0 ? args[0] : string.Empty);
            _commands["hover"] = args => Hover(args.Length > 0 ? args[0] : string.Empty);
            _commands["pick"] = args => Pick(args);
            _commands["popup"] = args =>
            {
                MainViewModel view = MainViewModel.Instance;
                Print(view.Show_HUD_Confirmation ? "popup: " + view.HUDConfirmationPopup : "popup: none");
            };
            _commands["yes"] = args => Answer(true, false);
            _commands["no"] = args => Answer(false, false);
            _commands["ok"] = args => Answer(true, true);
            _commands["locale"] = args =>
            {
                FatControler.locale = args[0];
                Print("locale " + FatControler.locale);
            };
            _commands["allyorder"] = args => AllyOrder(Number(args, 0, 0), Number(args, 1, 0), Number(args, 2, 0));
        }

        private static HUD_AlliesPanel Panel
        {
            get { return MainViewModel.Instance.HUDAlliesPanel; }
        }

        /// <summary>Opens (or refreshes) the allies panel and prints each named element: visibility, text, icon
        /// (inside a hidden element only that element is printed).</summary>
        private void ShowPanel()
        {
            MainViewModel.Instance.OpenAlliesPanel();
            Print("panel: selected player " + Panel.SelectedPlayer.ToString(CultureInfo.InvariantCulture));
            foreach (ViewElement element in Panel.Elements.Where(element =>
                !string.IsNullOrEmpty(element.Name) && (element.Parent == null || element.Parent.IsShown)))
            {
                StringBuilder line = new StringBuilder("  ");
                for (ViewElement parent = element.Parent; parent != null; parent = parent.Parent)
                    line.Append("  ");
                line.Append(element.Name).Append(' ').Append(element.Visibility);
                if (element.Text != null) line.Append(" \"").Append(element.Text).Append('"');
                if (element.Source != null) line.Append(" [").Append(element.Source).Append(']');
                if (!element.IsEnabled) line.Append(" disabled");
                if (element.IsChecked) line.Append(" checked");
                Print(line.ToString());
            }
        }

        /// <summary>The mouse enters the shown element with that command (or one made for it); prints the rollover text.</summary>
        private void Hover(string parameter)
        {
            ViewElement sender = Panel.Elements.Where(element => element.CommandParameter == parameter)
                .OrderBy(element => element.IsShown ? 0 : 1).FirstOrDefault()
                ?? new ViewElement("Button", null, null, null) { CommandParameter = parameter };
            Panel.OnMouseEnter(sender);
            Print("rollover: " + MainViewModel.Instance.AlliesCommandsRolloverText);
        }

        /// <summary>The goods picker: the good (id, text name or the name `stock` prints) and the amount, then what
        /// the goods view shows.</summary>
        private void Pick(string[] args)
        {
            int good;
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out good))
                good = args.Length > 0 ? Translate.GoodByName(args[0]) : -1;
            SHCDESE.Interop.eGoods named;
            if (good < 0 && args.Length > 0 && System.Enum.TryParse(args[0], true, out named))
                good = (int)named;
            Panel.ButtonClicked("G" + good.ToString(CultureInfo.InvariantCulture));
            Panel.ButtonClicked("X" + Number(args, 1, 0).ToString(CultureInfo.InvariantCulture));
            Print("goods: " + MainViewModel.Instance.AlliesGoods_Info);
        }

        private void Answer(bool yes, bool ok)
        {
            if (!HUD_ConfirmationPopup.Answer(yes, ok))
                Print("popup: no " + (ok ? "OK" : "Yes/No") + " popup is open");
        }

        /// <summary>The game's own order to an ally; prints whether the game carried it out or the plug-in took it.</summary>
        private void AllyOrder(int lord, int kind, int target)
        {
            int before = EngineInterface.ActionsCarriedOut;
            int result = EngineInterface.GameAction(Enums.GameActionCommand.game_order_ally, kind, lord, target);
            Print("allyorder: " + (EngineInterface.ActionsCarriedOut == before ? "taken by the plug-in" : "carried out by the game") +
                " (result " + result.ToString(CultureInfo.InvariantCulture) + ")");
        }
    }
}
