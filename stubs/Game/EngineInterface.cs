// Stand-in for the game's engine interface (Assembly-CSharp), which can't be had here: the engine lock, the
// game actions (goods sent between players, orders to AI lords, goods requests cancelled), the player's troop
// commands and the engine step that carries them out, all over the world of StandIn.World.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using StandIn;

public partial class EngineInterface
{
    /// <summary>Held while the engine works on the world.</summary>
    private static object threadLock = new object();

    private static int[] _selectedUnits;
    private static int _commandX = -1;
    private static int _commandY = -1;
    private static Action _pendingInput;

    /// <summary>How many game actions the game itself carried out (an action a patch skips is not counted).</summary>
    public static int ActionsCarriedOut { get; private set; }

    /// <summary>Raised by the engine step when the player's selected units are sent to a tile (units, x, y).</summary>
    public static event Action<int[], int, int> TroopsOrdered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GameAction(Enums.GameActionCommand command, int a, int b, int c)
    {
        ActionsCarriedOut++;
        switch (command)
        {
            case Enums.GameActionCommand.SendGoods:
            case Enums.GameActionCommand.TransferGoods:
                return SendGoods(World.LocalPlayer, a, b, c) ? 1 : 0;
            case Enums.GameActionCommand.game_order_ally:
            case Enums.GameActionCommand.AI_Order:
                return OrderLord(World.LocalPlayer, a, b, c) ? 1 : 0;
            case Enums.GameActionCommand.PLAYER_REQUEST_CANCEL:
                PlayerState lord = World.Player(a);
                if (lord == null || lord.RequestGood == 0) return 0;
                lord.RequestGood = 0;
                lord.RequestAmount = 0;
                Screen.Show("request: player " + Number(a) + " no longer asks for goods");
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>The player's troop selection: remembers the selected units and the tile of the command.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TroopSelection(int mode, bool append, bool command, int[] selected, bool cancel, bool deselect,
        int[] underCursor, int x, int y, bool queued, int[] groups)
    {
        if (cancel || deselect)
        {
            _selectedUnits = null;
            return;
        }
        _selectedUnits = selected == null ? new int[0] : (int[])selected.Clone();
        _commandX = command ? x : -1;
        _commandY = command ? y : -1;
        foreach (Unit unit in World.Units.Values)
            if (unit.Owner == World.LocalPlayer)
                unit.SelectedBy = Array.IndexOf(_selectedUnits, unit.Id) >= 0 ? World.LocalPlayer : 0;
    }

    /// <summary>The player selects units and right-clicks a tile (units under the cursor); the next engine step
    /// reads this input.</summary>
    public static void RightClick(int[] selected, int[] underCursor, int x, int y)
    {
        _pendingInput = () => TroopSelection((int)TroopSelectionMode.RightClick, false, true, selected, false, false,
            underCursor, x, y, false, null);
    }

    /// <summary>One engine step under the engine lock: the player's input is read, then a pending troop command
    /// goes to the tile it names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int run(bool paused)
    {
        lock (threadLock)
        {
            Action input = _pendingInput;
            _pendingInput = null;
            if (!paused && input != null) input();
            if (paused || _commandX < 0 || _selectedUnits == null)
                return 0;
            int x = _commandX, y = _commandY;
            _commandX = _commandY = -1;
            EditorDirector.instance.preDLLCallActions(ref x, ref y);
            Action<int[], int, int> ordered = TroopsOrdered;
            if (ordered != null) ordered(_selectedUnits, x, y);
            return 1;
        }
    }

    /// <summary>Moves goods from one player to another; an AI lord that receives them weighs the gift.</summary>
    private static bool SendGoods(int sender, int receiver, int good, int amount)
    {
        PlayerState target = World.Player(receiver);
        if (target == null || receiver == sender || amount <= 0 || good < 0 || good >= World.GoodCount ||
            World.GoodAmount(sender, good) < amount)
            return false;
        lock (threadLock)
        {
            World.RemoveGood(sender, good, amount);
            World.AddGood(receiver, good, amount);
        }
        Screen.Show("goods: player " + Number(sender) + " sends " + Number(amount) + " " +
            Translate.Instance.lookUpText(Enums.eTextSections.GoodsSingular, good) + " to player " + Number(receiver));
        if (target.Human)
            return true;
        AiDecisions.Decide(new AiDecision { Kind = AiDecisionKind.ReceivedGoods, Lord = receiver, Requester = sender,
            Good = good, Amount = amount });
        // The lord's request ends once it has received at least the amount of the good it asked for.
        if (target.RequestGood == good && amount >= target.RequestAmount)
        {
            target.RequestGood = 0;
            target.RequestAmount = 0;
            Session.Sync();
        }
        return true;
    }

    /// <summary>An order to an AI lord: opcodes 1..6 attack the target, 11 defends the requester, 10 withdraws.</summary>
    private static bool OrderLord(int requester, int opcode, int consulted, int target)
    {
        PlayerState lord = World.Player(consulted);
        if (lord == null || lord.Human)
            return false;
        if (opcode == 10)
        {
            lord.Order = 0;
            lord.OrderTarget = 0;
            Screen.Show("order: player " + Number(consulted) + " withdraws");
            return true;
        }
        bool defend = opcode == 11;
        if (!defend && (opcode < 1 || opcode > 6))
            return false;
        AiDecision decision = new AiDecision { Kind = defend ? AiDecisionKind.DefendOrder : AiDecisionKind.AttackOrder,
            Lord = consulted, Requester = requester, Target = defend ? requester : target };
        bool accepted = AiDecisions.Decide(decision);
        if (accepted)
        {
            lock (threadLock)
            {
                lord.Order = defend ? 2 : 1;
                lord.OrderTarget = decision.Target;
            }
        }
        Screen.Show("order: player " + Number(consulted) + (accepted ? " accepts" : " refuses") +
            (defend ? " to defend player " : " to attack player ") + Number(decision.Target));
        // The lord answers an order it weighed itself; a handler that decided in its place answers for it.
        if (!decision.Decided && SFXManager.instance != null)
            SFXManager.instance.playSpeech(1, "*" + Number(consulted) + "*" + (accepted
                ? (defend ? "SK_WILL_SEND_TROOPS" : "SK_WILL_ATTACK_ENEMY")
                : (defend ? "SK_CANT_HELP" : "SK_CANT_ATTACK")), 1f, false, false);
        return accepted;
    }

    private static string Number(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>Stand-in for the level/editor director: prepares each engine call.</summary>
public class EditorDirector
{
    public static EditorDirector instance = new EditorDirector();

    /// <summary>Before the engine is called the command's tile is kept inside the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void preDLLCallActions(ref int x, ref int y)
    {
        x = Math.Max(0, x);
        y = Math.Max(0, y);
    }
}

public enum TroopSelectionMode
{
    LeftClick,
    RightClick
}

namespace Enums
{
    public enum GameActionCommand
    {
        SendGoods = 1,
        TransferGoods,
        game_order_ally,
        AI_Order,
        PLAYER_REQUEST_CANCEL
    }
}

namespace StandIn
{
    public enum AiDecisionKind { AttackOrder, DefendOrder, ReceivedGoods }

    /// <summary>A decision of an AI lord (Lord) on a request of Requester; Target is the player to attack or defend.</summary>
    public sealed class AiDecision
    {
        public AiDecisionKind Kind;
        public int Lord;
        public int Requester;
        public int Target;
        public int Good;
        public int Amount;
        /// <summary>Set by a handler of Deciding to decide in the lord's place.</summary>
        public bool Decided;
        public bool Result;
    }

    /// <summary>How AI lords decide. The script extender turns Deciding (before) and Decided (after) into its events.</summary>
    public static class AiDecisions
    {
        public static event Action<AiDecision> Deciding;
        public static event Action<AiDecision> Decided;

        public static bool Decide(AiDecision decision)
        {
            Action<AiDecision> before = Deciding;
            if (before != null) before(decision);
            if (!decision.Decided)
                decision.Result = NativeChoice(decision);
            Action<AiDecision> after = Decided;
            if (after != null) after(decision);
            return decision.Result;
        }

        /// <summary>A lord attacks a living enemy for itself or an ally, defends a living ally, and takes every gift.</summary>
        private static bool NativeChoice(AiDecision decision)
        {
            PlayerState lord = World.Player(decision.Lord);
            PlayerState requester = World.Player(decision.Requester);
            PlayerState target = World.Player(decision.Target);
            if (decision.Kind == AiDecisionKind.ReceivedGoods)
                return true;
            if (lord == null || !lord.Alive || requester == null || !requester.Alive ||
                (requester != lord && requester.Team != lord.Team))
                return false;
            if (decision.Kind == AiDecisionKind.DefendOrder)
                return true;
            return target != null && target.Alive && target.InGame && target.Team != lord.Team;
        }
    }
}
