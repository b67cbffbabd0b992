// Stand-in for the game's confirmation popup (Assembly-CSharp), which can't be had here: one message at a time
// with Yes/No or OK; the player's answer closes it and calls the action given for that answer.
using System;

namespace CrusaderDE
{
    public class HUD_ConfirmationPopup
    {
        private Action yesAction;
        private Action noAction;

        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool IsOk { get; private set; }

        public static void ShowConfirmationMessage(string title, Action yes, Action no, string message, bool option1,
            bool option2)
        {
            Open(title, yes, no, message, false);
        }

        public static void ShowConfirmationOKMessage(string title, Action ok, string message, bool option1)
        {
            Open(title, ok, null, message, true);
        }

        private static void Open(string title, Action yes, Action no, string message, bool isOk)
        {
            MainViewModel view = MainViewModel.Instance;
            HUD_ConfirmationPopup popup = view.HUDConfirmationPopup;
            popup.Title = title;
            popup.Message = message;
            popup.IsOk = isOk;
            popup.yesAction = yes;
            popup.noAction = no;
            view.Show_HUD_Confirmation = true;
            StandIn.Screen.Show("popup: " + popup);
        }

        /// <summary>The player answers the open popup (yes/ok = true); false when no such popup is open.</summary>
        public static bool Answer(bool yes, bool ok)
        {
            MainViewModel view = MainViewModel.Instance;
            HUD_ConfirmationPopup popup = view == null ? null : view.HUDConfirmationPopup;
            if (popup == null || !view.Show_HUD_Confirmation || popup.IsOk != ok)
                return false;
            view.Show_HUD_Confirmation = false;
            Action action = yes ? popup.yesAction : popup.noAction;
            StandIn.Screen.Show("popup answered: " + (ok ? "ok" : yes ? "yes" : "no"));
            if (action != null) action();
            return true;
        }

        public override string ToString()
        {
            return Title + ": " + Message + (IsOk ? " [ok]" : " [yes/no]");
        }
    }
}
