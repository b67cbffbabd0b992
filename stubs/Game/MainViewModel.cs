// Stand-in for the game's main view model (Assembly-CSharp), which can't be had here: the state the HUD shows
// (allies panel views, its texts and icons, the confirmation popup), the allies panel and the goods icons.
using System.ComponentModel;
using System.Globalization;
using StandIn;

namespace CrusaderDE
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private bool _alliesPanelVisible;

        public MainViewModel()
        {
            Instance = this;
            AlliesHumanFaceVis = new bool[7];
            HUDConfirmationPopup = new HUD_ConfirmationPopup();
            HUDAlliesPanel = new HUD_AlliesPanel(this);
        }

        public static MainViewModel Instance { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public HUD_AlliesPanel HUDAlliesPanel;

        public bool AlliesPanelVisible
        {
            get { return _alliesPanelVisible; }
            set
            {
                if (_alliesPanelVisible == value) return;
                _alliesPanelVisible = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("AlliesPanelVisible"));
            }
        }

        public bool SkirmishModeVisAlly { get; set; }
        public bool[] AlliesHumanFaceVis { get; set; }
        public string AlliesSelectedGoods { get; set; }
        public string AlliesSelectedOrder { get; set; }
        public string AlliesSelectedHelp { get; set; }
        public string AlliesCommandsRolloverText { get; set; }
        public string AlliesGoods_Info { get; set; }
        public bool Allies_MainViewVis { get; set; }
        public bool Allies_NoAlliesViewVis { get; set; }
        public bool Allies_GoodsViewVis { get; set; }
        public bool Allies_SendGoodsViewVis { get; set; }
        public bool Allies_RequestGoodsViewVis { get; set; }
        public bool Allies_GoodConfirmVis { get; set; }
        public bool Allies_OrdersViewVis { get; set; }
        public bool Allies_OrdersConfirmVis { get; set; }
        public object AlliesRequestedGoods0 { get; set; }
        public object AlliesRequestedGoods1 { get; set; }
        public object AlliesRequestedGoods2 { get; set; }
        public object AlliesRequestedGoods3 { get; set; }
        public object AlliesRequestedGoods4 { get; set; }
        public object AlliesRequestedGoods5 { get; set; }
        public object AlliesRequestedGoods6 { get; set; }
        public object AlliesRequestedGoodsCurrent { get; set; }
        public object AlliesOrderCurrentBackground { get; set; }
        public object AlliesOrderCurrentFace { get; set; }
        public object AlliesHelpCurrentBackground { get; set; }
        public object AlliesHelpCurrentFace { get; set; }

        public HUD_ConfirmationPopup HUDConfirmationPopup { get; set; }
        public bool Show_HUD_Confirmation { get; set; }
        public bool Show_HUD_ConfirmationMP { get; set; }
        public bool Show_HUD_ConfirmationSands { get; set; }
        public bool Show_HUD_ConfirmationSM { get; set; }

        /// <summary>The game comes up: its view model (with the allies panel and popup) and its sound manager.</summary>
        public static void Boot()
        {
            new MainViewModel();
            SFXManager.instance = new SFXManager();
        }

        /// <summary>The player opens the allies panel (or it is refreshed while open): the roster from the lords'
        /// data (per player: lord, team or -1 when out of the game), then the panel's update.</summary>
        public void OpenAlliesPanel()
        {
            if (!AlliesPanelVisible)
                HUDAlliesPanel.ShowMainView();
            AlliesPanelVisible = true;
            int[,] lordData = new int[World.MaxPlayers + 1, 2];
            for (int player = 0; player <= World.MaxPlayers; player++)
            {
                PlayerState state = World.Player(player);
                lordData[player, 0] = state == null ? 0 : state.Lord;
                lordData[player, 1] = state != null && state.InGame && state.Alive ? state.Team : -1;
            }
            HUDAlliesPanel.GetAllyList(lordData);
            HUDAlliesPanel.UpdateAllies();
        }

        /// <summary>The icon of a good, or of the help request (-2), attack order (-3) and defence order (-4).</summary>
        public object getAlliesGoodsIcon(int goodId)
        {
            switch (goodId)
            {
                case -2: return "icon:help";
                case -3: return "icon:attack";
                case -4: return "icon:defend";
                default:
                    return goodId < 0 ? null : "icon:" + Translate.Instance.lookUpText(Enums.eTextSections.GoodsSingular, goodId);
            }
        }

        /// <summary>Shows a portrait slot of the allies panel: its face, background, border, help and order icons.</summary>
        public void setAlliesFace(int slot, object face, object background, object border, object help, object order,
            float opacity)
        {
            string suffix = slot.ToString(CultureInfo.InvariantCulture);
            SetSource("EuropeDiplomacyFace" + suffix, face);
            SetSource("EuropeDiplomacyFaceBackground" + suffix, background);
            SetSource("EuropeDiplomacyHumanBorder" + suffix, border);
            SetSource("EuropeDiplomacyHelp" + suffix, help);
            SetSource("EuropeDiplomacyOrdersPip" + suffix, order);
            ViewElement element = HUDAlliesPanel.FindName("EuropeDiplomacyFace" + suffix) as ViewElement;
            if (element != null) element.Opacity = opacity;
        }

        private void SetSource(string name, object source)
        {
            ViewElement element = HUDAlliesPanel.FindName(name) as ViewElement;
            if (element != null) element.Source = source;
        }
    }
}
