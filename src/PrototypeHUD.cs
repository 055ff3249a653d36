/*
 * Draws the whole in-game interface with Unity's immediate-mode GUI on a fixed 1600×900 virtual
 * canvas, which OnGUI scales to the real screen. Update compares the controller's simulation
 * snapshot by reference from frame to frame. A new snapshot object resets per-run view state;
 * otherwise it detects newly earned cards, experience thresholds and changes of the selected
 * robot's active network node. OnGUI picks panels from the journey phase and overlay flags, and
 * sets GUI.enabled before each group so open modals disable the controls under them. Clicks never
 * change game state here: they call controller methods such as SelectCard, ClickNode,
 * UseSelectedUpgrade or Depart. Hover handlers write hoverHint, which DrawTooltip shows after a
 * short delay, and every hit test uses VirtualMouse so input matches drawing coordinates.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public sealed class PrototypeHUD : MonoBehaviour
    {
		/// <summary>
		/// Hand cards per dock page. Page counts round up, so ten stacks make two pages.
		/// </summary>
		private const int CardsPerPage = 9;
		/// <summary>
		/// Index of the active hand filter button. 0 shows everything; a value n above 0 keeps only
		/// cards whose kind cast to int equals n − 1.
		/// </summary>
		private int handFilter;
		/// <summary>
		/// Zero-based hand page. DrawCardHand re-clamps it every frame, so stale values after the
		/// hand shrinks are harmless.
		/// </summary>
		private int handPage;
		/// <summary>
		/// Last seen SimSnapshot.cardsEarned. An increase triggers the new-card toast in
		/// UpdateHandView.
		/// </summary>
		private int observedCardsEarned;
		/// <summary>
		/// Count of carrot cards in the whole available hand, recomputed in DrawCardHand before the
		/// filter is applied.
		/// </summary>
		private int visibleCarrots;
		/// <summary>
		/// Stack size per representative card id for the current DrawCardHand pass. DrawHandCard
		/// reads it to draw the ×N badge; ids not present count as 1.
		/// </summary>
		private readonly Dictionary<int, int> handCounts = new Dictionary<int, int>();
		/// <summary>
		/// Unscaled time at which each card id was first seen. UpdateHandView treats any id missing
		/// here as a new card.
		/// </summary>
		private readonly Dictionary<int, float> cardAppearAt = new Dictionary<int, float>();
		private string cardToast = "";
		/// <summary>
		/// Unscaled time when the toast disappears. Both hand and experience tracking write the
		/// toast text and this deadline.
		/// </summary>
		private float cardToastUntil;

        /// <summary>
        /// Virtual canvas size. All rects in this class are in these units, and OnGUI's matrix and
        /// VirtualMouse map them to the screen.
        /// </summary>
        private const float CanvasWidth = 1600f;
        private const float CanvasHeight = 900f;

        /// <summary>
        /// Both components are fetched from the same GameObject in Start. OnGUI draws nothing while
        /// the controller or its simulation is missing.
        /// </summary>
        private PrototypeController controller;
        private PrototypeWorldView world;
        private Font font;
        /// <summary>
        /// Textures generated at Start and destroyed in OnDestroy. OnGUI also skips drawing until
        /// the circle exists.
        /// </summary>
        private Texture2D circle;
		private Texture2D carrot;
        /// <summary>
        /// Button style, created lazily on the first Button call because GUI.skin is only usable
        /// inside OnGUI.
        /// </summary>
        private GUIStyle buttonStyle;
        /// <summary>
        /// Label styles cached by font size. Text overwrites alignment and colour on the shared
        /// instance before each label.
        /// </summary>
        private readonly Dictionary<int, GUIStyle> labelStyles = new Dictionary<int, GUIStyle>();

        /// <summary>
        /// Reset on a fresh run and set once the simulation runs unpaused or the intro button is
        /// pressed.
        /// </summary>
        private bool introDismissed;
        /// <summary>
        /// Snapshot reference seen last frame. A different reference means the simulation replaced
        /// its state, and Update resets the view caches.
        /// </summary>
        private SimSnapshot observedState;
        /// <summary>
        /// Brain reference of the selected robot last frame. A change means another robot or preset
        /// is shown, so node tracking restarts.
        /// </summary>
        private BrainState observedBrain;
        /// <summary>
        /// The network edge previousNode → currentNode carries the animated pulse. nodeChangedAt is
        /// when it started, in unscaled seconds.
        /// </summary>
        private int previousNode;
        private int currentNode;
        private float nodeChangedAt;
        /// <summary>
        /// Text for the tooltip under the cursor. OnGUI clears it at the start of each pass, so it
        /// holds only what this frame's hover checks wrote.
        /// </summary>
        private string hoverHint;
        /// <summary>
        /// Tooltip timing: tooltipBegan is when the current text first appeared, and tooltipSeen is
        /// the last frame it was requested.
        /// </summary>
        private string tooltipHint;
        private float tooltipBegan;
        private float tooltipSeen;
        /// <summary>
        /// Index of the first roster row shown. It is kept between 0 and MaximumRosterOffset.
        /// </summary>
        private int rosterOffset;
        /// <summary>
        /// Last selectedRobotIndex the roster reacted to. It starts at -1 so the first frame
        /// scrolls the selection into view.
        /// </summary>
        private int observedRosterSelection = -1;
        /// <summary>
        /// Scroll position and chosen robot id in the fuel-emergency burn list. -1 means none
        /// chosen yet.
        /// </summary>
        private int burnListStart;
        private int burnRobotId = -1;
        /// <summary>
        /// Snapshot whose result screen is showing and when it started fading in.
        /// </summary>
        private SimSnapshot resultState;
        private float resultBegan;
        /// <summary>
        /// True while the recovery-kit replacement picker is open. It blocks other panels and world
        /// input.
        /// </summary>
        private bool recoveryReplacement;
        /// <summary>
        /// Robot info modal and the kind it describes. The kind comes from whichever details button
        /// was pressed, not from the selected robot.
        /// </summary>
        private bool robotDetailsOpen;
        private RobotKind robotDetailsKind;
        private int salvageListStart;
        /// <summary>
        /// Robot kind picked on the workshop assembly tab. workshopWasOpen is cleared by Update
        /// whenever the workshop is closed, so DrawWorkshop can reinitialise on reopening.
        /// </summary>
        private RobotKind workshopKind;
        private bool workshopWasOpen;
        /// <summary>
        /// Outline target for the tutorial guide, recomputed every OnGUI. A zero-width rect means
        /// nothing to outline.
        /// </summary>
        private Rect guideTargetRect;
        /// <summary>
        /// Last seen experience per robot id, and the time until which each robot shows its "card
        /// earned" highlight.
        /// </summary>
        private readonly Dictionary<int, int> observedExperience = new Dictionary<int, int>();
        private readonly Dictionary<int, float> experienceRewardUntil = new Dictionary<int, float>();
        /// <summary>
        /// Node centres of the selected robot's network, rebuilt each DrawNetwork. They serve as
        /// obstacles when routing connection curves.
        /// </summary>
        private readonly Dictionary<int, Vector2> networkPositions = new Dictionary<int, Vector2>();

		/// <summary>
		/// Interface palette. Most colours are neutral greys; the orange, green, blue, violet, red
		/// and gold accents mark carrots, plants, commands, modules, combat and the live signal.
		/// </summary>
		private static readonly Color Ink = new Color(0.025f, 0.025f, 0.025f);
		private static readonly Color Panel = new Color(0.065f, 0.065f, 0.065f);
		private static readonly Color Raised = new Color(0.120f, 0.120f, 0.120f);
		private static readonly Color Line = new Color(0.340f, 0.340f, 0.340f);
		private static readonly Color Cream = new Color(0.940f, 0.940f, 0.940f);
		private static readonly Color Muted = new Color(0.59f, 0.59f, 0.59f);
		private static readonly Color Amber = new Color(0.960f, 0.660f, 0.300f);
		private static readonly Color Mint = new Color(0.92f, 0.92f, 0.92f);
		private static readonly Color Red = new Color(0.940f, 0.420f, 0.350f);
		private static readonly Color Memory = new Color(0.660f, 0.660f, 0.660f);
		private static readonly Color CarrotOrange = new Color(1.000f, 0.570f, 0.190f);
		private static readonly Color LeafGreen = new Color(0.47f, 0.82f, 0.42f);
		private static readonly Color CommandBlue = new Color(0.40f, 0.77f, 0.94f);
		private static readonly Color ModuleViolet = new Color(0.76f, 0.64f, 0.96f);
		private static readonly Color SignalGold = new Color(1.000f, 0.840f, 0.390f);

		/// <summary>
		/// Public layout rects in canvas units: the roster column, the bottom card dock, and the
		/// tutorial guide panel with its skip button.
		/// </summary>
		public static readonly Rect RosterArea = new Rect(16f, 88f, 252f, 392f);
		public static readonly Rect CardDock = new Rect(0f, 536f, CanvasWidth, 114f);
		public static readonly Rect TutorialGuidePanelRect = new Rect(274f, 96f, 958f, 121f);
		public static readonly Rect TutorialGuideSkipRect = new Rect(1102f, 225f, 130f, 27f);

		/// <summary>
		/// Aspect-fits a sprite into area and centres it. For example, a 40×40 sprite in a 100×50
		/// area gets scale min(2.5, 1.25) = 1.25, so it draws 50×50 at the centre. UVs are taken
		/// from textureRect so atlas sprites work. opacity multiplies the current GUI alpha. It
		/// returns false and draws nothing on a missing sprite or empty size, which lets DrawCarrot
		/// fall back to its generated texture.
		/// </summary>
		private static bool DrawAuthoredSprite(Rect area, Sprite sprite, float opacity = 1f)
		{
			if (!sprite || !sprite.texture || area.width <= 0f || area.height <= 0f) return false;
			Rect source = sprite.textureRect;
			if (source.width <= 0f || source.height <= 0f) return false;
			float scale = Mathf.Min(area.width / source.width, area.height / source.height);
			Rect rect = new Rect(area.center.x - source.width * scale * .5f, area.center.y - source.height * scale * .5f, source.width * scale, source.height * scale);
			Rect uv = new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height, source.width / sprite.texture.width, source.height / sprite.texture.height);
			Color previous = GUI.color;
			GUI.color = new Color(1f, 1f, 1f, previous.a * Mathf.Clamp01(opacity));
			GUI.DrawTextureWithTexCoords(rect, sprite.texture, uv, true);
			GUI.color = previous;
			return true;
		}

		/// <summary>
		/// Dark framed tile with the conductor sprite inset by 5 px. Nothing at all is drawn when
		/// the art palette or portrait is missing.
		/// </summary>
		private void DrawConductorPortrait(Rect area)
		{
			ArtPalette art = controller != null ? controller.art : null;
			if (!art || !art.conductorPortrait) return;
			Box(area, Ink);
			Frame(area, Line);
			DrawAuthoredSprite(new Rect(area.x + 5f, area.y + 5f, area.width - 10f, area.height - 10f), art.conductorPortrait, 1f);
		}

		/// <summary>
		/// Draws a framed portrait from the robot sprite, showing only the part chosen by the art
		/// palette's normalised crop. Each crop edge is clamped to 0..1; an empty crop or empty
		/// sprite leaves just the frame. For example, crop (0.25, 0.5)–(0.75, 1) on a 200×200
		/// source shows the 100×100 block starting at (50, 100). That block is then aspect-fitted
		/// into the area minus a 2 px margin.
		/// </summary>
		private void DrawRobotPortrait(Rect area, RobotKind kind, bool selected = false)
		{
			Box(area, Ink);
			Frame(area, selected ? Cream : Line);
			ArtPalette art = controller != null ? controller.art : null;
			Sprite robot = art ? art.RobotSprite(kind) : null;
			if (!robot || !robot.texture) return;
			Rect source = robot.textureRect;
			Rect crop = art.RobotPortraitCrop(kind);
			float left = Mathf.Clamp01(crop.xMin), right = Mathf.Clamp01(crop.xMax), bottom = Mathf.Clamp01(crop.yMin), top = Mathf.Clamp01(crop.yMax);
			if (right <= left || top <= bottom || source.width <= 0f || source.height <= 0f) return;
			Rect visible = new Rect(source.x + source.width * left, source.y + source.height * bottom, source.width * (right - left), source.height * (top - bottom));
			Rect inner = new Rect(area.x + 2f, area.y + 2f, area.width - 4f, area.height - 4f);
			float scale = Mathf.Min(inner.width / visible.width, inner.height / visible.height);
			Rect rect = new Rect(inner.center.x - visible.width * scale * .5f, inner.center.y - visible.height * scale * .5f, visible.width * scale, visible.height * scale);
			Rect uv = new Rect(visible.x / robot.texture.width, visible.y / robot.texture.height, visible.width / robot.texture.width, visible.height / robot.texture.height);
			// Mirrors the hauler by moving the UV origin to the right edge and negating its width.
			if (kind == RobotKind.Hauler && art.haulerFlipX) { uv.x += uv.width; uv.width = -uv.width; }
			Color previous = GUI.color;
			GUI.color = new Color(1f, 1f, 1f, previous.a);
			GUI.DrawTextureWithTexCoords(rect, robot.texture, uv, true);
			GUI.color = previous;
		}

		/// <summary>
		/// Runs when a new snapshot object appears. Cards already in the snapshot are stamped one
		/// second in the past so UpdateHandView does not treat them as new. The earned count is
		/// rebased and any toast cleared. The page is kept unless the run is fresh.
		/// </summary>
		private void ResetHandView(bool freshRun, SimSnapshot state)
		{
			cardAppearAt.Clear();
			observedCardsEarned = state.cardsEarned;
			cardToastUntil = 0f;
			if (freshRun) handPage = 0;
			for (int i = 0; i < state.cards.Count; i++) cardAppearAt[state.cards[i].id] = Time.unscaledTime - 1f;
		}

		/// <summary>
		/// Records each unseen card id and remembers the last one in list order. The toast fires
		/// only when cardsEarned grew, and names that last new card. If the counter rose but no new
		/// id appeared, it uses generic text.
		/// </summary>
		private void UpdateHandView(SimSnapshot state)
		{
			CardState newest = null;
			for (int i = 0; i < state.cards.Count; i++)
			{
				CardState card = state.cards[i];
				if (cardAppearAt.ContainsKey(card.id)) continue;
				cardAppearAt[card.id] = Time.unscaledTime;
				newest = card;
			}
			if (state.cardsEarned > observedCardsEarned)
			{
				cardToast = newest == null ? "Новая карта в руке" : "НОВАЯ КАРТА · " + CardTitle(newest);
				cardToastUntil = Time.unscaledTime + 3.5f;
			}
			observedCardsEarned = state.cardsEarned;
		}

		/// <summary>
		/// Looks the controller's selected card id up among the available cards only. It returns
		/// null when nothing is selected, or when the selected id is no longer available.
		/// </summary>
		private CardState SelectedCard()
		{
			if (controller == null || controller.Simulation == null) return null;
			int id = controller.SelectedCardId;
			return controller.Simulation.GetAvailableCards().Find(c => c.id == id);
		}

		/// <summary>
		/// Decides whether clicking this node would place the selected card. The robot must be
		/// editable, and a fuel pack cannot go on kinds that carry no fuel. A carrot needs a node
		/// with a current command and no pending reward. A command card needs an editable,
		/// non-fixed command socket. Upgrades never apply to nodes.
		/// </summary>
		private bool CanApplySelectedCard(BrainNode node)
		{
			CardState card = SelectedCard();
			RobotState robot = controller.Simulation.State.robot;
			if (card == null || !CanEditRobot(robot)) return false;
			if (UnsupportedPack(card, robot)) return false;
			if (card.kind == CardKind.Carrot)
				return node.command != CommandKind.Empty && !node.desiredReward;
			return card.kind == CardKind.Command && node.editableCommand && !node.fixedCommand;
		}

		/// <summary>
		/// ExpandedPack upgrades are refused for Crawler and Cultivator, the kinds that also get no
		/// cargo cells drawn. Either argument being null means no refusal.
		/// </summary>
		private static bool UnsupportedPack(CardState card, RobotState robot) { return card != null && robot != null && card.kind == CardKind.Upgrade && card.upgrade == UpgradeKind.ExpandedPack && (robot.kind == RobotKind.Crawler || robot.kind == RobotKind.Cultivator); }
		/// <summary>
		/// Builds the node hover text. With a card selected, refusal reasons come first: fuel pack,
		/// worker-only card, upgrade, then the apply or replace wording, then why the socket
		/// rejects it. Without a card, editable sockets describe their empty, pending-removal or
		/// current/next state. Every other node shows its label plus RewardTooltip.
		/// </summary>
		private string NodeTooltip(BrainNode node)
		{
			CardState card = SelectedCard();
			if (card != null)
			{
				if (UnsupportedPack(card, controller.Simulation.State.robot)) return "Эта модель не переносит топливо";
				if (WorkerOnly(card) && controller.Simulation.State.robot.kind != RobotKind.Worker) return "Только для работяги.\nВыберите работягу, чтобы установить эту карту.";
				if (card.kind == CardKind.Upgrade) return "Выберите слот модуля слева от сети: свободный или занятый для замены.";
				if (CanApplySelectedCard(node))
					return (card.kind == CardKind.Command && node.desiredCommand != CommandKind.Empty ? "Заменить на: " : "Установить: ") + CardTitle(card) + ".\nИзменение применится в следующем цикле." + (card.kind == CardKind.Command && node.desiredCommand != CommandKind.Empty ? "\nПрежняя команда вернётся в руку; морковка останется." : "");
				if (card.kind == CardKind.Command) return "Команду можно поставить или заменить в гнезде команды.\nКрайние и встроенные действия неизменяемы.";
				return "На этом узле уже назначена морковка.\nEscape — отменить выбор карты.";
			}
			if (node.editableCommand)
			{
				if (node.command == CommandKind.Empty && node.desiredCommand == CommandKind.Empty) return "Свободный слот команды. Проход занимает один такт.\nМорковку можно поставить и без команды.\n" + RewardTooltip(node);
				if (node.desiredCommand == CommandKind.Empty)
					return "Снятие назначено: «" + NodeLabel(node.command) + "» действует до конца текущего цикла.\nПосле него слот станет пустым. Можно уже выбрать новую карту.\n" + RewardTooltip(node);
				return (node.command != node.desiredCommand ? "Сейчас: " + NodeLabel(node.command) + ".\nСледующий цикл: " + NodeLabel(node.desiredCommand) + "." : "Команда: " + NodeLabel(node.command) + ".") + "\n× или ПКМ — снять команду.\nДругая карта команды — заменить.\nМорковка управляется отдельно.\n" + RewardTooltip(node);
			}
			return NodeLabel(node.command) + "\n" + RewardTooltip(node);
		}

		/// <summary>
		/// Builds the dock from the available hand. Cards are grouped into stacks by kind plus
		/// command or upgrade, one representative per stack is shown, and the result is sorted and
		/// paged. Filter buttons, cancel, scrolling and left-click selection are handled here.
		/// Clicks go to controller.SelectCard and the event is consumed so the world does not also
		/// react.
		/// </summary>
		private void DrawCardHand(SimSnapshot state)
		{
            // While the tutorial points at a card, the filter and page are forced back so the
            // target stack is reachable.
            if (controller.TutorialGuideVisible && controller.TutorialGuideFocus == "card") { handFilter = 0; handPage = 0; }
			List<CardState> available = controller.Simulation.GetAvailableCards();
			if (available.Count == 0) return;

			Dictionary<string, List<CardState>> groups = new Dictionary<string, List<CardState>>();
			List<CardState> displayed = new List<CardState>();
			// visibleCarrots counts every carrot before the filter test, so it ignores the active
			// filter.
			handCounts.Clear(); visibleCarrots = 0;
			foreach (CardState card in available)
			{
				if (card.kind == CardKind.Carrot) visibleCarrots++;
				// Filter buttons 1..3 map to card kinds 0..2 through the −1 offset.
				if (handFilter > 0 && (int)card.kind != handFilter - 1) continue;
				// Stack key such as "Command:3" or "Upgrade:1". All carrots share "Carrot:0", so
				// used and fresh carrots stack together.
				string key = card.kind.ToString() + ":" + (card.kind == CardKind.Command ? (int)card.command : card.kind == CardKind.Upgrade ? (int)card.upgrade : 0);
				List<CardState> stack;
				if (!groups.TryGetValue(key, out stack)) groups.Add(key, stack = new List<CardState>());
				stack.Add(card);
			}
			foreach (List<CardState> stack in groups.Values)
			{
				// The selected card stands for its stack when it is in it, so the highlight lands
				// on the right tile; otherwise the first card does.
				CardState representative = stack.Find(c => c.id == controller.SelectedCardId) ?? stack[0];
				displayed.Add(representative);
				handCounts[representative.id] = stack.Count;
			}
			// Order is kind first, then command for command cards or upgrade for the rest. This
			// keeps tiles stable between frames even though dictionary order is not.
			displayed.Sort((a, b) => a.kind != b.kind ? a.kind.CompareTo(b.kind) : a.kind == CardKind.Command ? a.command.CompareTo(b.command) : a.upgrade.CompareTo(b.upgrade));

			Box(CardDock, Ink);
			Box(new Rect(CardDock.x, CardDock.y, CardDock.width, 1f), Line);
            string[] filterLabels = {"ВСЕ", "МОРКОВЬ", "КОМАНДЫ", "МОДУЛИ"};
            for (int i = 0; i < filterLabels.Length; i++)
            {
                Rect button = new Rect(18f + i * 112f, 544f, 102f, 25f);
                if (Button(button, filterLabels[i], i == handFilter ? Cream : Ink, i == handFilter ? Ink : Muted, 10)) { handFilter = i; handPage = 0; }
            }
			// Ceiling division with at least one page. Ten stacks give (10 + 8) / 9 = 2 pages; an
			// empty hand still gives 1.
			int pageCount = Mathf.Max(1, (displayed.Count + CardsPerPage - 1) / CardsPerPage);
			int targetIndex = displayed.FindIndex(IsTutorialGuideCard);
			// A tutorial target overrides the page every frame, so scrolling cannot move away from
			// it while the guide is active.
			if (targetIndex >= 0) handPage = targetIndex / CardsPerPage;
			handPage = Mathf.Clamp(handPage, 0, pageCount - 1);
			// The wheel over the dock turns pages. Positive delta.y goes forward. Using the event
			// stops the camera zoom from also receiving it.
			if (GUI.enabled && CardDock.Contains(VirtualMouse()) && Event.current.type == EventType.ScrollWheel)
			{ handPage = Mathf.Clamp(handPage + (Event.current.delta.y > 0f ? 1 : -1), 0, pageCount - 1); Event.current.Use(); }
			if (pageCount > 1) Text(new Rect(1450f, 546f, 126f, 20f), (handPage + 1) + " / " + pageCount + "  ·  колесо", 11, Muted, TextAnchor.MiddleRight);
			CardState picked = SelectedCard();
			if (picked != null)
			{
				Text(new Rect(488f, 548f, 830f, 20f), CardTitle(picked) + (picked.kind == CardKind.Upgrade ? "  →  слот модуля" : "  →  узел сети"), 12, Cream, TextAnchor.UpperLeft);
				if (Button(new Rect(1332f, 544f, 96f, 25f), "ОТМЕНИТЬ", Raised, Muted, 10)) controller.CancelCard();
			}

			int start = handPage * CardsPerPage;
			// visible is 0 only when the filter left no stacks, because handPage was clamped to
			// the last page above.
			int visible = Mathf.Min(CardsPerPage, displayed.Count - start);
			if (visible == 0) { Text(new Rect(24f, 589f, 1200f, 24f), "В этой категории пока нет доступных карт", 13, Muted); return; }
			// Centres the row. Nine tiles take 9·164 + 8·9 = 1548, so left = (1600 − 1548) / 2 =
			// 26.
			float width = 164f, gap = 9f, left = (CanvasWidth - (visible * width + Mathf.Max(0, visible - 1) * gap)) * .5f;
			for (int slot = 0; slot < visible; slot++)
			{
				CardState card = displayed[start + slot];
				Rect rect = new Rect(left + slot * (width + gap), 579f, width, 61f);
				bool hover = rect.Contains(VirtualMouse()), selectedCard = picked != null && picked.id == card.id;
				DrawHandCard(rect, card, selectedCard, hover);
                NoteTutorialCardRect(card, rect);
                if (hover && GUI.enabled)
                {
                    hoverHint = CardDescription(card);
                    if (WorkerOnly(card)) hoverHint += "\nДля работяги.";
                    // Selection reacts on MouseDown, not on release, and consumes the event.
                    if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                    {
                        controller.SelectCard(card.id);
                        Event.current.Use();
                    }
                }
			}
		}

		/// <summary>
		/// Draws one tile. Background tint strength depends on selected (0.27), hovered (0.19) or
		/// idle (0.12). Stacks of two or more get a strip above the tile and a ×N badge at the top
		/// right. The icon and title switch to cream when the tile is selected.
		/// </summary>
		private void DrawHandCard(Rect rect, CardState card, bool selected, bool hovered)
		{
			Color accent = CardAccent(card);
			int stacked = handCounts.TryGetValue(card.id, out int count) ? count : 1;
			if (stacked > 1)
				Box(new Rect(rect.x + 3f, rect.y - 4f, rect.width - 6f, 3f), Color.Lerp(Panel, accent, .55f));
			Box(rect, Color.Lerp(Panel, accent, selected ? .27f : hovered ? .19f : .12f));
			Frame(rect, selected ? Cream : Color.Lerp(Line, accent, hovered ? 1f : .7f));
			Box(new Rect(rect.x, rect.y, rect.width, 3f), accent);
			Box(new Rect(rect.x + 49f, rect.y + 10f, 1f, rect.height - 20f), Color.Lerp(Line, accent, .4f));
			Vector2 center = new Vector2(rect.x + 26f, rect.center.y + 2f);
			Color iconColor = selected ? Cream : accent;
			if (card.kind == CardKind.Carrot) DrawCarrot(new Rect(center.x - 15f, center.y - 19f, 30f, 38f), 1f);
			else if (card.kind == CardKind.Command) DrawCommandSymbol(center, card.command, iconColor, .8f);
			else DrawUpgradeIcon(center, card.upgrade, iconColor, .8f);
			Text(new Rect(rect.x + 60f, rect.y + 8f, 94f, 13f), CardType(card), 8, accent);
			Text(new Rect(rect.x + 60f, rect.y + 23f, 94f, 33f), CardTitle(card), 12, iconColor, TextAnchor.MiddleLeft);
			if (stacked > 1)
			{
				Box(new Rect(rect.xMax - 30f, rect.y - 7f, 28f, 18f), accent);
				Text(new Rect(rect.xMax - 30f, rect.y - 7f, 28f, 18f), "×" +stacked, 10, Ink, TextAnchor.MiddleCenter);
			}
		}

		/// <summary>
		/// Draws the robot's module slots across area. Their number comes from config, at least 1.
		/// With 224 px and two slots, each is (224 − 7) / 2 = 108.5 wide. A selected upgrade may
		/// replace any installed module or fill only the first free slot. For example, with one
		/// installed of three, slots 0 and 1 accept a card and slot 2 does not. Installed modules
		/// have a × button and right-click removal through controller.RemoveUpgrade.
		/// </summary>
		private void DrawUpgradeSlots(SimSnapshot state, Rect area)
		{
			int modules = Mathf.Max(1, controller.Simulation.Config.upgradeSlots);
			float width = (area.width - (modules - 1) * 7) / modules;
			CardState card = SelectedCard();
			bool editable = controller.CanInstallUpgrades && state.robot.id >= 0 && !state.robot.lost;
			// The axe upgrade is refused for every kind but Worker, mirroring WorkerOnly.
			bool unsupported = UnsupportedPack(card, state.robot), workerAxe = card != null && card.kind == CardKind.Upgrade && card.upgrade == UpgradeKind.EfficientAxe && state.robot.kind != RobotKind.Worker;
			bool installable = editable && !unsupported && !workerAxe && card != null && card.kind == CardKind.Upgrade;
			for (int slot = 0; slot < modules; slot++)
			{
				Rect rect = new Rect(area.x + slot * (width + 7f), area.y, width, area.height);
                NoteTutorialUpgradeRect(state.robot, slot, rect);
				// installed depends only on index, because upgrades fill slots from 0 without gaps
				// in this layout.
				bool installed = slot < state.robot.upgrades.Count, enabled = installable && (installed || slot == state.robot.upgrades.Count);
				Box(rect, installed ? Color.Lerp(Panel, ModuleViolet, .12f) : enabled ? Raised : Ink);
				if (!installed) DashedOutline(rect, enabled ? ModuleViolet : Line);
				else { Frame(rect, enabled ? SignalGold : ModuleViolet); DrawUpgradeIcon(new Vector2(rect.x + 18f, rect.center.y + 3f), state.robot.upgrades[slot], ModuleViolet, .65f); }
				string label = installed ? UpgradeTitle(state.robot.upgrades[slot]) : enabled ? "УСТАНОВИТЬ" : "МОДУЛЬ";
				Text(new Rect(rect.x + (installed ? 28 : 0), rect.y + (installed ? 13 : 3), rect.width - (installed ? 31 : 0), rect.height - (installed ? 16 : 5)), label, installed && rect.height < 44f ? 9 : 10, installed ? Cream : enabled ? ModuleViolet : Muted, TextAnchor.MiddleCenter);
				// Hint priority: unsupported pack, worker-only, blocked free slot, install or
				// replace wording, installed module description, empty-slot text.
				if (rect.Contains(VirtualMouse())) hoverHint = unsupported ? "Эта модель не переносит топливо" : card != null && WorkerOnly(card) && state.robot.kind != RobotKind.Worker ? "Только для работяги.\nВыберите его в списке слева." : installable && !enabled ? "Сначала заполните предыдущий свободный слот." : enabled ? (installed ? "Заменить на: " : "Установить: ") + CardTitle(card) + "." + (installed ? "\nПрежний модуль вернётся в общую руку." : "") : installed ? UpgradeDescription(state.robot.upgrades[slot]) + "\n× или ПКМ — снять. Другая карта модуля — заменить." : "Свободный слот улучшения.\nВыберите совместимую карту модуля.";
				// Each branch restores GUI.enabled before continue, so one slot's disabling never
				// leaks into the next slot or the caller.
				bool wasEnabled = GUI.enabled;
				if (installed)
				{
					Rect remove = new Rect(rect.xMax - 23f, rect.y + 1f, 22f, 20f);
					GUI.enabled = wasEnabled && editable;
					if (Button(remove, "×", Panel, Cream, 16)) { controller.RemoveUpgrade(slot); GUI.enabled = wasEnabled; continue; }
					if (remove.Contains(VirtualMouse())) hoverHint = "Снять «" + UpgradeTitle(state.robot.upgrades[slot]) + "» в общую руку.";
					// Right-click removes only on MouseDown inside the slot while editable. The
					// event is consumed and the invisible slot button is skipped for that frame.
					if (wasEnabled && editable && rect.Contains(VirtualMouse()) && Event.current.type == EventType.MouseDown && Event.current.button == 1) { controller.RemoveUpgrade(slot); Event.current.Use(); GUI.enabled = wasEnabled; continue; }
				}
				GUI.enabled = wasEnabled && enabled;
				// Invisible full-slot button. It installs the selected card and reacts only when
				// this slot is enabled.
				if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) controller.UseSelectedUpgrade(slot);
				GUI.enabled = wasEnabled;
			}
		}

		/// <summary>
		/// Shows the toast until cardToastUntil. Alpha is the remaining time clamped to 0..1, so it
		/// stays opaque until the last second and then fades out linearly.
		/// </summary>
		private void DrawCardEarnedToast()
		{
			if (Time.unscaledTime >= cardToastUntil || string.IsNullOrEmpty(cardToast)) return;
			float life = Mathf.Clamp01(cardToastUntil - Time.unscaledTime);
			Box(new Rect(1070f, 486f, 506f, 38f), new Color(.06f, .06f, .06f, life));
			Text(new Rect(1084f, 494f, 478f, 24f), cardToast, 13, new Color(.94f, .94f, .94f, life), TextAnchor.MiddleRight);
		}

		/// <summary>
		/// Short type caption for a card tile. Every kind other than Carrot and Command counts as a
		/// module.
		/// </summary>
		private static string CardType(CardState card) { return card.kind == CardKind.Carrot ? "ПОДКРЕПЛЕНИЕ" : card.kind == CardKind.Command ? "КОМАНДА" : "МОДУЛЬ"; }
		/// <summary>
		/// Accent per card kind, used for tile tint, frame, top strip and badge.
		/// </summary>
		private static Color CardAccent(CardState card) { return card.kind == CardKind.Carrot ? CarrotOrange : card.kind == CardKind.Command ? CommandBlue : ModuleViolet; }
		/// <summary>
		/// Colour family per command: gathering and planting, carrot planting, attacks, sealing and
		/// rock breaking, train pushing, movement and aiming. Anything unlisted falls back to
		/// cream.
		/// </summary>
		private static Color ActionColor(CommandKind command) { switch(command) { case CommandKind.Work: case CommandKind.PlantTree: return LeafGreen; case CommandKind.PlantCarrot: return CarrotOrange; case CommandKind.Melee: case CommandKind.Ranged: case CommandKind.Charge: case CommandKind.CrawlerShot: case CommandKind.Sweep: return Red; case CommandKind.SealNest: case CommandKind.BreakRock: return ModuleViolet; case CommandKind.PushTrain: case CommandKind.RollReturn: return Amber; case CommandKind.Move: case CommandKind.TrainHeadStep: case CommandKind.TrainTailStep: case CommandKind.AimNorth: case CommandKind.AimEast: case CommandKind.AimSouth: case CommandKind.AimWest: case CommandKind.Roll: case CommandKind.RollContinue: case CommandKind.Dash: return CommandBlue; case CommandKind.Contemplate: return ModuleViolet; default: return Cream; } }
		/// <summary>
		/// Only the EfficientAxe upgrade is treated as usable by the Worker alone.
		/// </summary>
		private static bool WorkerOnly(CardState card) { return card != null && card.kind == CardKind.Upgrade && card.upgrade == UpgradeKind.EfficientAxe; }
		/// <summary>
		/// Titles for cards. Only three commands have their own names; every other command shows
		/// the step title.
		/// </summary>
		private static string CardTitle(CardState card) { if (card == null) return "Карта"; if (card.kind == CardKind.Carrot) return "Морковка"; if (card.kind == CardKind.Upgrade) return UpgradeTitle(card.upgrade); switch (card.command) { case CommandKind.Ranged: return "Выстрел"; case CommandKind.Dash: return "Рывок"; case CommandKind.Sweep: return "Круговой удар"; default: return "Шаг"; } }
		private static string UpgradeTitle(UpgradeKind upgrade) { switch (upgrade) { case UpgradeKind.EfficientAxe: return "Острый топор"; case UpgradeKind.LongLens: return "Оптика"; case UpgradeKind.LearningModule: return "Учебный модуль"; default: return "Рюкзак +1"; } }
		/// <summary>
		/// Long hover text for a hand card. Upgrades reuse UpgradeDescription plus slot
		/// instructions. Commands combine the title, an action line for Ranged, Dash or Sweep (or
		/// the step line for anything else), and socket instructions.
		/// </summary>
		private static string CardDescription(CardState card) { if (card.kind == CardKind.Carrot) return "Морковка\nНаправляет импульс и даёт +1 опыта за проход. Работает каждый цикл, пока стоит на узле.\nЕщё не сработала — при снятии вернётся в руку. Уже сработала — исчезнет.\nИзменения применяются между циклами."; if (card.kind == CardKind.Upgrade) return UpgradeDescription(card.upgrade) + "\nВыберите слот модуля: свободный или занятый для замены."; string action = card.command == CommandKind.Ranged ? "Выстрел по ближайшему врагу. Основная цель сохраняется." : card.command == CommandKind.Dash ? "Два обычных шага за одно посещение узла. Препятствия и правила движения модели сохраняются." : card.command == CommandKind.Sweep ? "Удар по всем врагам на восьми соседних клетках. Основная цель сохраняется." : "Один шаг по правилам автоматона: к цели, вдоль состава или в выбранном направлении."; return CardTitle(card) + "\n" + action + "\nВыберите гнездо команды: свободное или занятое для замены."; }
		private static string UpgradeDescription(UpgradeKind upgrade) { switch (upgrade) { case UpgradeKind.EfficientAxe: return "Острый топор\nРаботяга получает дополнительную древесину при рубке, если есть место."; case UpgradeKind.LongLens: return "Оптика\nДальность выстрела увеличена на 1 клетку."; case UpgradeKind.LearningModule: return "Учебный модуль\n+1 XP за каждый завершённый цикл сети."; default: return "Большой рюкзак\nВместимость увеличена на 1. Для моделей, переносящих топливо."; } }
		/// <summary>
		/// Draws a vector icon centred on center, scaled by scale. Arrow commands are three lines.
		/// Some final actions are text glyphs. Dash is two smaller Move arrows, built by recursion,
		/// and Sweep, Ranged and the rest are composed of discs, boxes and lines. Empty draws a
		/// small caption. Anything not matched falls back to NodeGlyph text.
		/// </summary>
		private void DrawCommandSymbol(Vector2 center, CommandKind command, Color color, float scale)
		{
			if (command == CommandKind.TrainHeadStep || command == CommandKind.TrainTailStep || command == CommandKind.AimEast || command == CommandKind.AimWest || command == CommandKind.AimNorth || command == CommandKind.AimSouth)
			{
				// GUI y grows downward, so AimSouth points along Vector2.up and AimNorth along
				// Vector2.down. TrainHeadStep and AimEast take the default right arrow.
				Vector2 dir = command == CommandKind.TrainTailStep || command == CommandKind.AimWest ? Vector2.left : command == CommandKind.AimSouth ? Vector2.up : command == CommandKind.AimNorth ? Vector2.down : Vector2.right;
				// Perpendicular to dir, used to splay the two arrowhead strokes 6 px to each side.
				Vector2 side = new Vector2(-dir.y, dir.x);
				DrawLine(center - dir*11f*scale, center + dir*11f*scale, color, 2f);
				DrawLine(center + dir*11f*scale, center + dir*3f*scale + side*6f*scale, color, 2f);
				DrawLine(center + dir*11f*scale, center + dir*3f*scale - side*6f*scale, color, 2f);
				return;
			}
			if (command == CommandKind.PlantCarrot) { DrawCarrot(new Rect(center.x - 10f*scale, center.y - 13f*scale, 20f*scale, 26f*scale), 1f); return; }
			if (command == CommandKind.PlantTree || command == CommandKind.Contemplate || command == CommandKind.CrawlerShot || command == CommandKind.Roll || command == CommandKind.RollContinue || command == CommandKind.RollReturn)
			{
				string label = command == CommandKind.Contemplate ? "✧" : command == CommandKind.PlantTree ? "♧" : command == CommandKind.RollReturn ? "↶" : command == CommandKind.CrawlerShot ? "⊕" : command == CommandKind.RollContinue ? "»" : "○";
				Text(new Rect(center.x - 20f*scale, center.y - 18f*scale, 40f*scale, 36f*scale), label, Mathf.RoundToInt(25f*scale), color, TextAnchor.MiddleCenter); return;
			}
			// The two sub-arrows use 0.75 of the scale and fixed 5 px and 7 px offsets, so they
			// overlap slightly at small sizes.
			if (command == CommandKind.Dash) { DrawCommandSymbol(center + Vector2.left*5f, CommandKind.Move, color, scale*.75f); DrawCommandSymbol(center + Vector2.right*7f, CommandKind.Move, color, scale*.75f); return; }
			if (command == CommandKind.Sweep) { Disc(new Rect(center.x-11f*scale, center.y-11f*scale, 22f*scale, 22f*scale), color); Disc(new Rect(center.x-8f*scale, center.y-8f*scale, 16f*scale, 16f*scale), Panel); DrawLine(center + new Vector2(-14f,8f)*scale, center + new Vector2(14f,-8f)*scale, color, 2f); return; }
			if (command == CommandKind.Move) { DrawLine(center + new Vector2(-10f,0f)*scale, center + new Vector2(10f,0f)*scale, color, 2f); DrawLine(center + new Vector2(10f,0f)*scale, center + new Vector2(3f,-6f)*scale, color, 2f); DrawLine(center + new Vector2(10f,0f)*scale, center + new Vector2(3f,6f)*scale, color, 2f); return; }
			if (command == CommandKind.Ranged) { Disc(new Rect(center.x-11f*scale, center.y-11f*scale, 22f*scale, 22f*scale), color); Disc(new Rect(center.x-8f*scale, center.y-8f*scale, 16f*scale, 16f*scale), Ink); DrawLine(center - Vector2.right*16f*scale, center + Vector2.right*16f*scale, color, 2f); DrawLine(center - Vector2.up*16f*scale, center + Vector2.up*16f*scale, color, 2f); return; }
			if (command == CommandKind.SealNest) { Box(new Rect(center.x-5f*scale, center.y-11f*scale, 11f*scale, 9f*scale), color); Box(new Rect(center.x-12f*scale, center.y+1f*scale, 10f*scale, 10f*scale), color); Box(new Rect(center.x+1f*scale, center.y+1f*scale, 12f*scale, 10f*scale), color); return; }
			if (command == CommandKind.PushTrain) { Box(new Rect(center.x-14f*scale, center.y-8f*scale, 17f*scale, 13f*scale), color); Disc(new Rect(center.x-12f*scale, center.y+7f*scale, 5f*scale, 5f*scale), color); Disc(new Rect(center.x-2f*scale, center.y+7f*scale, 5f*scale, 5f*scale), color); DrawLine(center + new Vector2(7f,-4f)*scale, center + new Vector2(16f,-4f)*scale, color, 2f); DrawLine(center + new Vector2(16f,-4f)*scale, center + new Vector2(11f,-9f)*scale, color, 2f); DrawLine(center + new Vector2(16f,-4f)*scale, center + new Vector2(11f,1f)*scale, color, 2f); return; }
			if (command == CommandKind.BreakRock) { DrawLine(center + new Vector2(-11f,12f)*scale, center + new Vector2(8f,-12f)*scale, color, 3f*scale); DrawLine(center + new Vector2(-5f,-10f)*scale, center + new Vector2(8f,-12f)*scale, color, 3f*scale); DrawLine(center + new Vector2(8f,-12f)*scale, center + new Vector2(14f,-2f)*scale, color, 3f*scale); Box(new Rect(center.x+3f*scale, center.y+5f*scale, 12f*scale, 9f*scale), color); return; }
			if (command == CommandKind.Charge) { for (int i=0;i<3;i++) Box(new Rect(center.x-(15-i*7)*scale, center.y-2f*scale, 5f*scale, 4f*scale), color); DrawLine(center + new Vector2(15f,0f)*scale, center + new Vector2(6f,-9f)*scale, color, 3f); DrawLine(center + new Vector2(15f,0f)*scale, center + new Vector2(6f,9f)*scale, color, 3f); return; }
			if (command == CommandKind.Empty) { Text(new Rect(center.x-21f, center.y-9f, 42f, 18f), "КАРТА", 9, Muted, TextAnchor.MiddleCenter); return; }
			Text(new Rect(center.x-20f, center.y-16f, 40f, 32f), NodeGlyph(command), command == CommandKind.PlantCarrot ? 18 : 22, color, TextAnchor.MiddleCenter);
		}

		/// <summary>
		/// Upgrade icons: crosshair lens, circuit board, backpack with handle. The fall-through axe
		/// drawing covers EfficientAxe and any other value.
		/// </summary>
		private void DrawUpgradeIcon(Vector2 center, UpgradeKind upgrade, Color color, float scale)
		{
			if (upgrade == UpgradeKind.LongLens) { Disc(new Rect(center.x-12f*scale, center.y-12f*scale, 24f*scale, 24f*scale), color); Disc(new Rect(center.x-9f*scale, center.y-9f*scale, 18f*scale, 18f*scale), Panel); DrawLine(center + new Vector2(-16f,0f)*scale, center + new Vector2(16f,0f)*scale, color, 1f); DrawLine(center + new Vector2(0f,-16f)*scale, center + new Vector2(0f,16f)*scale, color, 1f); return; }
			if (upgrade == UpgradeKind.LearningModule) { Frame(new Rect(center.x-14f*scale, center.y-11f*scale, 28f*scale, 22f*scale), color); DrawLine(center + Vector2.up*12f*scale, center + Vector2.down*12f*scale, color, 2f); for (int i=-1;i<=1;i++) { DrawLine(center + new Vector2(-10f,i*5f)*scale, center + new Vector2(-4f,i*5f)*scale, color, 1f); DrawLine(center + new Vector2(4f,i*5f)*scale, center + new Vector2(10f,i*5f)*scale, color, 1f); } return; }
			if (upgrade == UpgradeKind.ExpandedPack) { Box(new Rect(center.x-11f*scale, center.y-10f*scale, 22f*scale, 24f*scale), color); Box(new Rect(center.x-7f*scale, center.y-6f*scale, 14f*scale, 5f*scale), Panel); DrawLine(center + new Vector2(-5f,-10f)*scale, center + new Vector2(-5f,-15f)*scale, color, 2f); DrawLine(center + new Vector2(-5f,-15f)*scale, center + new Vector2(5f,-15f)*scale, color, 2f); DrawLine(center + new Vector2(5f,-15f)*scale, center + new Vector2(5f,-10f)*scale, color, 2f); return; }
			DrawLine(center + new Vector2(-9f,13f)*scale, center + new Vector2(8f,-13f)*scale, color, 4f*scale); Box(new Rect(center.x + 1f*scale, center.y - 13f*scale, 15f*scale, 10f*scale), color);
		}

		/// <summary>
		/// Loads the bundled font from Resources and falls back to Unity's built-in runtime font if
		/// it is missing. The two HUD textures are generated here once.
		/// </summary>
		private void Start()
        {
            controller = GetComponent<PrototypeController>();
            world = GetComponent<PrototypeWorldView>();
			font = Resources.Load<Font>("Fonts/NotoSans-Regular");
			if (!font) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            circle = MakeCircle();
            carrot = MakeCarrot();
        }

        /// <summary>
        /// Releases the generated textures, which are not assets and would otherwise stay in
        /// memory.
        /// </summary>
        private void OnDestroy()
        {
            if (circle != null) Object.Destroy(circle);
            if (carrot != null) Object.Destroy(carrot);
        }

        /// <summary>
        /// Per-frame bookkeeping that must not depend on OnGUI, which runs several times per frame.
        /// It detects a new snapshot, feeds the hand and experience trackers, handles Escape, and
        /// keeps the pulse edge in sync with the active node. It returns early without crew,
        /// clearing observedBrain so the next robot's brain counts as new.
        /// </summary>
        private void Update()
        {
            if (controller == null || controller.Simulation == null) return;
            SimSnapshot state = controller.Simulation.State;
            if (!controller.WorkshopOpen) workshopWasOpen = false;
            if (!ReferenceEquals(state, observedState))
            {
                // A missing previous snapshot or stop index 0 counts as a new run. A new snapshot
                // at a later stop keeps the hand page and the intro state.
                bool freshRun = observedState == null || state.stopIndex == 0;
                observedState = state;
                if (freshRun) introDismissed = false;
                ResetHandView(freshRun, state);
                ResetExperienceView(state);
                robotDetailsOpen = false;
                // 0 is the entry id that ContainsEdge treats as "before the first path node".
                currentNode = previousNode = 0;
            }
            UpdateHandView(state);
            UpdateExperienceView(state);
            // Escape closes robot details and drops the selected card at any time, even while
            // other panels are open or no crew is on board.
            if (Input.GetKeyDown(KeyCode.Escape)) { robotDetailsOpen = false; controller.CancelCard(); }
            // Stops before brain tracking when there is no crew, so later code can assume
            // state.robot.brain exists.
            if (!HasCrew(state))
            {
                observedBrain = null;
                return;
            }
            // A new brain object, from another robot or preset, restarts node tracking with no
            // pulse edge and returns the hand to page 0.
            if (!ReferenceEquals(state.robot.brain, observedBrain))
            {
                observedBrain = state.robot.brain;
                currentNode = previousNode = observedBrain.activeNode;
                nodeChangedAt = Time.unscaledTime;
				handPage = 0;
            }
            int node = state.robot.brain.activeNode;
            if (node != currentNode)
            {
                // The pulse comes from the node before this one in the current path. With path [5,
                // 8, 12] and active node 12 the edge is 8 → 12. A node that is first in the path,
                // or missing from it, uses the entry 0.
                int plannedIndex = state.robot.brain.currentPath.IndexOf(node);
                previousNode = plannedIndex > 0 ? state.robot.brain.currentPath[plannedIndex - 1] : 0;
                currentNode = node;
                nodeChangedAt = Time.unscaledTime;
            }
            // Any unpaused frame counts as having left the intro.
            if (!controller.Paused)
            {
                introDismissed = true;
            }
        }

        /// <summary>
        /// Draws the frame in a fixed layering order, so later panels sit above earlier ones.
        /// GUI.enabled is set before each group: modal flags (uiBlocked) disable the HUD beneath,
        /// and modals turn input back on for themselves. The caller's GUI matrix, colour and
        /// enabled flag are saved first and restored at the end.
        /// </summary>
        private void OnGUI()
        {
            if (controller == null || controller.Simulation == null || circle == null)
                return;

			Matrix4x4 previousMatrix = GUI.matrix; Color previousColor = GUI.color; bool previousEnabled = GUI.enabled;
            // Non-uniform scale from 1600×900 to the screen. At 1920×1080 both factors are 1.2;
            // other aspect ratios stretch the canvas.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Screen.width/CanvasWidth, Screen.height/CanvasHeight, 1f));
            GUI.color = Color.white;
            SimSnapshot state = controller.Simulation.State;

            bool menu = controller.Phase == JourneyPhase.MainMenu;
            // Clears the guide target and scrolls the roster before any panel is drawn, so cards
            // and slots drawn later can still record the target.
            PrepareTutorialGuideFrame();
            bool preparation = controller.Phase == JourneyPhase.Preparation;
            bool fuelEmergency = controller.Phase == JourneyPhase.FuelEmergency;
            bool journeyEvent = controller.Phase == JourneyPhase.JourneyEvent;
            bool fuelFailure = controller.Phase == JourneyPhase.FuelFailure;
            bool moving = controller.Phase == JourneyPhase.Arrival || controller.Phase == JourneyPhase.Departure || controller.Phase == JourneyPhase.Travel;
            bool introActive = false;
            // Any of these overlays makes the HUD beneath non-interactive, while the overlay
            // itself re-enables GUI as it draws.
            bool uiBlocked = controller.SettingsOpen || controller.WorkshopOpen || controller.TutorialVisible || recoveryReplacement || robotDetailsOpen || fuelEmergency || journeyEvent || fuelFailure;
            hoverHint = null;
            GUI.enabled = !uiBlocked && (menu || state.status == RunStatus.Playing);
            if (menu) { DrawMainMenu(); }
			else if (preparation) { GUI.enabled = !controller.SettingsOpen && !controller.TutorialVisible && !recoveryReplacement && !robotDetailsOpen; DrawPreparationHeader(state); }
            else if (!moving && !fuelEmergency && !journeyEvent && !fuelFailure && state.status == RunStatus.Playing) { DrawHeader(state); }
            // Configuration panels need a running game and the controller's permission to
            // configure.
            GUI.enabled = !uiBlocked && !introActive && state.status == RunStatus.Playing && controller.CanConfigure;
            // The crew, card and network panels exist only at a stop or during preparation; the
            // world notes only at a stop, and the passenger hint only in preparation when no modal
            // is open.
            if (controller.Phase == JourneyPhase.Stop || preparation)
            {
                if (!preparation) DrawWorldNotes(state);
                else if (!uiBlocked) DrawPassengerHint(state);
                if (!controller.WorkshopOpen)
                {
                    DrawRobotSelectors(state);
                    DrawRecoveryAccess(state);
                    // The network view shows the card dock and full bottom panel; otherwise a
                    // compact bar replaces both.
                    if (controller.NetworkVisible) { DrawCardHand(state); DrawBottom(state); }
                    else DrawCompactControls(state);
                }
            }
            else if (moving) { GUI.enabled = !uiBlocked; DrawJourney(state); }

            GUI.enabled = !uiBlocked;
            if (introActive) DrawIntro();
			else if (!menu && !fuelFailure && state.status != RunStatus.Playing) DrawResult(state);
			if (!introActive && !uiBlocked && !menu && state.status == RunStatus.Playing && !string.IsNullOrEmpty(hoverHint)) DrawTooltip();
			if (!introActive && !uiBlocked && controller.CanConfigure && state.status == RunStatus.Playing) DrawCardEarnedToast();
			if (controller.WorkshopOpen) { GUI.enabled = !controller.SettingsOpen && !controller.TutorialVisible && !recoveryReplacement && !robotDetailsOpen; DrawWorkshop(state); }
			if (recoveryReplacement && !controller.WorkshopOpen) { GUI.enabled = true; DrawRecoveryReplacement(state); }
            // Overlays below manage their own enabling from here on.
            GUI.enabled = true;

            // Modal order: emergency, event, tutorial, guide, robot details, settings. Settings
            // are drawn last so they cover everything.
            if (fuelEmergency && !controller.SettingsOpen) DrawFuelEmergency(state);
            if (journeyEvent && !controller.SettingsOpen) DrawJourneyEvent(state);
			if (controller.TutorialVisible && !controller.SettingsOpen) DrawTutorial();
            if (controller.TutorialGuideVisible && !controller.SettingsOpen && !recoveryReplacement && !robotDetailsOpen) DrawTutorialGuide();
			if (robotDetailsOpen && !controller.SettingsOpen) DrawRobotDetails();
			if (controller.SettingsOpen) DrawSettings();
			// Restores the caller's GUI state.
			GUI.enabled = previousEnabled; GUI.color = previousColor; GUI.matrix = previousMatrix;
        }

		/// <summary>
		/// Top bar during a stop: the fuel gauge against the departure cost, the passenger hull
		/// meter, the stop timer, pause, speed presets and menu. Hull below 35 and time below 30
		/// seconds turn red.
		/// </summary>
		private void DrawHeader(SimSnapshot state)
        {
            IRailSimulation simulation = controller.Simulation;
            Box(new Rect(0f, 0f, CanvasWidth, 72f), Ink);
            Box(new Rect(0f, 71f, CanvasWidth, 1f), Line);

            DrawFuelGauge(state, new Rect(24f, 9f, 276f, 55f), simulation.DepartureCost);

            Text(new Rect(332f, 15f, 230f, 24f), "ПАССАЖИРЫ  " + state.hull + "%", 16, Cream);
            Meter(new Rect(332f, 51f, 198f, 4f), (float)state.hull / Mathf.Max(1, simulation.Config.initialHull), state.hull < 35 ? Red : Cream);

            // Negative time shows as 00:00. For example, 125 s becomes 02:05.
            int minutes = Mathf.Max(0, state.timeLeft) / 60;
            int seconds = Mathf.Max(0, state.timeLeft) % 60;
            Text(new Rect(711f, 14f, 178f, 43f), minutes.ToString("00") + ":" + seconds.ToString("00"), 30, state.timeLeft < 30 ? Red : Cream, TextAnchor.MiddleCenter);

            if (Button(new Rect(1080f, 17f, 108f, 38f), controller.Paused ? "ПУСК" : "ПАУЗА", controller.Paused ? Amber : Raised, controller.Paused ? Ink : Cream, 14))
                controller.TogglePause();

            float[] speeds = {0.5f, 1f, 2f, 3f};
            string[] labels = {"×0,5", "×1", "×2", "×3"};
            for (int i = 0; i < speeds.Length; i++)
            {
                // Approximately avoids float equality when matching the current speed to a preset.
                bool selected = Mathf.Approximately(controller.Speed, speeds[i]);
                if (Button(new Rect(1200f + i * 66f, 17f, 58f, 38f), labels[i], selected ? Cream : Ink, selected ? Ink : Muted, 14)) controller.SetSpeed(speeds[i]);
            }
            if (Button(new Rect(1472f, 17f, 104f, 38f), "МЕНЮ", Raised, Cream, 13)) controller.ShowSettings(true);
        }

		/// <summary>
		/// Counts nests that are enabled, open and not permanently sealed. The badge is hidden when
		/// there are none.
		/// </summary>
		private void DrawWorldNotes(SimSnapshot state)
		{
			int openNests = 0;
			foreach (NestState nest in state.nests) if (nest.enabled && nest.open && !nest.sealedPermanently) openNests++;
			if (openNests == 0) return;
			Box(new Rect(1330f, 88f, 246f, 34f), Ink);
			Text(new Rect(1342f, 95f, 222f, 22f), "Открытые логова  " + openNests, 14, Cream, TextAnchor.MiddleRight);
		}

		/// <summary>
		/// Bottom panel with the selected robot card and its network, or the empty-crew message,
		/// plus the right-hand control column.
		/// </summary>
		private void DrawBottom(SimSnapshot state)
        {
            Box(new Rect(0f, 650f, CanvasWidth, 250f), Ink);
            Box(new Rect(0f, 650f, CanvasWidth, 1f), Line);

            if (HasCrew(state)) { DrawRobotCard(state); DrawNetwork(state); } else { DrawEmptyCrew(state); }
            DrawControls(state);
        }

		/// <summary>
		/// Row height in the roster. A robot with more than two presets needs 88 px for its switch;
		/// otherwise rows are 52 px when more than four robots exist and 80 px when four or fewer.
		/// </summary>
		private static float RosterRowHeight(RobotState robot, int count)
		{
			return robot.presets.Count > 2 ? 88f : count > 4 ? 52f : 80f;
		}

		/// <summary>
		/// Counts rows that fit from index first. Rows start at y 112 with 4 px gaps, end at
		/// RosterArea.yMax (480), and never exceed six. For example, with six or more robots at 52
		/// px, six rows end at 444, so all six fit.
		/// </summary>
		public static int RosterVisibleCount(SimSnapshot state, int first = 0)
		{
			float y = 112f;
			int count = 0;
			for (int index = first; index < state.robots.Count && count < 6; count++, index++)
			{
				float height = RosterRowHeight(state.robots[index], state.robots.Count);
				if (y + height > RosterArea.yMax) break;
				y += height + 4f;
			}
			return count;
		}

		/// <summary>
		/// Stacks heights of the rows from first up to index. index is expected to be at or after
		/// first, otherwise y stays at 112.
		/// </summary>
		public static Rect RobotSelectorRect(int index, SimSnapshot state, int first = 0)
		{
			float y = 112f; for (int i = first; i < index; i++) y += RosterRowHeight(state.robots[i], state.robots.Count) + 4f;
			return new Rect(16f, y, 252f, RosterRowHeight(state.robots[index], state.robots.Count));
		}

		/// <summary>
		/// Largest useful scroll offset. It walks back from the last robot, adding rows while they
		/// fit in the 368 px below the header and while there are fewer than six. The first row
		/// gets no gap. With eight 52 px robots, six rows use 52 + 5·56 = 332, so the result is 2.
		/// </summary>
		private static int MaximumRosterOffset(SimSnapshot state)
		{
			int first = state.robots.Count;
			float used = 0f;
			while (first > 0 && state.robots.Count - first < 6)
			{
				float height = RosterRowHeight(state.robots[first - 1], state.robots.Count) + (used > 0f ? 4f : 0f);
				if (used + height > RosterArea.yMax - 112f) break;
				used += height;
				first--;
			}
			return first;
		}

		/// <summary>
		/// Scrolls minimally so row index is visible: up when it is above the window, otherwise
		/// step by step down until it falls inside. The result is then clamped. Out-of-range
		/// indices, including -1, are ignored.
		/// </summary>
		private void RevealRosterRobot(SimSnapshot state, int index)
		{
			if (index < 0 || index >= state.robots.Count) return;
			if (index < rosterOffset) rosterOffset = index;
			while (index >= rosterOffset + RosterVisibleCount(state, rosterOffset) && rosterOffset < index) rosterOffset++;
			rosterOffset = Mathf.Clamp(rosterOffset, 0, MaximumRosterOffset(state));
		}

		/// <summary>
		/// Square portrait inside a row: 58 px, or 54 in dense rosters, limited to the row height
		/// minus 10.
		/// </summary>
		public static Rect RobotPortraitRect(Rect row, int count)
		{
			float size = Mathf.Min(row.height - 10f, count > 4 ? 54 : 58);
			return new Rect(row.x + 6f, row.y + 5f, size, size);
		}

		/// <summary>
		/// Name button from just right of the portrait to x + 196, leaving room for the preset
		/// switch at x + 204. Short rows use a tighter top offset and height.
		/// </summary>
		public static Rect RobotNameRect(Rect row, int count)
		{
			Rect portrait = RobotPortraitRect(row, count);
			float x = portrait.xMax + 8f;
			return new Rect(x, row.y + (row.height < 64f ? 3f : 7f), row.x + 196f - x, row.height < 64f ? 23f : 27f);
		}

		/// <summary>
		/// Every robot kind currently gets the same cream accent.
		/// </summary>
		private static Color RobotAccent(RobotKind kind) { return Cream; }

		/// <summary>
		/// Draws the roster column. A changed selection scrolls into view once, the wheel and arrow
		/// buttons scroll, and each visible row shows portrait, name, status, experience bar,
		/// return button and preset switch. Portrait and name both select through
		/// controller.SelectRobot.
		/// </summary>
		private void DrawRobotSelectors(SimSnapshot state)
        {
			bool dense = state.robots.Count > 4;
			if (state.selectedRobotIndex != observedRosterSelection) { observedRosterSelection = state.selectedRobotIndex; RevealRosterRobot(state, observedRosterSelection); }
			int maximumOffset = MaximumRosterOffset(state);
			rosterOffset = Mathf.Clamp(rosterOffset, 0, maximumOffset);
			if (GUI.enabled && RosterArea.Contains(VirtualMouse()) && Event.current.type == EventType.ScrollWheel)
			{ rosterOffset = Mathf.Clamp(rosterOffset + (Event.current.delta.y > 0f ? 1 : -1), 0, maximumOffset); Event.current.Use(); }
			Text(new Rect(20f, 88f, 155f, 22f), "ОТРЯД  /  " + state.robots.Count, 12, Muted);
			if (maximumOffset > 0)
			{
				if (Button(new Rect(194f, 84f, 34f, 26f), "↑", Ink, Cream, 15)) rosterOffset = Mathf.Max(0, rosterOffset - 1);
				if (Button(new Rect(234f, 84f, 34f, 26f), "↓", Ink, Cream, 15)) rosterOffset = Mathf.Min(maximumOffset, rosterOffset + 1);
			}
			int visibleCount = RosterVisibleCount(state, rosterOffset);
			for (int index = rosterOffset; index < Mathf.Min(state.robots.Count, rosterOffset + visibleCount); index++)
            {
                RobotState robot = state.robots[index];
				Rect rect = RobotSelectorRect(index, state, rosterOffset);
                bool selected = state.selectedRobotIndex == index, compactRow = rect.height < 64f;
				Rect portraitRect = RobotPortraitRect(rect, state.robots.Count);
				Rect nameRect = RobotNameRect(rect, state.robots.Count);
                Box(rect, selected ? Raised : Ink);
                Frame(rect, selected ? Cream : Line);
				DrawRobotPortrait(portraitRect, robot.kind, selected || (GUI.enabled && portraitRect.Contains(VirtualMouse())));
				if (GUI.Button(portraitRect, GUIContent.none, GUIStyle.none)) controller.SelectRobot(index);
				if (Button(nameRect, robot.displayName.ToUpperInvariant(), selected ? Raised : Ink, selected ? Cream : Muted, dense ? 13 : 15)) controller.SelectRobot(index);
				// Boarded and returning robots get fixed statuses; others show their current
				// action text.
				string status = robot.boarded ? "На борту" : robot.evacuating ? "Возвращается" : robot.action;
				BrainNode currentStatusNode = FindNode(robot.brain, robot.brain.activeNode);
				// Only the selected robot's status takes the colour of its active node's command.
				Color statusColor = robot.boarded ? Muted : robot.evacuating ? Amber : selected && currentStatusNode != null ? ActionColor(currentStatusNode.command) : Muted;
				bool couldWhistle = controller.Phase == JourneyPhase.Stop && !robot.boarded;
				// In a short row the status text narrows to leave room for the return button
				// beside it.
				float statusWidth = compactRow && couldWhistle ? rect.x + 130f - nameRect.x : nameRect.width;
				Text(new Rect(nameRect.x, rect.y + (compactRow ? 26f : 36f), statusWidth, 18f), status, compactRow ? 9 : 10, statusColor);
				if (rect.Contains(VirtualMouse())) hoverHint = robot.displayName + "\n" + status + "\n" + ExperienceHint(robot);
				DrawExperienceMeter(new Rect(rect.x + 11f, rect.yMax - 5f, 183f, 2f), robot);
				bool wasEnabled = GUI.enabled;
				// The return-to-train button is shown for any robot not on board at a stop, but
				// stays disabled while it is already returning.
				GUI.enabled = wasEnabled && controller.Phase == JourneyPhase.Stop && !robot.boarded && !robot.evacuating;
				if (couldWhistle && Button(compactRow ? new Rect(rect.x + 135f, rect.y + 27f, 60f, 19f) : new Rect(nameRect.x, rect.y + 56f, 105f, 19f), "В ПОЕЗД", selected ? Raised : Ink, Cream, compactRow ? 8 : 10)) controller.WhistleRobot(index);
				GUI.enabled = wasEnabled;
				DrawPresetSwitch(new Rect(rect.x + 204f, rect.y + 2f, 42f, rect.height - 4f), robot, index);
            }
        }

		/// <summary>
		/// Vertical preset buttons sharing the area height. The font follows button height, clamped
		/// to 8..18, or 8..13 with more than two presets. For example, two presets in 76 px give
		/// (76 − 8) / 2 = 34 px buttons and size min(31, 18) = 18. Buttons are disabled unless
		/// CanEditRobot allows it, and the caller's GUI.enabled is restored.
		/// </summary>
		private void DrawPresetSwitch(Rect area, RobotState robot, int robotIndex)
		{
			bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && CanEditRobot(robot);
			Color accent = RobotAccent(robot.kind); int count = robot.presets.Count;
			Box(area, Line); Box(new Rect(area.x + 1f, area.y + 1f, area.width - 2f, area.height - 2f), Ink);
			float height = (area.height - 8f) / Mathf.Max(1, count);
			for (int i = 0; i < count; i++)
			{
				bool selected = robot.activePreset == i; Rect rect = new Rect(area.x + 4f, area.y + 4f + i * height, area.width - 8f, height - 1f);
				if (Button(rect, PresetName(i), selected ? accent : Ink, selected ? Ink : Muted, Mathf.Clamp(Mathf.FloorToInt(height - 3f), 8, count > 2 ? 13 : 18))) controller.SelectRobotPreset(robotIndex, i);
				if (rect.Contains(VirtualMouse())) hoverHint = "Сборка " + (i + 1) + " · " + robot.displayName + ".\nВключает сохранённую расстановку морковок и команд. Новый маршрут начнётся со следующего такта.";
			}
			GUI.enabled = wasEnabled;
		}

		/// <summary>
		/// Bar shown when the network is hidden. Without crew it falls back to the full bottom
		/// panel. During preparation it offers the workshop and continue buttons and returns. At a
		/// stop it offers whistle and depart instead.
		/// </summary>
		private void DrawCompactControls(SimSnapshot state)
		{
            if (!HasCrew(state)) { DrawBottom(state); return; }
			Box(new Rect(0f, 830f, CanvasWidth, 70f), Ink);
			Box(new Rect(0f, 830f, CanvasWidth, 2f), Line);
			DrawRobotPortrait(new Rect(24f, 841f, 42f, 48f), state.robot.kind, true);
			Text(new Rect(80f, 844f, 162f, 23f), state.robot.displayName, 15, Cream);
            // Crawler and Cultivator carry no cargo, so they get no cells.
            if (state.robot.kind != RobotKind.Crawler && state.robot.kind != RobotKind.Cultivator) DrawCargoCells(new Rect(244f, 843f, 125f, 24f), state.robot, controller.Simulation.CargoCapacity);
			Text(new Rect(80f, 871f, 650f, 19f), "TAB — сеть · Пробел — пауза · F — вернуть выбранного", 13, Muted);
			Text(new Rect(385f, 846f, 536f, 29f), state.robot.action, 16, Mint);
			bool wasEnabled = GUI.enabled;
			if (controller.Phase == JourneyPhase.Preparation)
			{
				if (Button(new Rect(944f, 845f, 302f, 39f), "ПАССАЖИРСКИЙ ВАГОН", Raised, Cream, 14)) controller.OpenPassengerWorkshop();
				GUI.enabled = wasEnabled && controller.CanContinueJourney;
				if (Button(new Rect(1260f, 845f, 314f, 39f), "К СЛЕДУЮЩЕЙ ОСТАНОВКЕ", Amber, Ink, 14)) controller.ContinueJourney();
				GUI.enabled = wasEnabled;
				return;
			}
			GUI.enabled = wasEnabled && !state.robot.evacuating && !state.robot.boarded;
			if (Button(new Rect(944f, 845f, 302f, 39f), "СВИСТОК · " + state.robot.displayName.ToUpperInvariant(), Raised, Cream, 13)) controller.Whistle();
			GUI.enabled = wasEnabled && !state.departing;
			if (Button(new Rect(1260f, 845f, 314f, 39f), "ОТПРАВИТЬ ПОЕЗД", Amber, Ink, 16)) controller.Depart();
			GUI.enabled = wasEnabled;
		}

		/// <summary>
		/// Minimal header while the train moves: the phase title (the stop name on arrival), pause
		/// and menu.
		/// </summary>
		private void DrawJourney(SimSnapshot state)
        {
            string title = controller.Phase == JourneyPhase.Arrival ? state.stopName : controller.Phase == JourneyPhase.Departure ? "Поезд отправляется" : "В пути";
            Text(new Rect(500f, 25f, 600f, 28f), title, 19, Cream, TextAnchor.MiddleCenter);
            if (Button(new Rect(1320f, 23f, 122f, 34f), controller.Paused ? "ПУСК" : "ПАУЗА", controller.Paused ? Amber : Raised, controller.Paused ? Ink : Cream, 12))
                controller.TogglePause();
            if (Button(new Rect(1452f, 23f, 122f, 34f), "МЕНЮ", new Color(Ink.r, Ink.g, Ink.b, .65f), Muted, 12)) controller.ShowSettings(true);
        }

		/// <summary>
		/// Shows hoverHint once it has stayed the same for 0.35 s. Changed text, or a gap of more
		/// than 0.15 s since it was last requested, restarts the delay. The box is 420 px wide,
		/// grows with the text between 64 and 420 px, and sits above the cursor. It is clamped to
		/// the canvas: x between 12 and 1168 keeps its right edge at 1588.
		/// </summary>
		private void DrawTooltip()
		{
			if (tooltipHint != hoverHint || Time.unscaledTime - tooltipSeen > .15f) { tooltipHint = hoverHint; tooltipBegan = Time.unscaledTime; }
			tooltipSeen = Time.unscaledTime;
			if (Time.unscaledTime - tooltipBegan < .35f) return;
			Vector2 p = VirtualMouse(); float height = Mathf.Clamp(LabelStyle(14).CalcHeight(new GUIContent(hoverHint), 396f) + 26f, 64f, 420f);
			Rect tip = new Rect(Mathf.Clamp(p.x - 210f, 12f, 1168f), Mathf.Clamp(p.y - height - 14f, 98f, 890f - height), 420f, height);
			Box(tip, Ink); Box(new Rect(tip.x, tip.y, tip.width, 2f), Amber);
			Text(new Rect(tip.x + 12f, tip.y + 12f, tip.width - 24f, tip.height - 22f), hoverHint, 14, Cream);
		}

		/// <summary>
		/// A pending reward names its card through rewardCardId, an applied one through
		/// appliedRewardCardId. The search covers all snapshot cards, not just the hand, because
		/// placed carrots are no longer available.
		/// </summary>
		private CardState NodeCarrot(BrainNode node)
		{
			int id = node.desiredReward ? node.rewardCardId : node.appliedRewardCardId;
			return controller.Simulation.State.cards.Find(c => c.id == id);
		}

		/// <summary>
		/// Reward hover text. It explains whether the carrot is active, being added or being
		/// removed, and whether removal returns it (unused) or destroys it (already used).
		/// </summary>
		private string RewardTooltip(BrainNode node)
		{
			if (!node.reward && !node.desiredReward) return "Узел без морковки.\nКлик — назначить награду со следующего цикла.";
			CardState card = NodeCarrot(node); bool used = card != null && card.carrotUsed;
			string state = node.reward && node.desiredReward ? "Морковка действует. Клик — снять." : node.desiredReward ? "Добавится в следующем цикле. Клик — отменить." : "Снимется в следующем цикле. Можно назначить новую морковку.";
			string source = used ? "Уже сработала — при снятии исчезнет." : "Ещё не сработала — при снятии вернётся в руку.";
			return state + "\n" + source + "\nИзменения — между циклами. До снятия импульс ещё может пройти по ней.";
		}

		/// <summary>
		/// Left panel for the selected robot: portrait, details button, passive text, cargo or
		/// no-cargo note, experience and module slots.
		/// </summary>
		private void DrawRobotCard(SimSnapshot state)
		{
			RobotState robot = state.robot;
			Box(new Rect(16f, 668f, 252f, 214f), Panel);
			DrawRobotPortrait(new Rect(30f, 680f, 76f, 64f), robot.kind, true);
			Text(new Rect(119f, 682f, 135f, 27f), robot.displayName.ToUpperInvariant(), 17, Cream);
			DrawRobotDetailsButton(new Rect(119f, 715f, 135f, 23f), robot.kind);
			Text(new Rect(30f, 747f, 224f, 39f), RobotPassive(robot.kind), 11, Cream);
            if (robot.kind != RobotKind.Crawler && robot.kind != RobotKind.Cultivator) DrawCargoCells(new Rect(30f, 790f, 224f, 23f), robot, controller.Simulation.CargoCapacity);
			else Text(new Rect(30f, 790f, 224f, 23f), "Без грузового отсека", 11, Muted);
			DrawSelectedExperience(new Rect(30f, 816f, 224f, 19f), robot);
			DrawUpgradeSlots(state, new Rect(30f, 840f, 224f, 39f));
        }

		/// <summary>
		/// Draws the selected robot's network. All node centres are collected first because
		/// connection routing needs every node as an obstacle. Edge colour follows priority: active
		/// path, planned, remembered, edges touching an empty node, plain line. The moving pulse
		/// follows the previous → current edge. Nodes are drawn after edges so they cover the line
		/// ends. A returning or boarded robot outside preparation gets an opaque overlay over the
		/// network.
		/// </summary>
		private void DrawNetwork(SimSnapshot state)
        {
            BrainState brain = state.robot.brain;
            Box(new Rect(284f, 668f, 1016f, 214f), Panel);
			Text(new Rect(302f, 674f, 450f, 20f), "СБОРКА " + PresetName(state.robot.activePreset), 12, Cream);

			networkPositions.Clear();
			foreach (BrainNode source in brain.nodes) networkPositions[source.id] = NodeCenter(source);
			foreach (BrainNode node in brain.nodes)
			{
				foreach (int nextId in node.next)
				{
					BrainNode next = FindNode(brain, nextId);
					if (next == null) continue;
					Vector2 from = NodeCenter(node);
					Vector2 to = NodeCenter(next);
					Vector2 control = ConnectionControl(node.id, nextId, networkPositions, new Rect(308f, 702f, 920f, 165f), 32f);
					bool remembered = ContainsEdge(brain.rememberedPath, node.id, nextId);
					bool active = ContainsEdge(brain.currentPath, node.id, nextId);
					bool planned = ContainsEdge(brain.plannedPath, node.id, nextId);
					bool touchesEmpty = node.command == CommandKind.Empty || next.command == CommandKind.Empty;
					DrawConnection(from, control, to,
						active ? SignalGold : planned ? new Color(CommandBlue.r, CommandBlue.g, CommandBlue.b, .52f) : remembered ? new Color(Memory.r, Memory.g, Memory.b, .45f) : touchesEmpty ? new Color(Line.r, Line.g, Line.b, .8f) : Line,
						active ? 3f : planned || remembered ? 2f : 1.5f);
					if (node.id == previousNode && nextId == currentNode && !controller.Paused)
					{
						// Pulse duration in seconds is 0.4 × duration / speed, with speed taken as
						// at least 0.5. A normal robot at ×1 crosses in 0.4 s; a hauler with two
						// ticks per node at ×2 takes 0.4 s.
						float duration = state.robot.kind == RobotKind.Hauler ? Mathf.Max(1f, controller.Simulation.Config.haulerNodeTicks) : 1f;
						float progress = Mathf.Clamp01((Time.unscaledTime - nodeChangedAt) * Mathf.Max(.5f, controller.Speed) / (.4f * duration));
						Vector2 pulse = ConnectionPoint(from, control, to, progress);
						Disc(new Rect(pulse.x - 9f, pulse.y - 9f, 18f, 18f), new Color(SignalGold.r, SignalGold.g, SignalGold.b, .2f));
						Disc(new Rect(pulse.x - 5f, pulse.y - 5f, 10f, 10f), SignalGold);
						Disc(new Rect(pulse.x - 2f, pulse.y - 2f, 4f, 4f), Cream);
					}
				}
			}
            foreach (BrainNode node in brain.nodes)
                DrawNode(node, brain);

			if (state.robot.evacuating || state.robot.boarded) {
				if (controller.Phase != JourneyPhase.Preparation) {
					Box(new Rect(285f, 700f, 1014f, 180f), new Color(Ink.r, Ink.g, Ink.b, .97f));
					Vector2 start=new Vector2(416f,784f), end=new Vector2(1166f,784f);
					DrawLine(start,end,Amber,3f);
					DrawLine(end,end+new Vector2(-15f,-9f),Amber,3f);
					DrawLine(end,end+new Vector2(-15f,9f),Amber,3f);
					Disc(new Rect(start.x-18f,start.y-18f,36f,36f),Amber);
					Text(new Rect(416f,722f,750f,35f),state.robot.boarded?"АВТОМАТОН НА БОРТУ":"АВАРИЙНЫЙ ПРОТОКОЛ",27,Amber,TextAnchor.MiddleCenter);
					Text(new Rect(416f,826f,750f,27f),state.robot.boarded?"До следующей остановки сеть отдыхает.":"ПРЯМО К ПОЕЗДУ · привычка сохранена",18,Cream,TextAnchor.MiddleCenter);
				}
            }
        }

        /// <summary>
        /// Draws one node and handles its input. Size marks empty (15), regular (19) or fixed (23)
        /// nodes. Highlights mark applicable and active nodes. A pending command change shows a
        /// badge with the new command or a red slash for removal. Carrot markers show current,
        /// pending and used states. Nodes with a command and editable sockets get a hit area that
        /// calls controller.ClickNode, plus a remove button and right-click removal.
        /// </summary>
        private void DrawNode(BrainNode node, BrainState brain)
        {
            Vector2 center = NodeCenter(node);
            bool active = node.id == brain.activeNode;
            bool rewardChanging = node.reward != node.desiredReward;
            // Only editable sockets can have a pending command change; fixed and built-in nodes
            // ignore desiredCommand here.
            bool commandChanging = node.editableCommand && node.command != node.desiredCommand;
			bool emptyNode = node.command == CommandKind.Empty;
            bool applicable = CanApplySelectedCard(node);
            Color actionColor = ActionColor(commandChanging && node.desiredCommand != CommandKind.Empty ? node.desiredCommand : node.command);
            Color color = applicable ? SignalGold : active ? SignalGold : node.fixedCommand ? actionColor : node.editableCommand ? CommandBlue : Line;
            float radius = node.command == CommandKind.Empty ? 15f : node.fixedCommand ? 23f : 19f;
            if (applicable) Disc(new Rect(center.x - radius - 5f, center.y - radius - 5f, (radius + 5f) * 2f, (radius + 5f) * 2f), new Color(Mint.r, Mint.g, Mint.b, .22f));
            if (active) Disc(new Rect(center.x - radius - 6f, center.y - radius - 6f, (radius + 6f) * 2f, (radius + 6f) * 2f),
                new Color(SignalGold.r, SignalGold.g, SignalGold.b, .26f));
			if (emptyNode)
			{
				Box(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), Ink);
				DashedOutline(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color);
			}
			else { Disc(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color); Disc(new Rect(center.x - radius + 2f, center.y - radius + 2f, radius * 2f - 4f, radius * 2f - 4f), Color.Lerp(Ink, active ? SignalGold : actionColor, active ? .16f : .08f)); }
			// An empty socket that is about to receive a command previews that command in a faded
			// colour.
			CommandKind displayCommand = emptyNode && commandChanging ? node.desiredCommand : node.command;
			Color glyphColor = emptyNode && commandChanging ? new Color(actionColor.r, actionColor.g, actionColor.b, .65f) : active ? SignalGold : actionColor;
			DrawCommandSymbol(center, displayCommand, glyphColor, 1f);
			if (commandChanging)
			{
				if (node.desiredCommand == CommandKind.Empty) DrawLine(center + new Vector2(-13f,13f), center + new Vector2(13f,-13f), Red, 2f);
				else { Rect replacement = new Rect(center.x + 4f, center.y + radius - 7f, 24f, 22f); Box(replacement, Panel); Frame(replacement, CommandBlue); DrawCommandSymbol(replacement.center, node.desiredCommand, CommandBlue, .44f); }
			}
			// Nodes with a command, and the editable command slots, get a carrot, a hit area and a
			// remove button.
			if (node.command != CommandKind.Empty || node.editableCommand)
            {
				bool regularNode = !node.fixedCommand;
				// Fixed-command nodes are larger, so their carrot sits higher and further out.
				Rect carrotRect = regularNode ? new Rect(center.x + 18f, center.y - 27f, 23f, 28f) : new Rect(center.x + 19f, center.y - 39f, 29f, 35f);
                if (node.reward || node.desiredReward)
				{
					DrawCarrot(carrotRect, node.reward ? 1f : .42f);
					CardState card = NodeCarrot(node);
					// A small dot on the carrot marks one that has already fired and will be lost
					// if removed.
					if (card != null && card.carrotUsed) { Disc(new Rect(carrotRect.xMax - 5f, carrotRect.yMax - 6f, 8f, 8f), Ink); Disc(new Rect(carrotRect.xMax - 3f, carrotRect.yMax - 4f, 4f, 4f), CarrotOrange); }
					if (rewardChanging)
					{
						if (node.desiredReward) { DashedOutline(new Rect(carrotRect.x - 3f, carrotRect.y - 2f, carrotRect.width + 6f, carrotRect.height + 4f), Amber); Text(new Rect(carrotRect.xMax + 3f, carrotRect.y + 9f, 71f, 18f), "Добавится", 10, Amber); }
						else { DrawLine(new Vector2(carrotRect.x - 2f, carrotRect.y + 5f), new Vector2(carrotRect.xMax + 2f, carrotRect.yMax - 3f), Red, 3f); Text(new Rect(carrotRect.xMax + 3f, carrotRect.y + 9f, 71f, 18f), "Снимется", 10, Red); }
					}
				}
				if (node.fixedCommand) DrawFinalNodeLabel(node, brain, center, radius);
				bool wasEnabled = GUI.enabled, canInstall = wasEnabled && CanEditRobot(controller.Simulation.State.robot);
				// The hit area spans the node and its carrot marker, so clicks on the carrot also
				// reach ClickNode.
				Rect hitRect = new Rect(center.x - radius - 5f, Mathf.Min(center.y - radius - 5f, carrotRect.y), radius + 56f, regularNode ? 59f : 76f);
				bool hasCommand = node.editableCommand && node.desiredCommand != CommandKind.Empty;
				Rect removeRect = new Rect(center.x - radius - 11f, center.y - radius - 11f, 22f, 22f);
				if (hasCommand)
				{
					bool removeHover = removeRect.Contains(VirtualMouse());
					GUI.enabled = canInstall; Disc(removeRect, removeHover && canInstall ? Red : Raised);
					DrawLine(removeRect.center + new Vector2(-4f,-4f), removeRect.center + new Vector2(4f,4f), removeHover ? Ink : Cream, 2f);
					DrawLine(removeRect.center + new Vector2(-4f,4f), removeRect.center + new Vector2(4f,-4f), removeHover ? Ink : Cream, 2f);
					if (removeHover) hoverHint = "Снять команду в руку.\nСлот освободится в следующем цикле.\nМорковка останется на узле.";
					// Returning right after removal skips the node's hit button this frame, so one
					// click is not also taken as ClickNode.
					if (GUI.Button(removeRect, GUIContent.none, GUIStyle.none)) { controller.RemoveCommand(node.id); GUI.enabled = wasEnabled; return; }
				}
				// With a card selected, clicks only reach nodes where the card applies. With no
				// card, any editable robot's node can be clicked, for example to toggle a carrot.
				GUI.enabled = canInstall && (SelectedCard() == null || applicable);
				// Right-click removes the command only while one is set or pending, and consumes
				// the event.
				if (canInstall && hitRect.Contains(VirtualMouse())) { if (!hasCommand || !removeRect.Contains(VirtualMouse())) hoverHint = NodeTooltip(node); if (hasCommand && Event.current.type == EventType.MouseDown && Event.current.button == 1) { controller.RemoveCommand(node.id); Event.current.Use(); } }
				if (GUI.Button(hitRect, GUIContent.none, GUIStyle.none)) controller.ClickNode(node.id);
				GUI.enabled = wasEnabled;
			}
        }

        /// <summary>
        /// Right-hand column: preset switch, phase caption, whistle or workshop button, travel cost
        /// and depart or continue. During preparation a disabled continue button explains itself
        /// through ContinueJourneyReason on hover.
        /// </summary>
        private void DrawControls(SimSnapshot state)
        {
            Rect panel = new Rect(1316f, 668f, 268f, 214f);
            Box(panel, Panel);

			if (HasCrew(state)) DrawPresetSwitch(new Rect(1330f, 682f, 44f, 112f), state.robot, state.selectedRobotIndex);
			bool wasEnabled = GUI.enabled;
			if (controller.Phase == JourneyPhase.Preparation)
			{
				Text(new Rect(1388f, 684f, 180f, 45f), "ПОДГОТОВКА", 13, Muted);
				if (Button(new Rect(1388f, 742f, 180f, 42f), "ДЕЙСТВИЯ ВАГОНА", Raised, Cream, 12)) controller.OpenPassengerWorkshop();
				Text(new Rect(1330f, 802f, 238f, 22f), "Следующий перегон: " + controller.Simulation.TravelCost.ToString("0.#"), 12, Muted);
				GUI.enabled = wasEnabled && controller.CanContinueJourney;
				if (Button(new Rect(1330f, 834f, 238f, 38f), "ПРОДОЛЖИТЬ ПУТЬ", Amber, Ink, 14)) controller.ContinueJourney();
				GUI.enabled = wasEnabled;
				if (!controller.CanContinueJourney && panel.Contains(VirtualMouse())) hoverHint = controller.ContinueJourneyReason;
				return;
			}
			Text(new Rect(1388f, 684f, 180f, 43f), HasCrew(state) ? state.robot.boarded ? "НА БОРТУ" : state.robot.evacuating ? "ВОЗВРАЩАЕТСЯ" : "УПРАВЛЕНИЕ" : "НЕТ ОТРЯДА", 12, Muted);
            GUI.enabled = wasEnabled && HasCrew(state) && !state.robot.evacuating && !state.robot.boarded;
            if (Button(new Rect(1388f, 742f, 180f, 42f), "СВИСТОК  ·  F", Raised, Cream, 14)) controller.Whistle();
			GUI.enabled = wasEnabled;
			Text(new Rect(1330f, 802f, 238f, 22f), "Перегон: " + controller.Simulation.DepartureCost.ToString("0.#") + " жара · груз после посадки", 11, Muted);
            // Depart stays disabled once the train is already departing.
            GUI.enabled = wasEnabled && !state.departing;
            if (Button(new Rect(1330f, 834f, 238f, 38f), state.departing ? "ПОЕЗД УХОДИТ" : "ОТПРАВИТЬ ПОЕЗД", Amber, Ink, 14)) controller.Depart();
			GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Start-of-run overlay. Its instructions include the config's XP needed per card. The
        /// start button also unpauses the simulation.
        /// </summary>
        private void DrawIntro()
        {
            Box(new Rect(0f, 90f, CanvasWidth, 810f), new Color(0f, 0f, 0f, .6f));
            Rect panel = new Rect(380f, 145f, 840f, 492f);
            Box(panel, Panel);
            Box(new Rect(panel.x, panel.y, panel.width, 4f), Amber);
            Text(new Rect(412f, 175f, 776f, 43f), "ПОКА ПЕЧЬ ГОРИТ — МЫ ЖИВЫ", 30, Cream, TextAnchor.MiddleCenter);
            Text(new Rect(412f, 233f, 776f, 37f), "Работяга рубит и защищает. Шахтёр добывает уголь и закрывает логова.", 19, Cream, TextAnchor.MiddleCenter);
			Text(new Rect(412f, 290f, 776f, 128f),
                "1   Две сборки у каждого, четыре у Шарика. Настройте морковками и переключайте.\n2   Конечное действие задаёт цель движения. Салатовая линия показывает план цикла.\n3   Общая рука: три морковки на старте. Каждые " + controller.Simulation.Config.xpPerCard + " XP — новая карта.\n4   Дерево = 1 жар, уголь = 3. Для отхода нужно 10. Перегон стоит 10.\n5   F — свисток выбранному. Отправление отзывает всех; груз зачтётся при посадке.",
                16, Muted);
            Text(new Rect(412f, 435f, 776f, 55f), "Камера: WASD / стрелки или перетаскивание ПКМ / СКМ.\nКолесо — масштаб · Q/E — поворот · C — сброс · TAB — сеть.", 16, Cream, TextAnchor.MiddleCenter);
            Text(new Rect(412f, 510f, 776f, 27f), "Сначала поезд прибудет на станцию, затем начнётся вылазка.", 15, Amber, TextAnchor.MiddleCenter);
            if (Button(new Rect(566f, 563f, 468f, 48f), "НАЧАТЬ ПУТЕШЕСТВИЕ", Amber, Ink, 21)) { introDismissed = true; if (controller.Paused) controller.TogglePause(); }
        }

        /// <summary>
        /// Both win and loss use DrawJourneyResult.
        /// </summary>
        private void DrawResult(SimSnapshot state)
        {
			DrawJourneyResult(state);
        }

		/// <summary>
		/// Restarts through the controller and re-arms the intro.
		/// </summary>
		private void Restart() { controller.Restart(); introDismissed = false; }

		/// <summary>
		/// Creates at most one style per font size. Padding is removed and word wrap enabled; rich
		/// text is off so text is drawn literally.
		/// </summary>
		private GUIStyle LabelStyle(int size)
		{
			GUIStyle style;
			if (!labelStyles.TryGetValue(size, out style))
			{
				style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, wordWrap = true, richText = false, padding = new RectOffset(0,0,0,0) };
				labelStyles.Add(size, style);
			}
			return style;
		}

		/// <summary>
		/// Mutates the shared cached style just before drawing. This is safe because GUI.Label uses
		/// it immediately. Null text draws as empty.
		/// </summary>
		private void Text(Rect rect, string value, int size, Color color, TextAnchor alignment = TextAnchor.UpperLeft)
        {
			GUIStyle style = LabelStyle(size); style.alignment = alignment; style.normal.textColor = color;
			GUI.Label(rect, value ?? "", style);
        }

        /// <summary>
        /// Draws a flat button: the background is painted with Box, and the skin's own backgrounds
        /// are cleared so they do not show. When disabled, the text fades to 45% alpha and the fill
        /// mixes 65% toward the panel grey. On hover the fill lightens by 12% and gets a frame. It
        /// returns GUI.Button's click result, which Unity reports only while GUI.enabled is true.
        /// </summary>
        private bool Button(Rect rect, string value, Color background, Color foreground, int size = 16)
        {
            if (buttonStyle == null)
            {
                buttonStyle = new GUIStyle(GUI.skin.button) { font = font, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(3,3,1,1), wordWrap = false }; }
            buttonStyle.fontSize = size;
            buttonStyle.normal.background = buttonStyle.hover.background = buttonStyle.active.background = buttonStyle.focused.background = null;
			Color foregroundColor = GUI.enabled ? foreground : new Color(foreground.r, foreground.g, foreground.b, .45f);
			buttonStyle.normal.textColor = buttonStyle.hover.textColor = buttonStyle.active.textColor = buttonStyle.focused.textColor = foregroundColor;
            Vector2 mouse = VirtualMouse();
			Color resolved = GUI.enabled ? background : Color.Lerp(background, Panel, .65f);
			if (GUI.enabled && rect.Contains(mouse)) resolved = Color.Lerp(resolved, Cream, .12f);
            Box(rect, resolved);
            if (GUI.enabled && rect.Contains(mouse)) Frame(rect, Color.Lerp(Line, Cream, .55f));
            return GUI.Button(rect, value, buttonStyle);
        }

        /// <summary>
        /// One-pixel outline drawn inside the rect's edges.
        /// </summary>
        private static void Frame(Rect rect, Color color)
		{
			Box(new Rect(rect.x, rect.y, rect.width, 1f), color);
			Box(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), color);
			Box(new Rect(rect.x, rect.y, 1f, rect.height), color);
			Box(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), color);
		}

		/// <summary>
		/// Solid rectangle, drawn by tinting Unity's white texture with the colour and then
		/// restoring GUI.color.
		/// </summary>
		private static void Box(Rect rect, Color color)
		{
			Color previous = GUI.color;
			GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = previous;
		}
		/// <summary>
		/// Filled circle from the generated anti-aliased texture, tinted by the colour.
		/// </summary>
		private void Disc(Rect rect, Color color) { Color p=GUI.color; GUI.color=color; GUI.DrawTexture(rect,circle); GUI.color=p; }

		/// <summary>
		/// Uses the authored carrot sprite with a faint halo and an orange underline when the art
		/// palette has one. Otherwise, or when that sprite cannot be drawn, it uses the generated
		/// carrot texture. Opacity scales every layer.
		/// </summary>
		private void DrawCarrot(Rect rect, float opacity)
		{
			ArtPalette art = controller != null ? controller.art : null;
			if (art && art.carrot)
			{
				Rect halo = new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f);
				Box(halo, new Color(CarrotOrange.r, CarrotOrange.g, CarrotOrange.b, 0.11f * opacity));
				Box(new Rect(halo.x, halo.yMax-2f, halo.width, 2f), new Color(CarrotOrange.r, CarrotOrange.g, CarrotOrange.b, 0.85f * opacity));
				if (DrawAuthoredSprite(rect, art.carrot, opacity)) return;
			}
			Color p=GUI.color; GUI.color=new Color(1f,1f,1f,opacity); GUI.DrawTexture(rect,carrot); GUI.color=p;
		}
		/// <summary>
		/// Converts Input.mousePosition (origin bottom-left, pixels) to canvas units with origin
		/// top-left. On 1920×1080 the point (960, 270) becomes (800, 675). Max(1, …) avoids
		/// dividing by zero.
		/// </summary>
		private static Vector2 VirtualMouse()
		{ return new Vector2(Input.mousePosition.x/Mathf.Max(1, Screen.width)*CanvasWidth, (Screen.height-Input.mousePosition.y)/Mathf.Max(1, Screen.height)*CanvasHeight); }
		/// <summary>
		/// Dashed border: 4 px dashes every 8 px along each edge, with the last dash cut at the
		/// corner.
		/// </summary>
		private static void DashedOutline(Rect rect, Color color)
		{
			for (float x=rect.x; x<rect.xMax; x+=8f) { Box(new Rect(x,rect.y,Mathf.Min(4f,rect.xMax-x),1f),color); Box(new Rect(x,rect.yMax-1f,Mathf.Min(4f,rect.xMax-x),1f),color); }
			for (float y=rect.y; y<rect.yMax; y+=8f) { Box(new Rect(rect.x,y,1f,Mathf.Min(4f,rect.yMax-y)),color); Box(new Rect(rect.xMax-1f,y,1f,Mathf.Min(4f,rect.yMax-y)),color); }
		}

        /// <summary>
        /// Horizontal bar filled to ratio, clamped to 0..1, over a raised background.
        /// </summary>
        private static void Meter(Rect rect, float ratio, Color color)
        {
            Box(rect, Raised);
            Box(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(ratio), rect.height), color);
        }

        /// <summary>
        /// Draws a line of the given thickness as a rotated box. The rotation is composed with the
        /// current GUI matrix so canvas scaling still applies. The box runs from a for the
        /// segment's length and is centred vertically on the line.
        /// </summary>
        private static void DrawLine(Vector2 a, Vector2 b, Color color, float width)
        {
			Matrix4x4 previous = GUI.matrix;
			Vector2 d = b - a;
			GUI.matrix = previous * Matrix4x4.TRS(new Vector3(a.x, a.y, 0f), Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
			Box(new Rect(0f, -width * .5f, d.magnitude, width), color);
			GUI.matrix = previous;
        }

		/// <summary>
		/// Screen position of a network node. Authored layouts map normalised positions into the
		/// panel. Otherwise columns spread across x 345..1090 (column 2 of 4 gives 717.5), and rows
		/// in a column centre on y 760. Spacing is 146 with three or more nodes in the column, 86
		/// for two Miner nodes, and 112 otherwise. Rows 0..2 at spacing 146 land at 687, 760 and
		/// 833.
		/// </summary>
		private Vector2 NodeCenter(BrainNode node)
        {
			// Saved layouts use normalized coordinates.
			if (node.authoredLayout) return new Vector2(Mathf.Lerp(326f, 1210f, node.layoutPosition.x), Mathf.Lerp(712f, 836f, node.layoutPosition.y));
            RobotState robot = controller.Simulation.State.robot;
            BrainState brain = robot.brain;
            // Starting at 1 avoids dividing by zero when every node is in column 0.
            int lastColumn = 1;
            int first = node.row, last = node.row, occupants = 0;
            foreach (BrainNode other in brain.nodes)
            {
                lastColumn = Mathf.Max(lastColumn, other.column);
                if (other.column != node.column) continue;
                first = Mathf.Min(first, other.row);
                last = Mathf.Max(last, other.row);
                occupants++;
            }
            float x = Mathf.Lerp(345f, 1090f, (float)node.column / lastColumn);
			float spacing = occupants >= 3 ? 146f : robot.kind == RobotKind.Miner ? 86f : 112f;
			float y = last == first ? 760f : 760f - spacing * .5f + spacing * (node.row - first) / (last - first);
            return new Vector2(x, y);
        }

		/// <summary>
		/// Tests whether a path contains the edge from → to. A from of 0 stands for the entry and
		/// matches the path's first element.
		/// </summary>
		private static bool ContainsEdge(List<int> route, int from, int to)
		{
			if (from == 0 && route.Count > 0 && route[0] == to) return true;
			for (int i = 1; i < route.Count; i++) if (route[i - 1] == from && route[i] == to) return true;
			return false;
		}

		/// <summary>
		/// Linear search by id; returns null when the id is not in the network.
		/// </summary>
		private static BrainNode FindNode(BrainState brain, int id)
		{
			for (int i = 0; i < brain.nodes.Count; i++) if (brain.nodes[i].id == id) return brain.nodes[i];
			return null;
		}

		/// <summary>
		/// Display names for target kinds; unknown kinds give the "not chosen" text.
		/// </summary>
		private static string TargetLabel(TargetKind kind)
        {
            switch (kind)
            {
				case TargetKind.Tree: return "ресурс";
				case TargetKind.Furnace: return "печь";
				case TargetKind.Enemy: return "враг";
				case TargetKind.Nest: return "логово";
				case TargetKind.TrainRear: return "хвост поезда";
				case TargetKind.ChargeLane: return "линия тарана";
				case TargetKind.Planting: return "место посадки";
				case TargetKind.Carrot: return "морковь";
                default: return "не выбрана";
            }
        }

        /// <summary>
        /// Human-readable node labels. Any unlisted command is shown as the entry label.
        /// </summary>
        private static string NodeLabel(CommandKind kind)
        {
            switch (kind)
            {
				case CommandKind.WorkTarget: return "Ресурс / печь";
				case CommandKind.EnemyTarget: return "Ближайший враг";
				case CommandKind.Move: return "Один шаг";
				case CommandKind.Work: return "Рубить / сдать";
				case CommandKind.Melee: return "Ближний удар";
				case CommandKind.Empty: return "Слот команды";
				case CommandKind.Ranged: return "Выстрел";
				case CommandKind.Dash: return "Рывок: два шага";
				case CommandKind.Sweep: return "Круговой удар";
				case CommandKind.SealNest: return "Закрыть логово";
				case CommandKind.PushTrain: return "Толкнуть поезд";
				case CommandKind.Charge: return "Таран";
				case CommandKind.BreakRock: return "Разбить скалу";
				case CommandKind.TrainHeadStep: return "Шаг к голове поезда";
				case CommandKind.TrainTailStep: return "Шаг к хвосту поезда";
				case CommandKind.CrawlerShot: return "Залп ползуна";
				case CommandKind.PlantCarrot: return "Посадить морковь";
				case CommandKind.PlantTree: return "Посадить дерево";
				case CommandKind.Contemplate: return "Созерцание";
				case CommandKind.AimNorth: return "Направление: север";
				case CommandKind.AimEast: return "Направление: восток";
				case CommandKind.AimSouth: return "Направление: юг";
				case CommandKind.AimWest: return "Направление: запад";
				case CommandKind.Roll: return "Катиться";
				case CommandKind.RollContinue: return "Продолжить катиться";
				case CommandKind.RollReturn: return "Вернуться к печи";
                default: return "Вход";
            }
        }

        /// <summary>
        /// Single-character fallback glyphs for commands DrawCommandSymbol has no drawing for.
        /// </summary>
        private static string NodeGlyph(CommandKind kind)
        {
            switch (kind)
            {
				case CommandKind.WorkTarget: return "Л";
				case CommandKind.EnemyTarget: return "В";
				case CommandKind.Move: return "→";
				case CommandKind.Work: return "Т";
				case CommandKind.Melee: return "Х";
				case CommandKind.SealNest: return "◆";
				default: return "•";
            }
        }

        /// <summary>
        /// 64×64 white disc. Alpha is 32 minus the pixel centre's distance from the middle,
        /// clamped, so the rim fades over about one pixel. Apply with makeNoLongerReadable frees
        /// the CPU copy.
        /// </summary>
        private static Texture2D MakeCircle()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "HUD circle", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(32f, 32f));
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(32f - distance));
                }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }

		/// <summary>
		/// Rasterises a 64×88 carrot from a 32×44 shape, with 2×2 samples per pixel. The design y
		/// axis runs from the top of the image, hence the 88 − y flip. The leaves are three
		/// triangles; the root is a triangle with a half-ellipse top. Where both overlap, the root
		/// colour wins. The right half is darker and two grooves add texture. Alpha is the share of
		/// samples hit, in steps of 0.25.
		/// </summary>
		private static Texture2D MakeCarrot()
		{
			Texture2D texture = new Texture2D(64, 88, TextureFormat.RGBA32, false) { name = "HUD carrot", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
			Color[] pixels = new Color[64 * 88];
			for (int y = 0; y < 88; y++)
			{
				for (int x = 0; x < 64; x++)
				{
					Color sum = Color.clear;
					int hits = 0;
					for (int sy = 0; sy < 2; sy++)
						for (int sx = 0; sx < 2; sx++)
						{
							Vector2 p = new Vector2((x + .25f + sx * .5f) * .5f, (88 - y - .25f - sy * .5f) * .5f);
							bool stem = InTriangle(p, new Vector2(15f,16f), new Vector2(5f,3f), new Vector2(10f,1f)) || InTriangle(p, new Vector2(17f,16f), new Vector2(13f,0f), new Vector2(20f,0f)) || InTriangle(p, new Vector2(18f,16f), new Vector2(27f,1f), new Vector2(30f,6f));
							bool carrot = InTriangle(p, new Vector2(8f,14f), new Vector2(24f,14f), new Vector2(16f,42f)) || (p.y <= 14f && (p.x - 16f) * (p.x - 16f) / 64f + (p.y - 14f) * (p.y - 14f) / 9f <= 1f);
							if (!stem && !carrot) continue;
							Color color = stem ? LeafGreen : CarrotOrange;
							if (carrot)
							{
								color = p.x < 15f ? CarrotOrange : new Color(.88f, .36f, .10f);
								if ((p.y > 19f && p.y < 21f && p.x < 16f) || (p.y > 26f && p.y < 28f && p.x > 16f)) color = new Color(.65f, .24f, .065f);
							}
							sum += color;
							hits++;
						}
					if (hits > 0) { sum /= hits; sum.a = hits * .25f; pixels[y * 64 + x] = sum; }
				}
			}
			texture.SetPixels(pixels);
			texture.Apply(false, true);
			return texture;
		}

		/// <summary>
		/// Point-in-triangle test using the three edge cross-product signs. Either winding is
		/// accepted, and points on an edge count as inside.
		/// </summary>
		private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			float s1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y), s2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y), s3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
			return (s1 >= 0f && s2 >= 0f && s3 >= 0f) || (s1 <= 0f && s2 <= 0f && s3 <= 0f);
		}

		/// <summary>
		/// Rebases experience tracking to the snapshot's robots and clears all highlights.
		/// </summary>
		private void ResetExperienceView(SimSnapshot state)
		{
			observedExperience.Clear();
			experienceRewardUntil.Clear();
			for (int i = 0; i < state.robots.Count; i++) observedExperience[state.robots[i].id] = state.robots[i].experience;
		}

		/// <summary>
		/// Flags a robot when its experience crosses a card threshold. With 5 XP per card, going
		/// from 4 to 6 changes 4/5 = 0 to 6/5 = 1. It starts a 3.5 s highlight and the toast. A
		/// robot seen for the first time is only recorded.
		/// </summary>
		private void UpdateExperienceView(SimSnapshot state)
		{
			int cardXp = Mathf.Max(1, controller.Simulation.Config.xpPerCard);
			for (int i = 0; i < state.robots.Count; i++)
			{
				RobotState robot = state.robots[i];
				if (observedExperience.TryGetValue(robot.id, out int previous) && robot.experience / cardXp > previous / cardXp)
				{
					experienceRewardUntil[robot.id] = Time.unscaledTime + 3.5f;
					cardToast = robot.displayName + " · НОВАЯ КАРТА";
					cardToastUntil = Time.unscaledTime + 3.5f;
				}
				observedExperience[robot.id] = robot.experience;
			}
		}

		private bool ExperienceRewardVisible(RobotState robot)
		{
			return experienceRewardUntil.TryGetValue(robot.id, out float until) && Time.unscaledTime < until;
		}

		/// <summary>
		/// Learning rate in the hint is 1 per cycle plus 1 per installed LearningModule.
		/// </summary>
		private string ExperienceHint(RobotState robot)
		{
			int cardXp = Mathf.Max(1, controller.Simulation.Config.xpPerCard);
			int learning = 1 + robot.upgrades.FindAll(u => u == UpgradeKind.LearningModule).Count;
			return "Опыт: " + (robot.experience % cardXp) + " / " + cardXp + " до новой карты.\n+" + learning + " за цикл и +1 за посещение морковки. Карта поступит в общую руку.";
		}

		/// <summary>
		/// Progress toward the next card is experience modulo XP per card. During the reward
		/// highlight the bar shows full in gold.
		/// </summary>
		private void DrawExperienceMeter(Rect bar, RobotState robot)
		{
			int cardXp = Mathf.Max(1, controller.Simulation.Config.xpPerCard);
			bool rewarded = ExperienceRewardVisible(robot);
			Meter(bar, rewarded ? 1f : (float)(robot.experience % cardXp) / cardXp, rewarded ? SignalGold : ModuleViolet);
		}

		private void DrawSelectedExperience(Rect area, RobotState robot)
		{
			int cardXp = Mathf.Max(1, controller.Simulation.Config.xpPerCard);
			bool rewarded = ExperienceRewardVisible(robot);
			Text(new Rect(area.x, area.y, area.width, 16f), rewarded ? "+ КАРТА В РУКУ" : "ОПЫТ  " + (robot.experience % cardXp) + " / " + cardXp, 10, rewarded ? SignalGold : Muted);
			DrawExperienceMeter(new Rect(area.x, area.yMax - 3f, area.width, 3f), robot);
			if (area.Contains(VirtualMouse())) hoverHint = ExperienceHint(robot);
		}

		/// <summary>
		/// Shows max(capacity, cargo) cells, capped at 8 with a "+N" note for the rest. Filled
		/// cells come first, and coal takes the last cargoCoal of them: cargo 4 with one coal gives
		/// wood in cells 0–2 and coal in cell 3. Filled cells past capacity get an amber frame.
		/// Cell size is the area height or the share of the width, whichever is smaller.
		/// </summary>
		private void DrawCargoCells(Rect area, RobotState robot, int capacity)
		{
			int cells = Mathf.Max(capacity, robot.cargo), visibleCells = Mathf.Min(8, Mathf.Max(1, cells));
			float spacing = 4f, size = Mathf.Min(area.height, (area.width - (visibleCells - 1) * spacing) / visibleCells);
			for (int i = 0; i < visibleCells; i++)
			{
				Rect cell = new Rect(area.x + i * (size + spacing), area.y, size, size); bool full = i < robot.cargo; bool coal = full && i >= Mathf.Max(0, robot.cargo - robot.cargoCoal);
				Box(cell, full ? Raised : Ink); bool overflow = i >= capacity && full;
				Frame(cell, overflow ? Amber : full ? Muted : Line);
				if (full) DrawCargoIcon(cell.center, coal, Cream, size / 30f);
				if (cell.Contains(VirtualMouse())) hoverHint = full ? (coal ? "Уголь · " + controller.Simulation.Config.coalHeat : "Дерево · " + controller.Simulation.Config.woodHeat) + " жара. " + (overflow ? "Сверх вместимости; сохранится до разгрузки." : "Груз будет учтён после посадки в поезд.") : "Свободная ячейка рюкзака";
			}
			if (cells > visibleCells) Text(new Rect(area.x + area.width - 35f, area.y + area.height + 1f, 35f, 16f), "+" + (cells - visibleCells), 9, Muted, TextAnchor.MiddleRight);
		}
		/// <summary>
		/// Coal is drawn as stacked boxes; wood as two logs with a dark grain line.
		/// </summary>
		private static void DrawCargoIcon(Vector2 center, bool coal, Color color, float scale)
		{
			if (coal) { Box(new Rect(center.x-7f*scale, center.y-4f*scale, 15f*scale, 10f*scale), color); Box(new Rect(center.x-4f*scale, center.y-7f*scale, 9f*scale, 4f*scale), color); DrawLine(center+new Vector2(-3f,-2f)*scale, center+new Vector2(4f,3f)*scale, Ink, 1.5f); }
			else { DrawLine(center+new Vector2(-7f,6f)*scale, center+new Vector2(6f,-7f)*scale, color, 5f*scale); DrawLine(center+new Vector2(-2f,8f)*scale, center+new Vector2(9f,-3f)*scale, color, 4f*scale); DrawLine(center+new Vector2(-5f,4f)*scale, center+new Vector2(4f,-5f)*scale, Ink, 1f*scale); }
		}

		/// <summary>
		/// Labels the passenger wagon in the world. The world view's screen point is converted to
		/// canvas coordinates the same way as VirtualMouse. The label is clamped into the world
		/// area, joined by a line, and framed with a pulsing amber outline. It opens the workshop.
		/// </summary>
		private void DrawPassengerHint(SimSnapshot state)
		{
			if (world == null || !controller.CanOpenPassengerWorkshop) return;
			Vector2 screen = world.PassengerHintScreenPoint; screen = new Vector2(screen.x * CanvasWidth / Screen.width, (Screen.height - screen.y) * CanvasHeight / Screen.height);
			Rect rect = new Rect(Mathf.Clamp(screen.x - 136f, 296f, 1302f), Mathf.Clamp(screen.y - 66f, 118f, 444f), 272f, 36f);
			DrawLine(new Vector2(rect.center.x, rect.yMax + 4f), screen + Vector2.up * -6f, Line, 2f); Disc(new Rect(screen.x - 3f, screen.y - 3f, 6f, 6f), Amber); Frame(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), new Color(Amber.r, Amber.g, Amber.b, .55f + Mathf.Sin(Time.unscaledTime * 2f) * .15f));
			if (Button(rect, "ДЕЙСТВИЯ ВАГОНА · " + controller.Simulation.WagonActionsRemaining, Raised, Amber, 13)) controller.OpenPassengerWorkshop();
		}

		/// <summary>
		/// Read-only network drawing for the workshop. It uses the robot's actual brain when given,
		/// otherwise a cached standard brain for the kind. Layout follows NodeCenter's columns, but
		/// rows spread over the whole 712..836 band and a lone row sits at 774. Carrots are shown
		/// only for an actual brain; hover gives the node label.
		/// </summary>
		private void DrawStandardBrainPreview(RobotKind kind, BrainState actual = null)
		{
			BrainState preview = actual;
			if (preview == null && !previewBrains.TryGetValue(kind, out preview)) { preview = RailSimulation.PreviewBrain(kind); previewBrains[kind] = preview; }
			Dictionary<int, Vector2> centers = new Dictionary<int, Vector2>();
			int last = 1; foreach (BrainNode node in preview.nodes) last = Mathf.Max(last, node.column);
			foreach (BrainNode node in preview.nodes)
			{
				if (node.authoredLayout) { centers[node.id] = new Vector2(Mathf.Lerp(326f, 1210f, node.layoutPosition.x), Mathf.Lerp(712f, 836f, node.layoutPosition.y)); continue; }
				int first = node.row, bottom = node.row; foreach (BrainNode other in preview.nodes) if (node.column == other.column) { first = Mathf.Min(first, other.row); bottom = Mathf.Max(bottom, other.row); }
				centers[node.id] = new Vector2(Mathf.Lerp(326f, 1210f, node.column / (float)last), bottom == first ? 774f : Mathf.Lerp(712f, 836f, (node.row - first) / (float)(bottom - first)));
			}
			Rect area = new Rect(284f, 695f, 1016f, 187f);
			foreach (BrainNode node in preview.nodes)
			foreach (int nextId in node.next) if (centers.ContainsKey(nextId)) DrawConnection(centers[node.id], ConnectionControl(node.id, nextId, centers, area, 26f), centers[nextId], Line, 2f);
			foreach (BrainNode node in preview.nodes)
			{
				Vector2 center = centers[node.id]; float radius = node.command == CommandKind.Empty ? 15f : node.fixedCommand ? 23f : 19f; Rect rect = new Rect(center.x-radius, center.y-radius, radius*2f, radius*2f);
				Color accent = node.fixedCommand ? ActionColor(node.command) : node.editableCommand ? CommandBlue : Muted;
				if (node.command == CommandKind.Empty) { Box(rect, Ink); DashedOutline(rect, accent); }
				else { Disc(rect, accent); Disc(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f,rect.height-4f), Ink); }
				DrawCommandSymbol(center, node.command, ActionColor(node.command), 1f);
				if (actual != null && node.desiredReward) DrawCarrot(new Rect(center.x + 18f,center.y - 28f, 20f, 28f), 1f);
				if (node.fixedCommand) DrawFinalNodeLabel(node, preview, center, radius);
				if (rect.Contains(VirtualMouse())) hoverHint = NodeLabel(node.command) + (node.command == CommandKind.Empty ? ". Можно установить карту команды; пустой узел занимает такт." : "") + (node.fixedCommand ? ". Постоянное действие модели." : "");
			}
		}

		/// <summary>
		/// Caption for a fixed-command node. The layout counts as crowded with three or more fixed
		/// nodes, or when two authored fixed nodes are less than 78 px apart vertically (0.5 in
		/// normalised y × 124 gives 62). Crowded nodes right of x 1130 get a short label beside
		/// them; all others get the caption under the node.
		/// </summary>
		private void DrawFinalNodeLabel(BrainNode node, BrainState brain, Vector2 center, float radius)
		{
			Color labelColor = node.id == brain.activeNode && !controller.WorkshopOpen ? SignalGold : ActionColor(node.command);
			int count = 0; float minimumGap = float.MaxValue; 
			foreach (BrainNode other in brain.nodes) if (other.fixedCommand) { count++; if (other.id != node.id && other.authoredLayout && node.authoredLayout) minimumGap = Mathf.Min(minimumGap, Mathf.Abs(other.layoutPosition.y - node.layoutPosition.y) * 124f); }
			if (count >= 3 || minimumGap < 78f) { if (center.x > 1130f) { float x = center.x + radius + 6f; string alignedLabel = node.command == CommandKind.Contemplate ? "Созерцать" : node.command == CommandKind.RollContinue ? "Дальше" : node.command == CommandKind.RollReturn ? "К печи" : FinalNodeCaption(node); Text(new Rect(x, center.y-23f, Mathf.Max(40f, 1297f-x), 46f), alignedLabel, 10, labelColor, TextAnchor.MiddleLeft); return; } }
			Text(new Rect(center.x - 79f, center.y + radius + 3f, 158f, 20f), FinalNodeCaption(node), 11, labelColor, TextAnchor.MiddleCenter);
		}

        /// <summary>
        /// Modal shown when fuel falls short. It lists up to four robots at a time, scrollable, for
        /// the player to pick one to burn. The pick defaults to the first robot when none is chosen
        /// or the chosen one is lost. The forecast compares fuel plus salvage heat with the travel
        /// cost minus the burned robot's own cost. For example, 6 + 4 = 10 against 12 − 2 = 10 is
        /// enough. Burning and declining go through the controller.
        /// </summary>
        private void DrawFuelEmergency(SimSnapshot state)
        {
            IRailSimulation simulation = controller.Simulation;
            Box(new Rect(0f, 0f, CanvasWidth, CanvasHeight), new Color(0f, 0f, 0f, .7f));
            Rect panel = new Rect(400f, 116f, 800f, 668f);
            Box(panel, Panel);
            Frame(panel, Line);
            Box(new Rect(panel.x, panel.y, panel.width, 3f), Amber);
            Text(new Rect(432f, 146f, 736f, 38f), "НЕ ХВАТАЕТ ТОПЛИВА", 28, Cream, TextAnchor.MiddleCenter);
			Text(new Rect(432f, 195f, 736f, 31f), "Спасённый запас " + state.TotalFuel.ToString("0.#") + " / " + simulation.TravelCost.ToString("0.#") + " жара", 22, Amber, TextAnchor.MiddleCenter);
            Text(new Rect(448f, 245f, 704f, 55f), "Груз всех успевших уже учтён. Сжигание даст +" + simulation.Config.salvageHeat + " жара. Работяга не расходует топливо: его потеря не уменьшит цену перегона.", 15, Cream, TextAnchor.MiddleCenter);
            RobotState selected = state.robots.Find(r => r.id == burnRobotId && !r.lost);
            if (selected == null && state.robots.Count > 0) { selected = state.robots[0]; burnRobotId = selected.id; }
			// Re-clamped every frame because the roster can shrink after a burn.
			burnListStart = Mathf.Clamp(burnListStart, 0, Mathf.Max(0, state.robots.Count - 4));
			Rect emergencyRoster = new Rect(432f, 318f, 736f, 236f);
			if (emergencyRoster.Contains(VirtualMouse()) && Event.current.type == EventType.ScrollWheel)
			{
				burnListStart = Mathf.Clamp(burnListStart + (Event.current.delta.y > 0f ? 1 : -1), 0, Mathf.Max(0, state.robots.Count - 4));
				Event.current.Use();
			}
            for (int row = 0; row < 4; row++)
			{
				int index = burnListStart + row;
				if (index >= state.robots.Count) break;
				RobotState robot = state.robots[index];
				Rect rect = new Rect(432f, 318f + row * 58f, 736f, 51f);
                bool chosen = robot.id == burnRobotId;
                Box(rect, chosen ? Raised : Ink);
                Frame(rect, chosen ? Cream : Line);
                DrawRobotPortrait(new Rect(rect.x + 5f, rect.y + 4f, 43f, 43f), robot.kind, chosen);
                Text(new Rect(rect.x + 62f, rect.y + 8f, 298f, 32f), robot.displayName + " · №" + (robot.id + 1), 17, Cream, TextAnchor.MiddleLeft);
                Text(new Rect(rect.x + 365f, rect.y + 9f, 352f, 31f), RobotRole(robot.kind), 12, Muted, TextAnchor.MiddleRight);
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                {
                    burnRobotId = robot.id;
                    selected = robot;
                }
            }
			if (state.robots.Count > 4)
			{
				if (Button(new Rect(432f, 559f, 42f, 26f), "↑", Raised, Cream, 15)) burnListStart = Mathf.Max(0, burnListStart - 1);
				Text(new Rect(486f, 560f, 628f, 24f), (burnListStart + 1) + "–" + Mathf.Min(burnListStart + 4, state.robots.Count) + " из " + state.robots.Count, 11, Muted, TextAnchor.MiddleCenter);
				if (Button(new Rect(1126f, 559f, 42f, 26f), "↓", Raised, Cream, 15)) burnListStart = Mathf.Min(state.robots.Count - 4, burnListStart + 1);
			}
            float after = state.TotalFuel + simulation.Config.salvageHeat;
            float need = Mathf.Max(0f, simulation.TravelCost - (selected == null ? 0f : simulation.RobotTravelCost(selected.kind)));
            string blocked = "На борту нет автоматонов";
            // CanBurnRobot supplies the reason text. The initial value is shown only when no robot
            // exists at all.
            bool canBurn = selected != null && simulation.CanBurnRobot(selected.id, out blocked);
            Text(new Rect(432f, 598f, 736f, 28f), selected == null ? blocked : "После сжигания: " + after.ToString("0.#") + " / " + need.ToString("0.#") + " жара" + (after >= need ? " — хватит на перегон" : " — потребуется ещё топливо"), 15, Cream, TextAnchor.MiddleCenter);
            Text(new Rect(432f, 637f, 736f, 36f), canBurn ? (state.robots.Count == 1 ? "Это последний автоматон. Для следующей остановки потребуется аварийный комплект или новая сборка." : "Автоматон, модули и использованная морковь пропадут. Команды и свежая морковь вернутся в руку.") : blocked, 12, Muted, TextAnchor.MiddleCenter);
			bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && canBurn;
			if (Button(new Rect(432f, 696f, 354f, 49f), "СЖЕЧЬ · +" + simulation.Config.salvageHeat + " ЖАРА", Amber, Ink, 16)) controller.BurnRobotForFuel(burnRobotId);
			GUI.enabled = wasEnabled;
            if (Button(new Rect(814f, 696f, 354f, 49f), "ЗАВЕРШИТЬ ПУТЬ", Raised, Cream, 15)) controller.DeclineFuelEmergency();
        }

        /// <summary>
        /// Modal offering an extra passenger car. It shows the per-leg heat surcharge and, when
        /// attaching is allowed, the new travel cost; otherwise the simulation's reason. The answer
        /// goes to ResolveJourneyEvent.
        /// </summary>
        private void DrawJourneyEvent(SimSnapshot state)
        {
            IRailSimulation simulation = controller.Simulation;
            Box(new Rect(0f, 0f, CanvasWidth, CanvasHeight), new Color(0f, 0f, 0f, 0.54f));
            Rect panel=new Rect(430f,142f,740f,548f); Box(panel,Panel); Frame(panel,Line); DrawConductorPortrait(new Rect(466f,170f,104f,115f));
            Text(new Rect(592f,176f,542f,25f),"КОНДУКТОР",13,Amber); Text(new Rect(592f,225f,542f,46f),"ЕЩЁ ОДИН ВАГОН",29,Cream);
            Text(new Rect(476f,294f,648f,87f),"Погоди… там люди! Можем подцепить их вагон. Они помогут с ремонтом и сборкой, но топлива уйдёт больше. Решай.",20,Cream,TextAnchor.MiddleCenter);
            Text(new Rect(476f,400f,648f,32f),"+1 действие пассажиров на каждом перегоне",18,Cream,TextAnchor.MiddleCenter);
            Text(new Rect(476f,447f,648f,37f),"+" + simulation.Config.extraPassengerTravelHeatCost.ToString("0.#") + " жара к каждому следующему перегону",18,Amber,TextAnchor.MiddleCenter);
            string blocked; bool canAttach = simulation.CanAttachPassengerCar(out blocked);
            Text(new Rect(476f,502f,648f,42f),canAttach?"Новый расход: " + (simulation.TravelCost + simulation.Config.extraPassengerTravelHeatCost).ToString("0.#") + " жара. Текущий перегон уже оплачен.":blocked,13,Muted,TextAnchor.MiddleCenter);
            bool wasEnabled=GUI.enabled; GUI.enabled=wasEnabled&&canAttach;
            if (Button(new Rect(466f,588f,320f,48f),"ПРИЦЕПИТЬ ВАГОН",Amber,Ink,16)) controller.ResolveJourneyEvent(true);
            GUI.enabled=wasEnabled;
            if (Button(new Rect(814f,588f,320f,48f),"ПРОЕХАТЬ МИМО",Raised,Cream,16)) controller.ResolveJourneyEvent(false);
            // The accept button's frame pulses between amber and cream to mark it as the main
            // choice.
            float pulse=.75f+.25f*Mathf.Sin(Time.unscaledTime*3f);Frame(new Rect(462f,584f,328f,56f),Color.Lerp(Amber,Cream,pulse));Frame(new Rect(810f,584f,328f,56f),Cream);
        }

        /// <summary>
        /// End-of-run overlay. It fades in over 1.25 s with SmoothStep, restarting whenever a
        /// different snapshot object is shown. Buttons stay disabled until the fade passes 95%. A
        /// lost tutorial offers retrying the stop or returning to preparation; other cases offer a
        /// new run. Both offer the main menu.
        /// </summary>
        private void DrawJourneyResult(SimSnapshot state)
        {
            if (!ReferenceEquals(resultState, state)) { resultState = state; resultBegan = Time.unscaledTime; }
            float fade = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - resultBegan) / 1.25f);
			Color outerColor = GUI.color;
            // Multiplies the caller's alpha so every element below fades together.
            GUI.color = new Color(outerColor.r, outerColor.g, outerColor.b, outerColor.a * fade);
            bool won = state.status == RunStatus.Won;
            Box(new Rect(0f, 0f, CanvasWidth, CanvasHeight), new Color(0f, 0f, 0f, .75f));
            Text(new Rect(420f, 219f, 760f, 66f), won ? (controller.IsTutorial ? "ОБУЧЕНИЕ ПРОЙДЕНО" : "МАРШРУТ ПРОЙДЕН") : "КОНЕЦ ПУТЕШЕСТВИЯ", 36, Cream, TextAnchor.MiddleCenter);
            Text(new Rect(490f, 318f, 620f, 84f), won ? (controller.IsTutorial ? "Пять остановок позади. Вы довели состав через тьму." : "Последняя стоянка позади. Состав пережил этот маршрут.") : state.resultReason, 20, Muted, TextAnchor.MiddleCenter);
            Text(new Rect(490f, 421f, 620f, 31f), "Стоянка " + (state.stopIndex + 1) + "   ·   Получено карт: " + state.cardsEarned, 15, Muted, TextAnchor.MiddleCenter);
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && fade > .95f;
            if (controller.IsTutorial && !won)
            {
                if (Button(new Rect(590f, 499f, 420f, 48f), "ПОВТОРИТЬ СТОЯНКУ", Amber, Ink, 16)) controller.RetryStop();
                GUI.enabled = wasEnabled && fade > .95f && controller.CanRetryPreparation;
                if (Button(new Rect(590f, 563f, 420f, 43f), "ВЕРНУТЬСЯ К ПОДГОТОВКЕ", Raised, Cream, 13)) controller.RetryPreparation();
                GUI.enabled = wasEnabled && fade > .95f;
            }
            else if (Button(new Rect(590f, 499f, 420f, 48f), controller.IsTutorial ? "НАЧАТЬ СЛУЧАЙНЫЙ МАРШРУТ" : "НОВОЕ ПУТЕШЕСТВИЕ", Amber, Ink, 16)) controller.StartRoguelike();
            if (Button(new Rect(590f, 651f, 420f, 43f), "В ГЛАВНОЕ МЕНЮ", Raised, Muted, 13)) controller.ReturnToMenu();
            GUI.enabled = wasEnabled; GUI.color = outerColor;
        }

		/// <summary>
		/// Picks the control point of a quadratic curve between two nodes. The straight midpoint is
		/// used unless another node lies within clearance of the segment's interior. Otherwise it
		/// tries six perpendicular offsets, alternating sides: ±2.4, ±3.6 and ±4.8 × clearance.
		/// Each candidate is sampled at 23 points. The first that clears every node and stays
		/// inside bounds wins; failing that, the one with the best closest-node distance minus 10 ×
		/// bounds overflow.
		/// </summary>
		private static Vector2 ConnectionControl(int fromId, int toId, Dictionary<int, Vector2> positions, Rect bounds, float clearance)
		{
			Vector2 from = positions[fromId], to = positions[toId], baseMid = (from + to) * .5f, direction = to - from;
			// Nodes closer than 1 px have no usable direction, so no routing is attempted.
			if (direction.sqrMagnitude < 1f) return baseMid;
			bool crosses = false;
			foreach (var obstacle in positions)
			{
				if (obstacle.Key == fromId || obstacle.Key == toId) continue;
				float t = Vector2.Dot(obstacle.Value - from, direction) / direction.sqrMagnitude;
				if (t > 0f && t < 1f && Vector2.Distance(obstacle.Value, from + direction * t) < clearance) { crosses = true; break; }
			}
			if (!crosses) return baseMid;
			Vector2 normal = new Vector2(-direction.y, direction.x).normalized, best = baseMid; float bestScore = float.NegativeInfinity;
			for (int i = 0; i < 6; i++)
			{
				float offset = clearance * (2.4f + (i / 2) * 1.2f) * (i % 2 == 0 ? 1f : -1f);
				Vector2 candidate = baseMid + normal * offset;
				float minimumObstacleDistance = float.PositiveInfinity, overflow = 0f;
				for (int step = 1; step < 24; step++)
				{
					Vector2 point = ConnectionPoint(from, candidate, to, step / 24f);
					float x = Mathf.Max(bounds.xMin - point.x, point.x - bounds.xMax), y = Mathf.Max(bounds.yMin - point.y, point.y - bounds.yMax);
					overflow = Mathf.Max(overflow, Mathf.Max(x, y));
					foreach (var obstacle in positions)
						if (obstacle.Key != fromId && obstacle.Key != toId) minimumObstacleDistance = Mathf.Min(minimumObstacleDistance, Vector2.Distance(point, obstacle.Value));
				}
				if (minimumObstacleDistance >= clearance && overflow <= 0f) return candidate;
				float score = minimumObstacleDistance - overflow * 10f;
				if (score > bestScore) { best = candidate; bestScore = score; }
			}
			return best;
		}

		/// <summary>
		/// Quadratic Bezier at t. At t = 0.5 the curve lies halfway between the chord midpoint and
		/// the control point.
		/// </summary>
		private static Vector2 ConnectionPoint(Vector2 from, Vector2 control, Vector2 to, float t)
		{
			float inverse = 1f - t;
			return inverse * inverse * from + 2f * inverse * t * control + t * t * to;
		}

        /// <summary>
        /// Draws at least 2 px wide. A control point at the midpoint means a straight line;
        /// anything else is drawn as 24 straight segments.
        /// </summary>
        private static void DrawConnection(Vector2 from, Vector2 control, Vector2 to, Color color, float width)
        {
			width = Mathf.Max(2f, width);
			if ((control - (from + to) * .5f).sqrMagnitude < .01f) { DrawLine(from, to, color, width); return; }
			Vector2 previous = from;
			for (int step = 1; step <= 24; step++)
			{
				Vector2 point = ConnectionPoint(from, control, to, step / 24f);
				DrawLine(previous, point, color, width);
				previous = point;
			}
		}
		public bool RobotDetailsOpen { get { return robotDetailsOpen; } }
		/// <summary>
		/// True while a HUD modal or event phase is up, for code that must ignore world clicks
		/// during these.
		/// </summary>
		public bool BlockingWorldInput { get { return recoveryReplacement || robotDetailsOpen || (controller != null && (controller.Phase == JourneyPhase.FuelEmergency || controller.Phase == JourneyPhase.JourneyEvent || controller.Phase == JourneyPhase.FuelFailure)); } }
		public static Rect RecoveryButtonRect { get { return new Rect(16f,492f,252f,38f); } }
		/// <summary>
		/// Crew exists only with a valid selected robot (id ≥ 0) and a non-empty roster.
		/// </summary>
		private static bool HasCrew(SimSnapshot state) { return state.robot != null && state.robot.id >= 0 && state.robots.Count > 0; }

		/// <summary>
		/// Roman numerals for the first four presets, plain numbers after that.
		/// </summary>
		private static string PresetName(int index) { switch(index) { case 0: return "I"; case 1: return "II"; case 2: return "III"; case 3: return "IV"; default: return (index + 1).ToString(); } }
		/// <summary>
		/// Short captions for final actions; any other command uses the node's own label.
		/// </summary>
		private static string FinalNodeCaption(BrainNode node) { switch(node.command) { case CommandKind.PlantCarrot: return "Посадить морковь"; case CommandKind.PlantTree: return "Посадить дерево"; case CommandKind.Contemplate: return "Созерцание"; case CommandKind.CrawlerShot: return "Выстрел"; case CommandKind.Roll: return "Катиться"; case CommandKind.RollContinue: return "Продолжить"; case CommandKind.RollReturn: return "Вернуться к печи"; default: return node.label; } }

		/// <summary>
		/// Display names per robot kind; unlisted kinds count as Worker.
		/// </summary>
		private static string RobotName(RobotKind kind)
		{
			switch (kind)
			{
				case RobotKind.Miner: return "Шахтёр";
				case RobotKind.Hauler: return "Тягач";
				case RobotKind.Crawler: return "Ползун";
				case RobotKind.Cultivator: return "Созерцатель";
				case RobotKind.Roller: return "Шарик";
				default: return "Работяга";
			}
		}

		/// <summary>
		/// One-line role summary per kind, shown in lists and detail headers.
		/// </summary>
		private static string RobotRole(RobotKind kind)
		{
			switch (kind)
			{
				case RobotKind.Miner: return "Уголь · логова · скалы";
				case RobotKind.Hauler: return "Поезд · таран";
				case RobotKind.Crawler: return "Стрелок на составе";
				case RobotKind.Cultivator: return "Растения · опыт";
				case RobotKind.Roller: return "Разгон · сбор по пути";
				default: return "Дерево · ближний бой";
			}
		}
		/// <summary>
		/// Detailed action descriptions with current config values (experience, distances, ranges,
		/// growth times) filled in, so the text follows tuning.
		/// </summary>
		private string RobotActions(RobotKind kind)
		{
			GameConfig c = controller.Simulation.Config;
			switch (kind)
			{
				case RobotKind.Miner:
					return "Уголь / печь — добывает уголь; полный рюкзак несёт к печи. Когда уголь кончится, сдаёт и неполный груз.\nЗавалить логово — закрывает его навсегда, новые враги оттуда не выйдут.\nРазбить скалу — освобождает клетку и получает +" + c.rockExperience + " опыта.";
				case RobotKind.Hauler:
					return "Толкнуть поезд — подходит к задней сцепке и сдвигает состав на одну клетку. Это не оплачивает перегон.\nТаран — выходит на прямую и проносится до " + c.haulerChargeDistance + " клеток, уничтожает врагов и скалы, собирает дерево и уголь. Поезд, союзники и логова перекрывают таран.\nПри полном рюкзаке или отсутствии цели несёт груз к печи. Лишний ресурс не давит.";
				case RobotKind.Crawler:
					return "Шаги к голове и хвосту — перемещается вдоль состава, проходит сквозь союзников.\nВыстрел — поражает ближайшего врага в радиусе " + c.crawlerShotRange + " клеток. Можно держать у уязвимого вагона.\nПри посадке сначала занимает крыши; платформа остаётся добытчикам. Топливо не добывает.";
				case RobotKind.Cultivator:
					return "Посадить морковь — урожай через " + c.carrotGrowTicks + " тактов. Его подбирает проходящий автоматон, карты идут в общую руку.\nПосадить дерево — тратит " + c.treePlantHeat + " жара прямо на месте, дерево вырастает за " + c.treeGrowTicks + " тактов.\nСозерцание — рядом с морковью даёт " + c.contemplationExperience + " опыта и ещё по " + c.contemplationPerCarrot + " за соседнюю морковь, максимум за " + c.contemplationNeighbourCap + ". Сам урожай не собирает.";
				case RobotKind.Roller:
					return "Выбранное направление сохраняется: катится по прямой, давит врагов, скалы и логова, собирает дерево и уголь. Поезд, союзник и край карты его остановят.\nПолный рюкзак не меняет направление: лишняя добыча теряется.\nВернуться к печи — отдельное конечное действие. Возврат продолжается до разгрузки; новый курс задавай после неё.";
				default:
					return "Дерево / печь — рубит деревья; полный рюкзак несёт к печи. Если деревьев больше нет, сдаёт и неполный груз.\nБлижний бой — подходит к выбранному врагу и бьёт на соседней клетке, в том числе по диагонали.\nГнёзда команд позволяют добавить движение, выстрел или другое действие между основными.";
			}
		}

		/// <summary>
		/// One-line passive trait per kind, also filled from config.
		/// </summary>
		private string RobotPassive(RobotKind kind)
		{
			switch (kind)
			{
				case RobotKind.Miner: return "За разрушенную скалу +" + controller.Simulation.Config.rockExperience + " опыта. Логова закрывает навсегда.";
				case RobotKind.Hauler: return "Едет на задней сцепке. Один узел за " + controller.Simulation.Config.haulerNodeTicks + " такта.";
				case RobotKind.Crawler: return "Сначала занимает крыши. Проходит сквозь союзников. Без добычи.";
				case RobotKind.Cultivator: return "Урожай ×" + controller.Simulation.Config.cultivatedYield + ". Морковь собирают другие автоматоны.";
				case RobotKind.Roller: return "Четыре сборки. Давит скалы и логова. Лишняя добыча теряется.";
				default: return "Лёгкий: +0 жара к расходу. Много гнёзд для команд.";
			}
		}
		/// <summary>
		/// Opens the details modal for this kind and adds a hover hint naming it.
		/// </summary>
		private void DrawRobotDetailsButton(Rect area, RobotKind kind)
		{
			if (Button(area,"ОБ АВТОМАТОНЕ  ›",Raised,Cream,10)) { robotDetailsKind=kind; robotDetailsOpen=true; }
			if (area.Contains(VirtualMouse())) hoverHint="Действия и особенность: "+RobotName(kind);
		}
		/// <summary>
		/// Info modal over the world area, showing portrait, role, actions and passive for
		/// robotDetailsKind. At a stop it notes that time is stopped.
		/// </summary>
		private void DrawRobotDetails()
		{
			Box(new Rect(0,76,CanvasWidth,574),new Color(0,0,0,.78f));
			Rect panel=new Rect(216,104,1168,420); Box(panel,Panel); Frame(panel,Line); Box(new Rect(panel.x,panel.y,panel.width,3),ModuleViolet);
			DrawRobotPortrait(new Rect(244,128,164,196),robotDetailsKind,true);
			Text(new Rect(440,126,696,34),RobotName(robotDetailsKind).ToUpperInvariant(),25,Cream);
			Text(new Rect(440,167,654,23),RobotRole(robotDetailsKind),15,ModuleViolet);
			if (controller.Phase==JourneyPhase.Stop) Text(new Rect(1094,168,250,20),"Время остановлено",11,Muted,TextAnchor.MiddleRight);
			Text(new Rect(440,209,904,218),RobotActions(robotDetailsKind),18,Cream);
			Box(new Rect(440,441,904,1),Line);
			Text(new Rect(440,459,904,46),"ОСОБЕННОСТЬ · "+RobotPassive(robotDetailsKind),16,Cream);
			if (Button(new Rect(1182,125,162,36),"ЗАКРЫТЬ",Raised,Cream,12)) robotDetailsOpen=false;
		}

		/// <summary>
		/// Standard brains per kind, built once by RailSimulation.PreviewBrain and shared by both
		/// preview drawers.
		/// </summary>
		private readonly Dictionary<RobotKind, BrainState> previewBrains = new Dictionary<RobotKind, BrainState>();
		/// <summary>
		/// Workshop page: -1 is the action tiles; 0 build, 1 repair, 2 salvage, 3 fuel capacity,
		/// matching the titles array.
		/// </summary>
		private int workshopTab = -1;
		private static readonly RobotKind[] WorkshopRoles = {RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller};
		private int salvageRobotId = -1;

		/// <summary>
		/// Bottom workshop panel. The first draw after opening picks the start page and defaults:
		/// the tutorial's first Miner jumps straight to the build page, the build kind starts at
		/// the first offer, and salvage starts at the selected robot. Closing clears
		/// workshopWasOpen and returns before any page is drawn. The workshop draws its own tooltip
		/// because OnGUI skips the normal one while it is open.
		/// </summary>
		private void DrawWorkshop(SimSnapshot state)
		{
			bool createsFirstMiner = controller.IsTutorial && state.stopIndex == 0 && !state.firstMinerBuilt;
			if (!workshopWasOpen)
			{
				workshopTab = createsFirstMiner ? 0 : -1;
				if (createsFirstMiner) workshopKind = RobotKind.Miner; else if (controller.Simulation.ConstructionOffers.Count > 0) workshopKind = controller.Simulation.ConstructionOffers[0];
				salvageRobotId = HasCrew(state) ? state.robot.id : -1; salvageListStart = 0;
			}
			workshopWasOpen = true;
			Box(new Rect(0f, 508f, CanvasWidth, 392f), Ink);
			Box(new Rect(0f, 508f, CanvasWidth, 2f), Line);
			string[] titles = {"СОЗДАТЬ АВТОМАТОНА", "ПОЧИНИТЬ ВАГОНЫ", "РАЗОБРАТЬ АВТОМАТОНА", "РАСШИРИТЬ ПЕЧЬ"};
			if (workshopTab >= 0) {
				if (Button(new Rect(24,520,132,32),"‹ ДЕЙСТВИЯ",Raised,Cream,12)) workshopTab = -1;
				if (workshopTab >= 0) Text(new Rect(178,522,610,29),titles[workshopTab],19,Cream);
			} else Text(new Rect(32,520,756,32),"ДЕЙСТВИЯ ПАССАЖИРСКОГО ВАГОНА",21,Cream);
			Text(new Rect(1050f, 523f, 350f, 25f), "Действий осталось  " + controller.Simulation.WagonActionsRemaining + " / " + Mathf.Max(1, state.passengerCars), 14, Cream, TextAnchor.MiddleRight);
			if (Button(new Rect(1422f, 520f, 154f, 32f), "ЗАКРЫТЬ", Raised, Cream, 12)) { controller.ClosePassengerWorkshop(); workshopWasOpen = false; return; }
			if (workshopTab == 0) DrawWorkshopAssembly(state);
			else if (workshopTab == 1) DrawWorkshopRepair(state);
			else if (workshopTab == 2) DrawWorkshopSalvage(state);
			else if (workshopTab == 3) DrawWorkshopFuelCapacity(state);
			else DrawWorkshopActions(state);
			if (!string.IsNullOrEmpty(hoverHint)) DrawTooltip();
		}
		/// <summary>
		/// Four action tiles with their outcomes and costs. Repair shows the smaller of the repair
		/// amount and the missing hull. Screen order is build, repair, fuel capacity, salvage, so
		/// tab indexes 3 and 2 appear swapped.
		/// </summary>
		private void DrawWorkshopActions(SimSnapshot state)
		{
			IRailSimulation simulation = controller.Simulation;
			GameConfig config = simulation.Config;
			bool createsFirstMiner = controller.IsTutorial && state.stopIndex == 0 && !state.firstMinerBuilt;
			DrawWorkshopActionTile(new Rect(32f,596f,372f,244f),0,"СОЗДАТЬ",createsFirstMiner?"Шахтёр из комплекта":"Выбрать модель автоматона",createsFirstMiner?"Бесплатно · 1 действие":config.robotCost+" жара · 1 действие",ModuleViolet);
			DrawWorkshopActionTile(new Rect(420f,596f,372f,244f),1,"ПОЧИНИТЬ","+"+Mathf.Min(config.repairAmount,config.initialHull-state.hull)+"% прочности",config.repairCost+" жара · 1 действие",LeafGreen);
			DrawWorkshopActionTile(new Rect(808f,596f,372f,244f),3,"РАСШИРИТЬ ПЕЧЬ",simulation.FuelCapacity.ToString("0.#")+" → "+(simulation.FuelCapacity+config.fuelCapacityUpgradeAmount).ToString("0.#")+" вместимости",config.fuelCapacityUpgradeCost+" жара · 1 действие",Amber);
			DrawWorkshopActionTile(new Rect(1196f,596f,372f,244f),2,"РАЗОБРАТЬ","+"+config.salvageHeat+" жара за автоматона","Без расхода действия",Muted);
		}
		/// <summary>
		/// Clickable tile: highlighted on hover, click switches workshopTab to tab.
		/// </summary>
		private void DrawWorkshopActionTile(Rect area,int tab,string title,string result,string price,Color accent)
		{
			bool hover=area.Contains(VirtualMouse()); Box(area,hover?Raised:Panel); Frame(area,hover?accent:Line); Box(new Rect(area.x,area.y,area.width,3),accent);
			Text(new Rect(area.x+24,area.y+25,area.width-48,36),title,22,Cream); Text(new Rect(area.x+24,area.y+84,area.width-48,45),result,19,accent); Text(new Rect(area.x+24,area.y+143,area.width-48,24),price,14,Muted); Text(new Rect(area.x+24,area.y+194,area.width-48,27),"ВЫБРАТЬ  →",14,hover?accent:Cream);
			if (GUI.Button(area,GUIContent.none,GUIStyle.none)) workshopTab=tab;
		}
		/// <summary>
		/// Build page: up to three offered kinds, or only the Miner kit in the tutorial's first
		/// build. workshopKind is forced back to a valid offer. Three cards start at 800 − 3·336 /
		/// 2 + 7 = 303. The right column shows cost, the added travel cost, and fuel left or the
		/// blocking reason. A successful BuildRobot returns to the tiles.
		/// </summary>
		private void DrawWorkshopAssembly(SimSnapshot state)
		{
			GameConfig config=controller.Simulation.Config;
			List<RobotKind> offers=controller.Simulation.ConstructionOffers; bool createsFirstMiner=controller.IsTutorial&&state.stopIndex==0&&!state.firstMinerBuilt; int roleCount=createsFirstMiner?1:Mathf.Min(3,offers.Count);
			if (createsFirstMiner) workshopKind=RobotKind.Miner; else if (roleCount>0&&!offers.Contains(workshopKind)) workshopKind=offers[0];
			float width=322f,start=800f-roleCount*(width+14f)*.5f+7f;
			for(int column=0;column<roleCount;column++){ RobotKind kind=createsFirstMiner?RobotKind.Miner:offers[column]; Rect area=new Rect(start+column*(width+14f),556f,width,104f); bool selected=kind==workshopKind;
				if (DrawWorkshopRobotChoice(area,kind,RobotName(kind),selected)) workshopKind=kind; }
			if (roleCount==0) Text(new Rect(302,565f,995,50),"Нет доступных чертежей на этом перегоне",18,Muted,TextAnchor.MiddleCenter);
			DrawWorkshopModel(workshopKind);
			bool fromKit=createsFirstMiner&&workshopKind==RobotKind.Miner; string blocked; bool canBuild=roleCount>0&&controller.Simulation.CanBuildRobot(workshopKind,out blocked); controller.Simulation.CanBuildRobot(workshopKind,out blocked);
			Text(new Rect(1332f,686f,236f,28f),fromKit?"ГОТОВЫЙ КОМПЛЕКТ":config.robotCost.ToString("0.#")+" ЖАРА",20,Cream);
			float extra=controller.Simulation.RobotTravelCost(workshopKind); Text(new Rect(1332f,727f,236f,43f),(extra>0f?"+"+extra.ToString("0.#")+" жара к расходу":"Без дополнительного расхода")+"\nСледующий перегон: "+(controller.Simulation.TravelCost+extra).ToString("0.#"),12,Muted);
			Text(new Rect(1332f,780f,236f,42f),canBuild?"После сборки: "+(state.TotalFuel-(fromKit?0f:config.robotCost)).ToString("0.#")+" жара":blocked,12,Muted);
			bool wasEnabled=GUI.enabled; GUI.enabled=wasEnabled&&canBuild;
			if (Button(new Rect(1332f,835f,236f,36f),fromKit?"СОБРАТЬ ИЗ КОМПЛЕКТА":"СОЗДАТЬ АВТОМАТОНА",Amber,Ink,12)&&controller.BuildRobot(workshopKind)) workshopTab=-1;
			GUI.enabled=wasEnabled;
		}
		/// <summary>
		/// Portrait card with title and role; returns true when clicked.
		/// </summary>
		private bool DrawWorkshopRobotChoice(Rect area,RobotKind kind,string title,bool selected)
		{
			Box(area,selected?Raised:Panel); Frame(area,selected?Cream:Line); DrawRobotPortrait(new Rect(area.x+8,area.y+8,88,88),kind,selected); Text(new Rect(area.x+112,area.y+13,area.width-124,44),title,19,Cream); Text(new Rect(area.x+112,area.y+64,area.width-124,30),RobotRole(kind),12,Muted);
			return GUI.Button(area,GUIContent.none,GUIStyle.none);
		}
		/// <summary>
		/// Mock robot panel for the workshop. It reuses the robot card layout with a blank
		/// RobotState of that kind for empty cargo cells and two dashed module slots. The network
		/// preview is shown beside it; the preset count in its caption distinguishes only the
		/// Roller.
		/// </summary>
		private void DrawWorkshopModel(RobotKind kind, BrainState actual = null)
		{
			Box(new Rect(16f,668f,252f,214f),Panel);
			DrawRobotPortrait(new Rect(30f,684f,76f,76f),kind,true); Text(new Rect(118f,684f,136f,46f),RobotName(kind).ToUpperInvariant(),17,Cream); DrawRobotDetailsButton(new Rect(118f,738f,136f,22f),kind);
			Text(new Rect(30f,770f,224f,39f),RobotPassive(kind),11,Cream);
			if(kind!=RobotKind.Crawler&&kind!=RobotKind.Cultivator){ GameConfig c=controller.Simulation.Config; int capacity=kind==RobotKind.Roller?c.rollerBackpackCapacity:kind==RobotKind.Hauler?c.haulerBackpackCapacity:c.backpackCapacity; DrawCargoCells(new Rect(30,816,224,24),new RobotState{kind=kind},capacity);} else Text(new Rect(30,816,224,23),"Без грузового отсека",11,Muted);
			for(int slot=0;slot<2;slot++){ Rect rect=new Rect(30+slot*116,850,108,22); DashedOutline(rect,Line); Text(rect,"МОДУЛЬ",9,Muted,TextAnchor.MiddleCenter);} Box(new Rect(284f,668f,1016f,214f),Panel); Text(new Rect(302f,674f,800f,20f),"СЕТЬ · "+RobotName(kind).ToUpperInvariant()+"   /   "+(kind==RobotKind.Roller?"4 СБОРКИ":"2 СБОРКИ"),12,Cream); DrawStandardBrainPreview(kind,actual); Box(new Rect(1316f,668f,268f,214f),Panel);
		}
		/// <summary>
		/// Repair page: hull before and after, capped at initialHull. The action goes through
		/// RepairPassengerCar, and success returns to the tiles.
		/// </summary>
		private void DrawWorkshopRepair(SimSnapshot state)
		{
			GameConfig config=controller.Simulation.Config;
			int repaired=Mathf.Min(config.initialHull,state.hull+config.repairAmount); DrawWorkshopOutcome("ПРОЧНОСТЬ ВАГОНОВ",state.hull+"%",repaired+"%",LeafGreen);
			Text(new Rect(430f,715f,740f,27f),config.repairCost+" жара · 1 действие   /   Останется "+Mathf.Max(0f,state.TotalFuel-config.repairCost).ToString("0.#")+" жара",16,Cream,TextAnchor.MiddleCenter);
			string blocked;bool canRepair=controller.Simulation.CanRepairPassengerCar(out blocked); if(!canRepair)Text(new Rect(430f,756f,740f,31f),blocked,14,Muted,TextAnchor.MiddleCenter);bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&canRepair;if(Button(new Rect(604f,804f,392f,48f),"ПОЧИНИТЬ · "+config.repairCost+" ЖАРА",Amber,Ink,17)&&controller.RepairPassengerCar())workshopTab=-1;GUI.enabled=wasEnabled;
		}
		/// <summary>
		/// Fuel-capacity page: capacity before and after the upgrade amount. Success returns to the
		/// tiles.
		/// </summary>
		private void DrawWorkshopFuelCapacity(SimSnapshot state)
		{
			GameConfig config=controller.Simulation.Config;
			DrawWorkshopOutcome("ВМЕСТИМОСТЬ ПЕЧИ",controller.Simulation.FuelCapacity.ToString("0.#"),(controller.Simulation.FuelCapacity+config.fuelCapacityUpgradeAmount).ToString("0.#"),Amber);
			Text(new Rect(430f,715f,740f,27f),config.fuelCapacityUpgradeCost+" жара · 1 действие   /   Останется "+Mathf.Max(0f,state.TotalFuel-config.fuelCapacityUpgradeCost).ToString("0.#")+" жара",16,Cream,TextAnchor.MiddleCenter);
			string blocked;bool canExpand=controller.Simulation.CanExpandFuelCapacity(out blocked);if(!canExpand)Text(new Rect(430f,756f,740f,31f),blocked,14,Muted,TextAnchor.MiddleCenter);bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&canExpand;if(Button(new Rect(604f,804f,392f,48f),"РАСШИРИТЬ · "+config.fuelCapacityUpgradeCost+" ЖАРА",Amber,Ink,17)&&controller.ExpandFuelCapacity())workshopTab=-1;GUI.enabled=wasEnabled;
		}
		/// <summary>
		/// Shared before → after panel for the repair and capacity pages.
		/// </summary>
		private void DrawWorkshopOutcome(string title,string before,string after,Color accent)
		{
			Rect panel=new Rect(400f,578f,800f,296f);Box(panel,Panel);Frame(panel,Line);Text(new Rect(430,600,740,27),title,14,Muted,TextAnchor.MiddleCenter);Text(new Rect(430,645,300,50),before,39,Muted,TextAnchor.MiddleCenter);Text(new Rect(740,645,120,50),"→",34,Cream,TextAnchor.MiddleCenter);Text(new Rect(870,645,300,50),after,39,accent,TextAnchor.MiddleCenter);
		}
		/// <summary>
		/// Salvage page: a three-wide scrollable robot picker. The pick defaults to the first robot
		/// when none is valid. It shows the robot's real network and the travel cost after removing
		/// its share. The action goes through SalvageRobot; an empty roster shows the empty-crew
		/// panel.
		/// </summary>
		private void DrawWorkshopSalvage(SimSnapshot state)
		{
			RobotState selected=state.robots.Find(r=>r.id==salvageRobotId);if(selected==null&&state.robots.Count>0){selected=state.robots[0];salvageRobotId=selected.id;}
			salvageListStart=Mathf.Clamp(salvageListStart,0,Mathf.Max(0,state.robots.Count-3));
			Rect salvagePicker=new Rect(302f,556f,996f,104f);
			if(salvagePicker.Contains(VirtualMouse())&&Event.current.type==EventType.ScrollWheel){salvageListStart=Mathf.Clamp(salvageListStart+(Event.current.delta.y>0f?1:-1),0,Mathf.Max(0,state.robots.Count-3));Event.current.Use();}
			for(int column=0;column<3&&salvageListStart+column<state.robots.Count;column++){RobotState robot=state.robots[salvageListStart+column];Rect area=new Rect(302f+column*336f,556f,322f,104f);if(DrawWorkshopRobotChoice(area,robot.kind,robot.displayName+" · №"+(robot.id+1),selected!=null&&robot.id==selected.id)){salvageRobotId=robot.id;selected=robot;}}
			if(state.robots.Count>3){if(Button(new Rect(254f,590f,34f,36f),"‹",Raised,Cream,22))salvageListStart=Mathf.Max(0,salvageListStart-1);if(Button(new Rect(1324f,590f,34f,36f),"›",Raised,Cream,22))salvageListStart=Mathf.Min(state.robots.Count-3,salvageListStart+1);}
			if(selected==null){DrawEmptyCrew(state);return;}
			DrawWorkshopModel(selected.kind,selected.brain);
			Text(new Rect(1332f,686f,236f,28f),"+"+controller.Simulation.Config.salvageHeat+" ЖАРА",20,Cream);
			float after=Mathf.Max(0f,controller.Simulation.TravelCost-controller.Simulation.RobotTravelCost(selected.kind));
			Text(new Rect(1332f,725f,236f,52f),"Перегон: "+after.ToString("0.#")+" жара\nИспользованные морковки пропадут.",12,Muted);
			string blocked;bool canSalvage=controller.Simulation.CanSalvageRobot(selected.id,out blocked);Text(new Rect(1332f,783f,236f,42f),canSalvage?"Команды и свежая морковь вернутся. Модули сними заранее.":blocked,11,Muted);
			bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&canSalvage;if(Button(new Rect(1332f,835f,236f,36f),"РАЗОБРАТЬ АВТОМАТОНА",Raised,Cream,12)&&controller.SalvageRobot(selected.id))workshopTab=-1;GUI.enabled=wasEnabled;
		}
		/// <summary>
		/// One-pixel outline, drawn like Frame.
		/// </summary>
		private static void WorkshopFrame(Rect rect,Color color){Box(new Rect(rect.x,rect.y,rect.width,1),color);Box(new Rect(rect.x,rect.yMax-1,rect.width,1),color);Box(new Rect(rect.x,rect.y,1,rect.height),color);Box(new Rect(rect.xMax-1,rect.y,1,rect.height),color);}

        /// <summary>
        /// Shows the recovery-kit button under the roster once the kit is unlocked and unused,
        /// except while the workshop is open.
        /// </summary>
        private void DrawRecoveryAccess(SimSnapshot state)
        {
			if (!state.recoveryKitUnlocked || state.recoveryKitUsed || controller.WorkshopOpen) return;
			DrawRecoveryButton(state, RecoveryButtonRect);
        }

        /// <summary>
        /// The kit can be used directly when the simulation allows it. Otherwise, if any robot
        /// could be replaced by the kit, the button opens the replacement picker. The hover text
        /// explains whichever case applies, or the simulation's reason.
        /// </summary>
        private void DrawRecoveryButton(SimSnapshot state, Rect rect)
        {
            bool wasEnabled = GUI.enabled;
            string blocked;
            bool usableNow = controller.Simulation.CanUseRecoveryKit(out blocked);
			bool replaceWithoutSpace = !usableNow && state.robots.Exists(r => { string _; return controller.Simulation.CanUseRecoveryKit(r.id, out _); });
			bool allowed = usableNow || replaceWithoutSpace;
            GUI.enabled = wasEnabled && !controller.SettingsOpen && !controller.TutorialVisible && allowed;
			if (Button(rect,"АВАРИЙНЫЙ КОМПЛЕКТ",Raised,Amber,12)) { if (usableNow) controller.UseRecoveryKit(-1); else recoveryReplacement = true; }
            GUI.enabled = wasEnabled;
            if (rect.Contains(VirtualMouse())) hoverHint = replaceWithoutSpace ? "Нет свободного места. Можно заменить одного из автоматонов аварийным Работягой." : allowed ? "Один бесплатный работяга за забег после потери автоматона." : blocked;
        }

		/// <summary>
		/// Modal listing up to four robots the kit may replace. A successful UseRecoveryKit closes
		/// it. The loop stops after any replace click, so no other row acts in that frame.
		/// </summary>
		private void DrawRecoveryReplacement(SimSnapshot state)
		{
			Box(new Rect(0f,0f,CanvasWidth,CanvasHeight),new Color(0f,0f,0f,.75f));
			Rect panel = new Rect(430f,194f,740f,514f);Box(panel,Panel);Frame(panel,Amber);
			Text(new Rect(466f,226f,668f,40f),"ОСВОБОДИТЬ МЕСТО РАБОТЯГЕ",24,Cream);
			Text(new Rect(466f,284f,668f,62f),"Заменим выбранного Работягой, без жара. Команды и свежая морковь вернутся; использованная морковь и модули пропадут.",17,Cream);
			int row=0;
			foreach(RobotState robot in state.robots)
			{
				string _;if(!controller.Simulation.CanUseRecoveryKit(robot.id,out _))continue;
				float y=366+row++*56;if(row>4)break;
				Rect card=new Rect(466,y,668,52);Box(card,Ink);Frame(card,Line);DrawRobotPortrait(new Rect(470,y+3,46,46),robot.kind,false);
				Text(new Rect(530,y+4,360,24),robot.displayName+" · №"+(robot.id+1),17,Cream);Text(new Rect(530,y+29,360,19),RobotRole(robot.kind),11,Muted);
				if(Button(new Rect(910,y+7,218,38),"ЗАМЕНИТЬ",Amber,Ink,13)){if(controller.UseRecoveryKit(robot.id))recoveryReplacement=false;break;}
			}
			if(Button(new Rect(910,642,218,38),"ОТМЕНА",Raised,Cream,13))recoveryReplacement=false;
		}

		/// <summary>
		/// Placeholder for the bottom panel when there is no crew, with the recovery button when
		/// the kit is still available.
		/// </summary>
		private void DrawEmptyCrew(SimSnapshot state)
		{
			Box(new Rect(16f, 666f, 1252f, 218f), Panel);
			Text(new Rect(52f, 701f, 1180f, 40f), "НА БОРТУ НЕТ АВТОМАТОНОВ", 23, Cream, TextAnchor.MiddleCenter);
			Text(new Rect(88f, 753f, 1108f, 50f), state.recoveryKitUsed ? "В пути можно собрать нового автоматона." : "После потери можно использовать аварийный комплект.", 16, Muted, TextAnchor.MiddleCenter);
			if (state.recoveryKitUnlocked && !state.recoveryKitUsed) DrawRecoveryButton(state, new Rect(468f, 824f, 348f, 38f));
		}

        /// <summary>
        /// Editing needs a valid, not-lost robot and controller permission. Outside preparation the
        /// robot must also be neither returning nor on board.
        /// </summary>
        private bool CanEditRobot(RobotState robot)
        {
			return robot != null && robot.id >= 0 && !robot.lost && controller.CanConfigure && (controller.Phase == JourneyPhase.Preparation || (!robot.evacuating && !robot.boarded));
        }

		/// <summary>
		/// Clearing resultState makes the next result screen fade in from zero.
		/// </summary>
		private void DrawMainMenu()
		{ resultState = null;
			Text(new Rect(320f, 116f, 960f, 66f), "Ember Rail", 48, Cream, TextAnchor.MiddleCenter);
			Box(new Rect(742f, 202f, 116f, 1f), Line);
			if (Button(new Rect(388f, 650f, 394f, 56f), "ОБУЧЕНИЕ", Raised, Cream, 22)) controller.StartTutorial();
			if (Button(new Rect(810f, 650f, 394f, 56f), "СЛУЧАЙНЫЙ МАРШРУТ", Amber, Ink, 20)) controller.StartRoguelike();
			if (controller.HasSave(RunMode.Tutorial) && Button(new Rect(388f, 722f, 394f, 35f), "ПРОДОЛЖИТЬ ОБУЧЕНИЕ", Panel, Cream, 13)) controller.ContinueMode(RunMode.Tutorial);
			if (controller.HasSave(RunMode.Roguelike) && Button(new Rect(810f, 722f, 394f, 35f), "ПРОДОЛЖИТЬ МАРШРУТ", Panel, Cream, 13)) controller.ContinueMode(RunMode.Roguelike);
			if (Button(new Rect(610f, 812f, 182f, 42f), "НАСТРОЙКИ", Panel, Cream, 14)) controller.ShowSettings(true); if (Button(new Rect(808f, 812f, 182f, 42f), "ВЫХОД", Panel, Cream, 14)) controller.QuitGame();
		}

		/// <summary>
		/// Preparation header: fuel gauge against travel cost, hull meter, menu, and a strip of up
		/// to five stops starting one before the current one. With eight maps at stop 6, the window
		/// is maps 3–7. Spacing is at most 166 px, and the strip is centred on x 1012. Stops up to
		/// the current one count as done, and the next one is highlighted.
		/// </summary>
		private void DrawPreparationHeader(SimSnapshot state)
		{
			GameConfig config = controller.Simulation.Config;
			Box(new Rect(0f, 0f, CanvasWidth, 76f), Ink); Box(new Rect(0f, 75f, CanvasWidth, 1f), Line);
			DrawFuelGauge(state, new Rect(24f, 9f, 276f, 55f), controller.Simulation.TravelCost);
			Text(new Rect(332f, 15f, 238f, 26f), "ПАССАЖИРЫ  " + state.hull + "%", 15, Cream);
			Meter(new Rect(332f, 51f, 198f, 4f), (float)state.hull / Mathf.Max(1, config.initialHull), state.hull < 35 ? Red : Cream);
			if (Button(new Rect(1472f, 17f, 104f, 38f), "МЕНЮ", Raised, Cream, 13)) controller.ShowSettings(true);
			MapDefinition[] maps = controller.RouteMaps; if (maps == null || maps.Length == 0) return;
			int count = maps.Length; int first = Mathf.Max(0, state.stopIndex - 1); int visible = Mathf.Min(5, count); first = Mathf.Min(first, Mathf.Max(0, count - visible));
			float spacing = Mathf.Min(166f, 664f / Mathf.Max(1, visible - 1)), start = 1012f - spacing * (visible - 1) * .5f;
			for (int i = 0; i < visible - 1; i++) DrawLine(new Vector2(start + i * spacing, 18f), new Vector2(start + (i+1) * spacing, 18f), first + i < state.stopIndex ? Muted : Line, 1f);
			for (int i = first; i < first + visible; i++)
			{
				float x = start + (i - first) * spacing; bool completed = i <= state.stopIndex, next = i == state.stopIndex + 1; Color color = completed || next ? Cream : Muted;
				Disc(new Rect(x - 10f, 8f, 20f, 20f), next ? Cream : Line); if (!next) Disc(new Rect(x - 8f, 10f, 16f, 16f), Ink);
				Text(new Rect(x - 9f, 8f, 18f, 19f), (i + 1).ToString(), 10, next ? Ink : color, TextAnchor.MiddleCenter);
				string name = maps[i] ? maps[i].title : "Стоянка " + (i + 1);
				Text(new Rect(x - 80f, 33f, 160f, 20f), name, 10, next ? Cream : Muted, TextAnchor.MiddleCenter);
				DrawMapResources(new Rect(x - 48f, 57f, 96f, 14f), maps[i], next ? Cream : Muted);
				if (new Rect(x - 80f,5f,160f,67f).Contains(VirtualMouse())) hoverHint = (completed ? "Пройдено: " : next ? "Следующая остановка: " : "Впереди: ") + name;
			}
		}

		/// <summary>
		/// Fuel bar filled up to capacity, amber once the minimum is met. Fuel beyond capacity is
		/// shown as a "+N" buffer. A cream marker sits at the minimum, clamped to the bar's end.
		/// Capacity is treated as at least 1.
		/// </summary>
		private void DrawFuelGauge(SimSnapshot state, Rect area, float minimum)
		{
			IRailSimulation simulation = controller.Simulation; float capacity = Mathf.Max(1f, simulation.FuelCapacity); float buffered = Mathf.Max(0f, state.TotalFuel - capacity);
			Text(new Rect(area.x,area.y,area.width,26f),"ЖАР  "+state.TotalFuel.ToString("0.#")+" / "+capacity.ToString("0.#"),20,Cream);
			Rect track = new Rect(area.x,area.y+29f,area.width,10f); Box(track,Raised); Box(new Rect(track.x,track.y,track.width*Mathf.Clamp01(state.TotalFuel/capacity),track.height),state.TotalFuel>=minimum?Amber:Muted);
			float marker=track.x+track.width*Mathf.Clamp01(minimum/capacity); Box(new Rect(Mathf.Min(track.xMax-2,marker-1),track.y-4,2,track.height+8),Cream);
			Text(new Rect(area.x,area.y+43f,170f,15f),"Перегон  "+minimum.ToString("0.#"),11,state.TotalFuel>=minimum?Muted:Amber);
			if (buffered>0f) Text(new Rect(area.x+170f,area.y+43f,area.width-170f,15f),"+"+buffered.ToString("0.#")+" сверх",11,Amber,TextAnchor.MiddleRight);
			if (area.Contains(VirtualMouse())) hoverHint="Печь: "+state.heat.ToString("0.#")+" / "+capacity.ToString("0.#")+"\nЗапас на борту: +"+state.bonusFuel.ToString("0.#")+"\nОтметка на шкале — "+minimum.ToString("0.#")+" жара на перегон."+(minimum>capacity?"\nТребуется больше вместимости печи; поможет груз на борту или расширение.":"");
		}

		/// <summary>
		/// Tiny icons for what a map contains: trees, coal, hostiles, rocks (only while fewer than
		/// three icons precede them) and carrots. They are centred in area, 24 px apart.
		/// </summary>
		private void DrawMapResources(Rect area, MapDefinition map, Color color)
		{
			if (!map) return;
			bool tree = false, coal = false, hostile = false, rock = false, carrot = false;
			foreach (MapPlacement placement in map.objects) { tree |= placement.kind == MapObjectKind.Tree; coal |= placement.kind == MapObjectKind.Coal; hostile |= placement.kind==MapObjectKind.Nest||placement.kind==MapObjectKind.Enemy; rock |= placement.kind == MapObjectKind.Rock; carrot |= placement.kind == MapObjectKind.Carrot; }
			List<int> symbols = new List<int>(); if (tree) symbols.Add(0); if (coal) symbols.Add(1); if (hostile) symbols.Add(2); if (rock && symbols.Count < 3) symbols.Add(3); if (carrot) symbols.Add(4);
			float first = area.center.x - (symbols.Count - 1) * 12f;
			for (int i = 0; i < symbols.Count; i++) { Vector2 p = new Vector2(first + i * 24f, area.center.y); if (symbols[i]==0){ DrawLine(p+new Vector2(0,-6),p+new Vector2(-6,3),color,1);DrawLine(p+new Vector2(0,-6),p+new Vector2(6,3),color,1);DrawLine(p+new Vector2(-6,3),p+new Vector2(6,3),color,1);DrawLine(p,p+new Vector2(0,7),color,1);} else if(symbols[i]==1){ Box(new Rect(p.x-5,p.y-4,10,8),color);Box(new Rect(p.x-3,p.y-6,6,2),color);} else if(symbols[i]==2){DrawLine(p+new Vector2(-5,-5),p+new Vector2(5,5),color,1);DrawLine(p+new Vector2(5,-5),p+new Vector2(-5,5),color,1);} else if(symbols[i]==3){Box(new Rect(p.x-6,p.y-1,12,7),color);Box(new Rect(p.x-3,p.y-6,7,6),color);} else DrawCarrot(new Rect(p.x-7,p.y-9,14,18),.8f); }
		}

		/// <summary>
		/// Compact preview of a kind's standard brain inside any area, laid out like
		/// DrawStandardBrainPreview but scaled to the area.
		/// </summary>
		private void DrawBrainPreview(Rect area, RobotKind kind)
		{
			BrainState brain;
			if (!previewBrains.TryGetValue(kind, out brain)) { brain = RailSimulation.PreviewBrain(kind); previewBrains.Add(kind, brain); }
			int lastColumn = 1;
			foreach (BrainNode node in brain.nodes) lastColumn = Mathf.Max(lastColumn, node.column);
			Dictionary<int, Vector2> centers = new Dictionary<int, Vector2>();
			foreach (BrainNode node in brain.nodes)
			{
				if (node.authoredLayout) { centers[node.id] = new Vector2(Mathf.Lerp(area.x+24f,area.xMax-82f,node.layoutPosition.x),Mathf.Lerp(area.y+22f,area.yMax-44f,node.layoutPosition.y)); continue; }
				int first = node.row, bottom = node.row;
				foreach (BrainNode other in brain.nodes) if (node.column == other.column) { first = Mathf.Min(first, other.row); bottom = Mathf.Max(bottom, other.row); }
				centers[node.id] = new Vector2(Mathf.Lerp(area.x + 20f, area.xMax - 82f, node.column / (float)lastColumn), bottom == first ? area.center.y : Mathf.Lerp(area.y+18f, area.yMax-36f, (node.row-first)/(float)(bottom-first)));
			}
			foreach (BrainNode node in brain.nodes)
				foreach (int next in node.next)
				if (centers.ContainsKey(next))
				{
					Vector2 control = ConnectionControl(node.id, next, centers, area, 22f);
					DrawConnection(centers[node.id], control, centers[next], Color.Lerp(Line, Muted, .4f), 1.7f);
				}
			foreach (BrainNode node in brain.nodes)
			{
				Vector2 point = centers[node.id];
				Color color = node.fixedCommand ? Cream : Muted;
				Rect rect = new Rect(point.x - 15f,point.y - 15f,30f,30f);
				if (node.command == CommandKind.Empty) { Box(rect, Ink); DashedOutline(rect, color); }
				else { Disc(rect, color); Disc(new Rect(point.x - 13f,point.y - 13f,26f,26f), Ink); }
				if (node.command != CommandKind.Empty) DrawCommandSymbol(point, node.command, color, .6f);
				if (node.fixedCommand) Text(new Rect(point.x - 72f,point.y + 19f,144f,32f), FinalNodeCaption(node), 11, color, TextAnchor.UpperCenter);
			}
		}

        /// <summary>
        /// Tutorial dialog. The focus key frames one HUD region; unknown keys frame the network.
        /// The panel grows with the text: at the 66 px minimum the button sits at y 260 and the
        /// panel is 208 tall. The dismiss button gets the pulsing outline.
        /// </summary>
        private void DrawTutorial()
        {
            string focus = controller.TutorialFocus ?? "";
            if (focus == "carrot" || focus == "hand") Frame(CardDock, Line);
			else if (focus == "upgrade" || focus=="upgrades") Frame(new Rect(30f,840f,224f,39f), Line);
			else if (focus=="preset"||focus=="presets") Frame(new Rect(1330f,682f,44f,112f), Line);
			else if (focus=="recall") Frame(new Rect(1388f,742f,180f,42f), Line);
			else if (focus=="depart"||focus=="departure") Frame(new Rect(1330f,834f,238f,38f), Line);
			else if (focus=="workshop"||focus=="wagon") Frame(new Rect(1388f,742f,180f,42f), Line);
			else if (focus=="roster") Frame(RosterArea, Line);
			else if (focus=="fuel") Frame(new Rect(16f,8f,300f,54f), Line);
			else if (focus == "world") Frame(new Rect(300f, 90f, 1280f, 435f), Line);
			else Frame(new Rect(284f, 668f, 1016f, 214f), Line);
			float textHeight = Mathf.Max(66f, LabelStyle(18).CalcHeight(new GUIContent(controller.TutorialText), 644f));
			float buttonY=174f+textHeight+20f; Rect panel=new Rect(318f,114f,828f,buttonY+62f-114f); Box(new Rect(panel.x+7f,panel.y+7f,panel.width,panel.height),new Color(0,0,0,.6f)); Box(panel, Panel); WorkshopFrame(panel,Line);
			DrawConductorPortrait(new Rect(334,134,120,136));
			Text(new Rect(478f, 134f, 644f, 25f), "КОНДУКТОР", 15, Amber);
			Text(new Rect(478f, 174f, 644f, textHeight), controller.TutorialText, 18, Cream);
			Text(new Rect(478f,buttonY+10,416f,21f),"Время остановлено",12,Muted);
			Rect dismiss=new Rect(932f,buttonY,190f,40f); if (Button(dismiss, "ДАЛЬШЕ", Amber, Ink, 14)) controller.DismissTutorial();
			TutorialOutline(dismiss);
		}

		/// <summary>
		/// Settings modal. Sliders write back only when a value changed; effects and ambience are
		/// sent together. Toggles flip fullscreen and reduced motion. The main-menu button is
		/// hidden while already in the menu.
		/// </summary>
		private void DrawSettings()
        {
			Box(new Rect(0, 0, CanvasWidth, CanvasHeight), new Color(0, 0, 0, .8f)); Box(new Rect(460, 86, 680, 728), Panel);WorkshopFrame(new Rect(460,86,680,728),Line);
			Text(new Rect(492, 110, 616, 41), "НАСТРОЙКИ", 27, Cream);
			float master = SoundSlider("Общая громкость", controller.MasterVolume, 180f); if (!Mathf.Approximately(master, controller.MasterVolume)) controller.SetMasterVolume(master);
			float effects = SoundSlider("Звуковые эффекты", controller.EffectsVolume, 232f), ambience = SoundSlider("Окружение", controller.AmbienceVolume, 284f); if (!Mathf.Approximately(effects,controller.EffectsVolume)||!Mathf.Approximately(ambience,controller.AmbienceVolume)) controller.SetSoundVolumes(effects,ambience);
			float music = SoundSlider("Музыка", controller.MusicVolume, 336f); if (!Mathf.Approximately(music, controller.MusicVolume)) controller.SetMusicVolume(music);
			Text(new Rect(492, 400, 450, 30), "Полный экран", 17, Cream);
			if (Button(new Rect(960, 394, 148, 40), controller.Fullscreen ? "ВКЛЮЧЁН" : "ВЫКЛЮЧЕН", controller.Fullscreen ? Cream : Raised, controller.Fullscreen ? Ink : Muted, 12)) controller.SetFullscreen(!controller.Fullscreen);
			Text(new Rect(492, 452, 450, 30), "Меньше анимации и частиц", 17, Cream);
			if (Button(new Rect(960, 446, 148, 40), controller.ReducedMotion ? "ВКЛЮЧЕНО" : "ВЫКЛЮЧЕНО", controller.ReducedMotion ? Cream : Raised, controller.ReducedMotion ? Ink : Muted, 12)) controller.SetReducedMotion(!controller.ReducedMotion);
			Box(new Rect(492, 506, 616, 1), Line);
			Text(new Rect(492, 530, 616, 24), "УПРАВЛЕНИЕ", 12, Muted);
			Text(new Rect(492, 568, 226, 132), "WASD / стрелки / ПКМ\nКолесо\nQ / E · C\nTAB · Пробел · F", 14, Cream);
			Text(new Rect(746, 568, 362, 132), "Перемещение камеры\nМасштаб; над картами — рука\nПоворот · сброс камеры\nСеть · пауза · личный свисток", 14, Muted);
			if (controller.Phase!=JourneyPhase.MainMenu&&Button(new Rect(492,738,204,43),"В ГЛАВНОЕ МЕНЮ",Raised,Cream,12)) controller.ReturnToMenu();
			if (Button(new Rect(710,738,166,43),"ВЫХОД ИЗ ИГРЫ",Raised,Cream,12)) controller.QuitGame();
			if (Button(new Rect(890,738,218,43),"ГОТОВО",Amber,Ink,15)) controller.ShowSettings(false);
		}

		/// <summary>
		/// Labelled 0..1 slider with a percentage readout; returns the slider's new value.
		/// </summary>
		private float SoundSlider(string label,float value,float y){ Text(new Rect(492,y,290,30),label,17,Cream);Text(new Rect(1012,y,96,29),Mathf.RoundToInt(value*100)+"%",17,Muted,TextAnchor.MiddleRight);return GUI.HorizontalSlider(new Rect(790,y+9,200,24),value,0,1);}

		/// <summary>
		/// Tutorial result panel. A win offers a random route; a loss offers retrying the stop or,
		/// when allowed, returning to preparation.
		/// </summary>
		private void DrawTutorialResult(SimSnapshot state)
		{
			bool won=state.status==RunStatus.Won;Box(new Rect(0,0,CanvasWidth,CanvasHeight),new Color(0,0,0,.8f));Rect panel=new Rect(430,182,740,536);Box(panel,Panel);WorkshopFrame(panel,Line);
			Text(new Rect(466,211,668,50),won?"ОБУЧЕНИЕ ПРОЙДЕНО":"ПОПРОБУЕМ ЕЩЁ РАЗ",29,Cream,TextAnchor.MiddleCenter);Text(new Rect(466,292,668,82),won?"Пять остановок позади. Вы довели состав через тьму.":state.resultReason,20,Cream,TextAnchor.MiddleCenter);Text(new Rect(466,392,668,28),"Стоянка "+(state.stopIndex+1)+" / "+controller.RouteMaps.Length+"   ·   Пассажиры "+state.hull+"%",14,Muted,TextAnchor.MiddleCenter);
			if(won){if(Button(new Rect(590,477,420,48),"НАЧАТЬ СЛУЧАЙНЫЙ МАРШРУТ",Amber,Ink,16))controller.StartRoguelike();}
			else{if(Button(new Rect(590,467,420,48),"ПОВТОРИТЬ СТОЯНКУ",Amber,Ink,17))controller.RetryStop();bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&controller.CanRetryPreparation;if(Button(new Rect(590,530,420,43),"ВЕРНУТЬСЯ К ПОДГОТОВКЕ",Raised,Cream,14))controller.RetryPreparation();GUI.enabled=wasEnabled;}
			if(Button(new Rect(590,638,420,43),"В ГЛАВНОЕ МЕНЮ",Raised,Muted,14))controller.ReturnToMenu();
		}

		/// <summary>
		/// Current guide outline target in canvas units, for readers outside this class.
		/// </summary>
		public Rect TutorialGuideTargetRect { get { return guideTargetRect; } }
		/// <summary>
		/// Runs early in OnGUI. It clears the guide target, and when the guide points at a robot it
		/// scrolls the roster so that row is drawn in view.
		/// </summary>
		private void PrepareTutorialGuideFrame()
		{
			guideTargetRect = new Rect();
			if (!controller.TutorialGuideVisible || controller.TutorialGuideFocus != "robot") return;
			SimSnapshot state = controller.Simulation.State;
			int index = state.robots.FindIndex(r => r.id == controller.TutorialGuideRobot);
			RevealRosterRobot(state, index);
		}
		/// <summary>
		/// Called while drawing each hand tile, so the outline follows the tile on its current
		/// page.
		/// </summary>
		private void NoteTutorialCardRect(CardState card, Rect rect)
		{
			if (IsTutorialGuideCard(card)) guideTargetRect = rect;
		}
		/// <summary>
		/// Matches by kind, command and upgrade, plus used state for carrots, instead of by id. The
		/// stack representative shown may be a different card of the same kind.
		/// </summary>
		private bool IsTutorialGuideCard(CardState card)
		{
			if (!controller.TutorialGuideVisible || controller.TutorialGuideFocus != "card") return false;
			CardState target = controller.Simulation.State.cards.Find(c => c.id == controller.TutorialGuideCard);
			return target != null && card.kind == target.kind && card.command == target.command && card.upgrade == target.upgrade && (card.kind != CardKind.Carrot || card.carrotUsed == target.carrotUsed);
		}
		/// <summary>
		/// For "upgrade" it targets the first free slot, or the last slot when all are full. With
		/// two slots and none installed that is slot 0; with both installed, slot 1. For
		/// "remove-pack" it targets the × button of an installed ExpandedPack, using the same rect
		/// as DrawUpgradeSlots.
		/// </summary>
		private void NoteTutorialUpgradeRect(RobotState robot, int slot, Rect rect)
		{
			if (!controller.TutorialGuideVisible) return;
			if (controller.TutorialGuideFocus == "upgrade" && slot == Mathf.Min(robot.upgrades.Count, controller.Simulation.Config.upgradeSlots - 1)) guideTargetRect = rect;
			if (controller.TutorialGuideFocus == "remove-pack" && slot < robot.upgrades.Count && robot.upgrades[slot] == UpgradeKind.ExpandedPack) guideTargetRect = new Rect(rect.xMax - 23f, rect.y + 1f, 22f, 20f);
		}

		/// <summary>
		/// Thick pulsing outline 6 px outside rect. Reduced motion holds the pulse at a fixed
		/// value.
		/// </summary>
		private void TutorialOutline(Rect rect)
		{
			float pulse = controller.ReducedMotion ? .6f : .5f + .5f * Mathf.Sin(Time.unscaledTime * 4f);
			Color color = Color.Lerp(Amber, Cream, pulse * .7f);
			Rect target = new Rect(rect.x - 6f, rect.y - 6f, rect.width + 12f, rect.height + 12f);
			Box(new Rect(target.x - 3f, target.y - 3f, target.width + 6f, 3f), new Color(Amber.r, Amber.g, Amber.b, .25f));
			Box(new Rect(target.x, target.y, target.width, 3f), color);
			Box(new Rect(target.x, target.yMax - 3f, target.width, 3f), color);
			Box(new Rect(target.x, target.y, 3f, target.height), color);
			Box(new Rect(target.xMax - 3f, target.y, 3f, target.height), color);
		}

		/// <summary>
		/// Guide panel, drawn late so it covers the HUD. Targets depending on this frame's layout
		/// are computed here: network node, roster name, preset button (same geometry as the switch
		/// in DrawControls), fixed buttons, and skip. Targets noted earlier for cards or slots are
		/// kept. An outline is drawn only when a target with width was found.
		/// </summary>
		private void DrawTutorialGuide()
		{
			string focus = controller.TutorialGuideFocus;
			SimSnapshot state = controller.Simulation.State;
			if (focus == "node")
			{
				BrainNode node = state.robot.brain.nodes.Find(n => n.id == controller.TutorialGuideNode);
				if (node != null) { Vector2 c = NodeCenter(node); guideTargetRect = new Rect(c.x - 24f, c.y - 24f, 48f, 48f); }
			} else if (focus == "robot") { int index = state.robots.FindIndex(r => r.id == controller.TutorialGuideRobot); if (index >= 0) { RevealRosterRobot(state, index); Rect row = RobotSelectorRect(index, state, rosterOffset); guideTargetRect = RobotNameRect(row, state.robots.Count); } }
			else if (focus == "preset") { float height = 104f / Mathf.Max(1, state.robot.presets.Count); guideTargetRect = new Rect(1334f,686f+controller.TutorialGuidePreset*height,36f,height - 1f); }
			else if (focus=="recall" || focus == "wagon") guideTargetRect=new Rect(1388,742,180,42);
			else if (focus=="depart"||focus=="continue") guideTargetRect=new Rect(1330,834,238,38);
			else if (focus == "build") guideTargetRect = workshopTab == 0 ? new Rect(1332,835,236,36) : new Rect(32,596,372,244);
			else if (focus == "close-workshop") guideTargetRect = new Rect(1422,520,154,32);
			else if (focus == "recovery") guideTargetRect = RecoveryButtonRect;
			Rect panel = TutorialGuidePanelRect; Box(new Rect(panel.x + 4f, panel.y + 4f, panel.width, panel.height), new Color(0f,0f,0f,.72f));
			Box(panel, Panel); Box(new Rect(panel.x, panel.y, 4f, panel.height), Amber); DrawConductorPortrait(new Rect(288,108,86,96));
			Text(new Rect(392, 110, 700, 20), "КОНДУКТОР", 12, Amber); Text(new Rect(392, 140, 810, 58), controller.TutorialGuideText, 19, Cream);
			if (controller.TutorialGuideBlocksTime) Text(new Rect(1040,110,160,20),"Время остановлено",11,Muted,TextAnchor.MiddleRight);
			if (controller.TutorialGuideCanSkip) { Rect skip=TutorialGuideSkipRect; if (Button(skip,"ПРОПУСТИТЬ УРОК",Panel,Muted,10)) controller.SkipTutorialGuide(); if (focus=="skip") guideTargetRect=skip; }
			if (guideTargetRect.width > 0f) TutorialOutline(guideTargetRect);
		}

    }
}
