// Stand-in for the game's allies panel (Assembly-CSharp), which can't be had here: the roster of allied lords,
// their portraits, the send/request goods views with the goods picker, the orders view and the rollover texts.
// Its named elements come from the panel's XAML view under the game folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

namespace CrusaderDE
{
    public class HUD_AlliesPanel
    {
        public const string ViewPath = "Assets/GUI/XAMLResources/HUD_AlliesPanel.xaml";

        private readonly MainViewModel _view;
        private readonly List<ViewElement> _elements;
        private int selectedGoods = -1;
        private int selectedGoodsAmount = -1;
        private int num_allies;
        private int curr_ally;
        private int[] ally = new int[7];

        public HUD_AlliesPanel(MainViewModel view)
        {
            _view = view;
            string gameRoot = Path.GetDirectoryName(Path.GetFullPath(typeof(HUD_AlliesPanel).Assembly.Location));
            _elements = ViewElement.Load(Path.Combine(gameRoot, ViewPath), view);
        }

        public IList<ViewElement> Elements
        {
            get { return _elements.AsReadOnly(); }
        }

        /// <summary>The allied lord shown in the selected slot, or 0.</summary>
        public int SelectedPlayer
        {
            get { return curr_ally >= 0 && curr_ally < num_allies && curr_ally < ally.Length ? ally[curr_ally] : 0; }
        }

        public object FindName(string name)
        {
            return string.IsNullOrEmpty(name) ? null : _elements.FirstOrDefault(element => element.Name == name);
        }

        /// <summary>The roster: every player in the local player's team, at most six (lordData per player: lord, team or -1).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetAllyList(int[,] lordData)
        {
            int local = World.LocalPlayer;
            int previous = SelectedPlayer;
            int team = lordData[local, 1];
            ally = new int[7];
            num_allies = 0;
            for (int player = 1; player < lordData.GetLength(0) && num_allies < 6; player++)
                if (player != local && lordData[player, 1] >= 0 && lordData[player, 1] == team)
                    ally[num_allies++] = player;
            curr_ally = Math.Max(0, Array.IndexOf(ally, previous, 0, num_allies));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ButtonClicked(string param)
        {
            int number;
            if (param.Length == 1 && int.TryParse(param, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
                number <= 5)
            {
                if (number < num_allies) { curr_ally = number; UpdateAllies(); }
                return;
            }
            switch (param)
            {
                case "Send":
                case "Request":
                    if (SelectedPlayer == 0) return;
                    selectedGoods = selectedGoodsAmount = -1;
                    _view.Allies_MainViewVis = false;
                    _view.Allies_GoodsViewVis = true;
                    _view.Allies_SendGoodsViewVis = param == "Send";
                    _view.Allies_RequestGoodsViewVis = param == "Request";
                    UpdateGoods();
                    return;
                case "Orders":
                    if (SelectedPlayer == 0) return;
                    _view.Allies_MainViewVis = false;
                    _view.Allies_OrdersViewVis = true;
                    return;
                case "ConfirmGoods":
                    ConfirmGoods();
                    return;
                case "CancelGoods":
                    selectedGoods = selectedGoodsAmount = -1;
                    UpdateGoods();
                    return;
                case "Back":
                    ShowMainView();
                    UpdateAllies();
                    return;
                case "Exit":
                    ShowMainView();
                    _view.AlliesPanelVisible = false;
                    return;
            }
            // The goods picker: "G<good>" picks the good, "X<amount>" the amount.
            if (param.Length > 1 && (param[0] == 'G' || param[0] == 'X') &&
                int.TryParse(param.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                if (param[0] == 'G') selectedGoods = number;
                else selectedGoodsAmount = number;
                UpdateGoods();
            }
        }

        /// <summary>The game passes mouse-enter on a panel element to the rollover handler.</summary>
        public void OnMouseEnter(object element)
        {
            MouseEnterRolloverHandler(element, EventArgs.Empty);
        }

        internal void ShowMainView()
        {
            _view.Allies_MainViewVis = true;
            _view.Allies_NoAlliesViewVis = false;
            _view.Allies_GoodsViewVis = false;
            _view.Allies_SendGoodsViewVis = false;
            _view.Allies_RequestGoodsViewVis = false;
            _view.Allies_GoodConfirmVis = false;
            _view.Allies_OrdersViewVis = false;
            _view.Allies_OrdersConfirmVis = false;
        }

        /// <summary>Portraits of the roster and the texts of the selected lord: the goods it asks for and its order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateAllies()
        {
            for (int slot = 0; slot < 7; slot++)
            {
                PlayerState lord = slot < num_allies ? World.Player(ally[slot]) : null;
                _view.AlliesHumanFaceVis[slot] = lord != null && lord.Human;
                if (lord == null)
                {
                    _view.setAlliesFace(slot, null, null, null, null, null, 1f);
                    continue;
                }
                _view.setAlliesFace(slot, "face:lord" + Number(lord.Lord), "background:team" + Number(lord.Team),
                    lord.Human ? "border:human" : null, null, OrderIcon(lord), slot == curr_ally ? 1f : 0.5f);
                typeof(MainViewModel).GetProperty("AlliesRequestedGoods" + Number(slot)).SetValue(_view,
                    lord.RequestGood > 0 ? _view.getAlliesGoodsIcon(lord.RequestGood) : null, null);
            }
            _view.Allies_NoAlliesViewVis = num_allies == 0;
            PlayerState selected = World.Player(SelectedPlayer);
            if (selected == null)
            {
                _view.AlliesSelectedGoods = _view.AlliesSelectedOrder = _view.AlliesSelectedHelp = string.Empty;
                _view.AlliesRequestedGoodsCurrent = null;
                return;
            }
            _view.AlliesSelectedGoods = selected.RequestGood > 0
                ? "Asks for " + Number(selected.RequestAmount) + " " + GoodName(selected.RequestGood) : string.Empty;
            _view.AlliesRequestedGoodsCurrent = selected.RequestGood > 0 ? _view.getAlliesGoodsIcon(selected.RequestGood) : null;
            _view.AlliesSelectedOrder = selected.Order == 1 ? "Attacking player " + Number(selected.OrderTarget)
                : selected.Order == 2 ? "Defending player " + Number(selected.OrderTarget) : "No orders";
            _view.AlliesOrderCurrentFace = OrderIcon(selected);
            _view.AlliesSelectedHelp = string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void MouseEnterRolloverHandler(object sender, object args)
        {
            ViewElement element = sender as ViewElement;
            string parameter = element == null ? null : element.CommandParameter;
            int slot;
            if (int.TryParse(parameter, NumberStyles.None, CultureInfo.InvariantCulture, out slot))
                _view.AlliesCommandsRolloverText = slot < num_allies ? "Player " + Number(ally[slot]) : string.Empty;
            else if (parameter == "Send")
                _view.AlliesCommandsRolloverText = "Send goods";
            else if (parameter == "Request")
                _view.AlliesCommandsRolloverText = "Request goods";
            else if (parameter == "Orders")
                _view.AlliesCommandsRolloverText = "Give orders";
            else
                _view.AlliesCommandsRolloverText = string.Empty;
        }

        /// <summary>The goods view: what is picked, and whether it can be confirmed.</summary>
        private void UpdateGoods()
        {
            _view.AlliesGoods_Info = selectedGoods < 0 ? "Choose goods"
                : (selectedGoodsAmount > 0 ? Number(selectedGoodsAmount) + " " : string.Empty) + GoodName(selectedGoods);
            _view.Allies_GoodConfirmVis = selectedGoods >= 0 && selectedGoodsAmount > 0;
        }

        /// <summary>Sends the picked goods to the selected ally, or asks the ally for them.</summary>
        private void ConfirmGoods()
        {
            int target = SelectedPlayer;
            if (target == 0 || selectedGoods < 0 || selectedGoodsAmount <= 0)
                return;
            string goods = Number(selectedGoodsAmount) + " " + GoodName(selectedGoods);
            if (_view.Allies_SendGoodsViewVis)
            {
                bool sent = EngineInterface.GameAction(Enums.GameActionCommand.SendGoods, target, selectedGoods,
                    selectedGoodsAmount) == 1;
                _view.AlliesGoods_Info = sent ? "Sent " + goods : "Not enough goods";
            }
            else if (_view.Allies_RequestGoodsViewVis)
            {
                bool given = World.GoodAmount(target, selectedGoods) >= selectedGoodsAmount;
                if (given)
                {
                    World.RemoveGood(target, selectedGoods, selectedGoodsAmount);
                    World.AddGood(World.LocalPlayer, selectedGoods, selectedGoodsAmount);
                }
                _view.AlliesGoods_Info = given ? "Player " + Number(target) + " gives " + goods
                    : "Player " + Number(target) + " cannot spare " + goods;
                Screen.Show("goods: " + _view.AlliesGoods_Info);
            }
            _view.Allies_GoodConfirmVis = false;
        }

        private object OrderIcon(PlayerState lord)
        {
            return lord.Order == 1 ? _view.getAlliesGoodsIcon(-3) : lord.Order == 2 ? _view.getAlliesGoodsIcon(-4) : null;
        }

        private static string GoodName(int good)
        {
            return Translate.Instance.lookUpText(Enums.eTextSections.GoodsSingular, good);
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
