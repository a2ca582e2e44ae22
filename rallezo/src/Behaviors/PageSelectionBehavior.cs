/*
 * Turns keyboard and mouse input on a thumbnail panel into selection changes, keyboard-focus moves
 * and command calls. Setting the attached Pages list is the only entry point: it gives the panel a
 * fresh PageSelection and attaches every input handler once. Each handler rebuilds the page list
 * from Pages, finds the focused page by matching its PageModel by reference, and hands the chosen
 * index to PageSelection.Click or Clear. ShowFocus then writes HasKeyboardFocus onto the page
 * models. Held presses are kept in the Pending property from press to release, so the press, move
 * and release handlers must run in that order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Controls;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Pagination;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace rallezo.Behaviors;

/// <summary>
/// Drives the thumbnail list's selection from keyboard and mouse.  The panel attaches itself to a
/// <see cref="PageSelection"/>, which owns the selection rule, and keeps track of the thumbnail
/// the keyboard is on (<see cref="FocusPageProperty"/>).
///
/// The keys:
/// <list type="bullet">
///   <item><c>Home</c> / <c>End</c> — first / last thumbnail</item>
///   <item><c>Left</c> / <c>Right</c> — one thumbnail</item>
///   <item><c>Up</c> / <c>Down</c> — one row</item>
///   <item><c>PgUp</c> / <c>PgDn</c> — as many thumbnails as fit on the screen</item>
///   <item>Any of these with <c>Shift</c> — extend the selection</item>
///   <item><c>Space</c> — select the focused thumbnail</item>
///   <item><c>Ctrl+A</c> — everything; <c>Escape</c> — nothing</item>
///   <item><c>Ctrl+Left</c> / <c>Ctrl+Right</c> — move the chosen pages one step earlier / later</item>
///   <item><c>Enter</c> — go to the focused page</item>
///   <item><c>Delete</c> / <c>Backspace</c> — the selected pages are removed</item>
/// </list>
///
/// A plain click on a page that is already selected is committed on pointer <i>release</i> rather
/// than on press, so that pressing it to drag a multi-page selection does not lose the selection:
/// the selection only changes when the press is released without any movement.
/// </summary>
public static class PageSelectionBehavior
{
	/// <summary>
	/// Thumbnails whose top edges are within this distance of each other are taken to be in the
	/// same row.  Generous enough that differing thumbnail heights or borders do not break it up.
	/// </summary>
	private const double RowTolerance = 12;

	/// <summary>How far the pointer may move before a held press counts as a drag, not a click.</summary>
	private const double MoveThreshold = 6;

	/// <summary>The pages, in order.</summary>
	public static readonly AttachedProperty<IEnumerable<PageThumbnailViewModel>> PagesProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, IEnumerable<PageThumbnailViewModel>>("Pages");

	/// <summary>The selection logic the thumbnails write to.</summary>
	private static readonly AttachedProperty<PageSelection> SelectionProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, PageSelection>("Selection");

	/// <summary>Where a held press began, for telling a click apart from a drag.</summary>
	private static readonly AttachedProperty<PendingClick?> PendingProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, PendingClick?>("Pending");

	/// <summary>The page the keyboard focus is on, or <c>null</c> when there is none.</summary>
	private static readonly AttachedProperty<PageModel?> FocusPageProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, PageModel?>("FocusPage");

	/// <summary>Moves the chosen pages one step earlier in order.</summary>
	public static readonly AttachedProperty<ICommand?> MoveEarlierCommandProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, ICommand?>("MoveEarlierCommand");

	/// <summary>Moves the chosen pages one step later in order.</summary>
	public static readonly AttachedProperty<ICommand?> MoveLaterCommandProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, ICommand?>("MoveLaterCommand");

	/// <summary>Goes to the focused page.</summary>
	public static readonly AttachedProperty<ICommand?> GoToPageCommandProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, ICommand?>("GoToPageCommand");

	/// <summary>Removes the selected pages.</summary>
	public static readonly AttachedProperty<ICommand?> DeleteCommandProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, ICommand?>("DeleteCommand");

	/// <summary>Whether the keyboard is driving the panel, so the focus indication is shown.</summary>
	private static readonly AttachedProperty<bool> KeyboardActiveProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, bool>("KeyboardActive");

	/// <summary>Marks a panel whose handlers have been attached, so they are attached once.</summary>
	private static readonly AttachedProperty<bool> HandlersAttachedProperty =
		AvaloniaProperty.RegisterAttached<Control, Control, bool>("HandlersAttached");

	/// <summary>
	/// Registering one class handler makes any Control that is given Pages come through
	/// OnPagesChanged, which is where the input handlers are wired.
	/// </summary>
	static PageSelectionBehavior()
	{
		PagesProperty.Changed.AddClassHandler<Control>(OnPagesChanged);
	}

	/// <summary>
	/// Get and Set accessors for the attached properties, which bindings use by name. Any command
	/// may be null, and each key case below decides whether the key then counts as handled.
	/// </summary>
	public static IEnumerable<PageThumbnailViewModel>? GetPages(Control element) => element.GetValue(PagesProperty);
	public static void SetPages(Control element, IEnumerable<PageThumbnailViewModel>? value) => element.SetValue(PagesProperty, value);

	public static ICommand? GetMoveEarlierCommand(Control element) => element.GetValue(MoveEarlierCommandProperty);
	public static void SetMoveEarlierCommand(Control element, ICommand? value) => element.SetValue(MoveEarlierCommandProperty, value);

	public static ICommand? GetMoveLaterCommand(Control element) => element.GetValue(MoveLaterCommandProperty);
	public static void SetMoveLaterCommand(Control element, ICommand? value) => element.SetValue(MoveLaterCommandProperty, value);

	public static ICommand? GetGoToPageCommand(Control element) => element.GetValue(GoToPageCommandProperty);
	public static void SetGoToPageCommand(Control element, ICommand? value) => element.SetValue(GoToPageCommandProperty, value);

	public static ICommand? GetDeleteCommand(Control element) => element.GetValue(DeleteCommandProperty);
	public static void SetDeleteCommand(Control element, ICommand? value) => element.SetValue(DeleteCommandProperty, value);

	/// <summary>The page number currently focused (or else the first selected), or <c>-1</c> when there is none.</summary>
	public static int FocusedPageIndex(Control grid)
	{
		// This returns -1 both when Pages is unset and when nothing is focused or selected.
		if (GetPages(grid) is not { } item) return -1;

		List<PageThumbnailViewModel> pages = [.. item];
		int focus = FocusIndex(grid, pages);
		if (focus < 0) focus = pages.FindIndex(p => p.PageModel.IsSelected);
		// The result is the thumbnail's PageIndex, not its position in the list; GoTo takes the
		// same kind of number.
		return focus < 0 ? -1 : pages[focus].PageIndex;
	}

	/// <summary>Selects one page, moves the keyboard focus there and brings it into view.</summary>
	public static bool GoTo(Control grid, int pageIndex)
	{
		if (GetPages(grid) is not { } item) return false;
		// Selection exists only after Pages has been set once, so an unwired panel returns false
		// here.
		if (grid.GetValue(SelectionProperty) is not { } selection) return false;

		List<PageThumbnailViewModel> pages = [.. item];
		// The list is searched by PageIndex, but the list position found is what Click and
		// MoveFocus receive.
		int index = pages.FindIndex(p => p.PageIndex == pageIndex);
		if (index < 0) return false;

		selection.Click([.. pages.Select(p => p.PageModel)], index, false, false);

		// Tab counts as keyboard navigation, so OnGotFocus sets KeyboardActive and the focus
		// indication stays visible.
		grid.Focus(NavigationMethod.Tab);
		MoveFocus(grid, index);
		return true;
	}

	#region wiring

	private static void OnPagesChanged(Control grid, AvaloniaPropertyChangedEventArgs args)
	{
		// Every change to Pages, including a change to null, replaces the selection object, so
		// nothing from the previous list carries over.
		grid.SetValue(SelectionProperty, new PageSelection());

		if (args.NewValue is null) return;
		// The handlers stay attached if Pages later becomes null; each handler then finds no pages
		// and returns early.
		if (grid.GetValue(HandlersAttachedProperty)) return;
		grid.SetValue(HandlersAttachedProperty, true);

		// Without this the panel itself could not take focus and would not receive key events.
		grid.Focusable = true;

		// Tunnelling lets the panel see a key before a focused child inside a thumbnail does.
		grid.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

		// Bubbling focus events also fire when focus moves between the panel's descendants, not
		// only onto the panel.
		grid.AddHandler(InputElement.GotFocusEvent, OnGotFocus, RoutingStrategies.Bubble);
		grid.AddHandler(InputElement.LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble);

		// The pointer handlers tunnel and also see events already handled, so the selection is
		// settled before the controls below act on the press.
		grid.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
		grid.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, true);
		grid.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);
	}

	#endregion

	#region mouse

	/// <summary>
	/// Focuses and selects the page the press landed on, or remembers the press as a held press
	/// (see <see cref="PendingClick"/>) when it is a plain press on a page already selected.
	/// </summary>
	private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Control grid) return;
		if (GetPages(grid) is not { } item) return;
		if (grid.GetValue(SelectionProperty) is not { } selection) return;

		// Any stale press is void: a fresh one supersedes it.
		grid.SetValue(PendingProperty, null);

		// A right or middle press still cleared any pending press above, but it changes nothing
		// else.
		if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;

		// A button's own handler owns its press.
		if (e.Source is not Visual source || source.FindAncestorOfType<Button>(true) is not null) return;

		List<PageModel> pages = [.. item.Select(p => p.PageModel)];

		Controls.Page? page = source.FindAncestorOfType<Controls.Page>(true);

		// A mouse press hides the keyboard focus indication, so the ShowFocus call below clears
		// HasKeyboardFocus on every page.
		grid.SetValue(KeyboardActiveProperty, false);

		// The tuple default makes a page that is not in the list give -1 rather than throw.
		int index = page is null
			? -1
			: item.Select((p, i) => (p, i)).FirstOrDefault(x => x.p.PageIndex == page.PageIndex, (null!, -1)).i;
		// The keyboard focus follows the press even when the selection change is deferred to
		// release.
		if (index >= 0) SetFocusIndex(grid, [.. item], index);
		grid.Focus(NavigationMethod.Pointer);
		ShowFocus(grid);

		// A press beside the thumbnails clears the selection, unless it lands on a scrollbar.
		if (page is null)
		{
			// Pressing a scrollbar must not clear the selection.
			if (source.FindAncestorOfType<ScrollBar>(true) is null)
				selection.Clear(pages);
			return;
		}

		// A thumbnail whose PageIndex is not in Pages is ignored.
		if (index < 0) return;

		// Cmd on macOS and Ctrl elsewhere toggles single pages; Shift extends a range.
		KeyModifiers extend = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		bool range = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		bool each = e.KeyModifiers.HasFlag(extend);

		// A plain press on a selected page may be the start of a drag: it is only committed on release.
		if (!range && !each && pages[index].IsSelected)
		{
			// The position is taken in panel coordinates, the same coordinates OnPointerMoved
			// compares against.
			grid.SetValue(PendingProperty, new PendingClick(index, e.GetPosition(grid)));
			return;
		}

		// Modified presses, and plain presses on unselected pages, are committed immediately.
		selection.Click(pages, index, range, each);
	}

	/// <summary>
	/// A held press turns into a drag once the pointer travels past <see cref="MoveThreshold"/>,
	/// which leaves the selection alone.
	/// </summary>
	private static void OnPointerMoved(object? sender, PointerEventArgs e)
	{
		if (sender is not Control grid) return;
		if (grid.GetValue(PendingProperty) is not { } pending) return;

		Point p = e.GetPosition(grid);
		// Each axis is checked on its own. From (100,50), moving to (104,55) stays a press (4 and
		// 5 are below 6), but moving to (106,50) reaches 6 and becomes a drag.
		if (Math.Abs(p.X - pending.At.X) >= MoveThreshold || Math.Abs(p.Y - pending.At.Y) >= MoveThreshold)
			grid.SetValue(PendingProperty, null);
	}

	/// <summary>
	/// A held press that is released without having moved was not a drag: it is committed then, as a
	/// plain click, which leaves the pressed page selected alone.
	/// </summary>
	private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		if (sender is not Control grid) return;
		if (grid.GetValue(PendingProperty) is not { } pending) return;

		if (GetPages(grid) is not { } item) return;
		if (grid.GetValue(SelectionProperty) is not { } selection) return;

		// The pending press is cleared before committing, so it is committed at most once.
		grid.SetValue(PendingProperty, null);
		// The index is the list position recorded at press time.
		selection.Click([.. item.Select(p => p.PageModel)], pending.Index, false, false);
	}

	/// <summary>A press being held, and where it began, for telling a click apart from a drag.</summary>
	private sealed record PendingClick(int Index, Point At);

	#endregion

	#region keyboard

	private static void OnLostFocus(object? sender, RoutedEventArgs e)
	{
		// Clearing HasKeyboardFocus depends on IsKeyboardFocusWithin, which is only reliable once
		// the new focus owner is set.
		if (sender is not Control grid) return;

		// Deferred one dispatcher tick, so the focus has settled on its new owner.
		Dispatcher.UIThread.Post(() => ShowFocus(grid));
	}

	private static void OnGotFocus(object? sender, FocusChangedEventArgs e)
	{
		if (sender is not Control grid) return;
		if (GetPages(grid) is not { } item) return;

		// Focus arriving from the keyboard puts the keyboard focus on a page: the one it was on,
		// else the first selected one, else the first.
		if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
		{
			// An earlier focus is kept if its page is still in the list, so tabbing back returns
			// to it.
			List<PageThumbnailViewModel> pages = [.. item];
			if (FocusIndex(grid, pages) < 0)
			{
				int selected = pages.FindIndex(p => p.PageModel.IsSelected);
				SetFocusIndex(grid, pages, selected >= 0 ? selected : 0);
			}
			grid.SetValue(KeyboardActiveProperty, true);
		}
		// Pointer focus also runs ShowFocus, which leaves the indication hidden because
		// KeyboardActive is false.
		ShowFocus(grid);
	}

	private static void OnKeyDown(object? sender, KeyEventArgs e)
	{
		if (sender is not Control grid) return;
		if (GetPages(grid) is not { } item) return;
		if (grid.GetValue(SelectionProperty) is not { } selection) return;

		List<PageThumbnailViewModel> pages = [.. item];
		// An empty list leaves every key unhandled.
		if (pages.Count == 0) return;

		List<PageModel> models = [.. pages.Select(p => p.PageModel)];

		KeyModifiers extend = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		bool range = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		bool each = e.KeyModifiers.HasFlag(extend);

		int focus = FocusIndex(grid, pages);
		// With no focused page, keys act on the first selected page, or else on the first page.
		if (focus < 0) focus = models.FindIndex(m => m.IsSelected) is var selected && selected >= 0 ? selected : 0;

		// Stays null when a neighbour lookup finds nothing, and then only the key is consumed.
		int? next;

		switch (e.Key)
		{
			case Key.Home:
				// Ctrl+Home and Ctrl+End (Cmd on macOS) are left unhandled; Ctrl+Up and Ctrl+Down
				// are treated the same way below.
				if (each) return;
				next = 0;
				break;
			case Key.End:
				if (each) return;
				next = pages.Count - 1;
				break;
			case Key.PageUp:
				next = ScreenNeighbour(grid, pages, focus, -1);
				break;
			case Key.PageDown:
				next = ScreenNeighbour(grid, pages, focus, 1);
				break;

			case Key.Left:
				// Ctrl+arrow is consumed even when there is no move command or it cannot run.
				if (each) { MoveChosenPages(grid, models, focus, step: -1); e.Handled = true; return; }
				next = focus - 1;
				break;
			case Key.Right:
				if (each) { MoveChosenPages(grid, models, focus, step: 1); e.Handled = true; return; }
				next = focus + 1;
				break;
			case Key.Up:
				if (each) return;
				next = RowNeighbour(grid, pages, focus, -1);
				break;
			case Key.Down:
				if (each) return;
				next = RowNeighbour(grid, pages, focus, 1);
				break;

			case Key.Enter:
				// The command receives the list position of the focus, not the page's PageIndex.
				if (GetGoToPageCommand(grid) is not { } goTo || !goTo.CanExecute(focus)) return;
				goTo.Execute(focus);
				e.Handled = true;
				return;

			case Key.Back:
			case Key.Delete:
				// Only the plain key.
				if (e.KeyModifiers != KeyModifiers.None) return;
				// With no command the key is left to route; a command that cannot execute still
				// consumes it.
				if (GetDeleteCommand(grid) is not { } delete) return;
				if (delete.CanExecute(null)) delete.Execute(null);
				e.Handled = true;
				return;

			case Key.Space:
				// Holding the toggle modifier turns Shift+Space into a toggle rather than a range.
				selection.Click(models, focus, range && !each, each);
				MoveFocus(grid, focus);
				e.Handled = true;
				return;

			case Key.Escape:
				// Escape keeps routing when nothing is selected.
				if (!models.Any(m => m.IsSelected)) return;
				selection.Clear(models);
				e.Handled = true;
				return;

			case Key.A when each:
				// Select-all sets the models directly, without going through the selection object.
				models.ForEach(m => m.IsSelected = true);
				e.Handled = true;
				return;
			default:
				return;
		}

		// Navigation keys are consumed before the bounds check, so Left on the first page (next =
		// -1) is swallowed and nothing changes.
		e.Handled = true;

		if (next is not { } n || n < 0 || n >= pages.Count) return;

		// Moving the focus also selects: it extends the range with Shift, and otherwise selects
		// only that page.
		selection.Click(models, n, range, false);
		MoveFocus(grid, n);
	}

	/// <summary>
	/// Where the keyboard focus is, as an index into <paramref name="pages"/>, or <c>-1</c>.
	/// Matched by identity.
	/// </summary>
	private static int FocusIndex(Control grid, IReadOnlyList<PageThumbnailViewModel> pages)
	{
		if (grid.GetValue(FocusPageProperty) is not { } focus) return -1;
		// Matching by reference keeps the focus on the same page after the list is rebuilt in a
		// new order.
		return pages.ToList().FindIndex(p => ReferenceEquals(p.PageModel, focus));
	}

	private static void SetFocusIndex(Control grid, IReadOnlyList<PageThumbnailViewModel> pages, int index)
	{
		// An index outside the list clears the focus instead of throwing.
		grid.SetValue(FocusPageProperty, index >= 0 && index < pages.Count ? pages[index].PageModel : null);
	}

	/// <summary>
	/// Puts the keyboard focus on the page without selecting it, and brings it into view.
	/// </summary>
	private static void MoveFocus(Control grid, int index)
	{
		if (GetPages(grid) is { } item)
			SetFocusIndex(grid, [.. item], index);

		grid.SetValue(KeyboardActiveProperty, true);
		ShowFocus(grid);
		// BringIntoView receives the list position of the thumbnail.
		BringIntoView(grid, index);
	}

	/// <summary>
	/// Asks for the chosen pages to be moved one step earlier (<paramref name="step"/> &lt; 0) or
	/// later, then, once the list has been rebuilt, shows the focus where it has gone.
	/// </summary>
	private static void MoveChosenPages(Control grid, IReadOnlyList<PageModel> models, int focus, int step)
	{
		// A negative step uses the earlier command; zero or a positive step uses the later one.
		ICommand? command = step < 0 ? GetMoveEarlierCommand(grid) : GetMoveLaterCommand(grid);
		if (command is null || !command.CanExecute(null)) return;

		grid.SetValue(KeyboardActiveProperty, true);
		command.Execute(null);

		// The fixed delay gives the reordered Pages time to arrive. The page is then found again
		// by reference at its new position.
		DispatcherTimer.RunOnce(() =>
		{
			if (GetPages(grid) is { } item && FocusIndex(grid, [.. item]) is var index and >= 0)
			{
				ShowFocus(grid);
				BringIntoView(grid, index);
			}
		}, TimeSpan.FromMilliseconds(250));
	}

	/// <summary>
	/// Shows the focus on exactly the thumbnail the keyboard is on, on no other, and gives the
	/// panel that thumbnail's accessible name.
	/// </summary>
	private static void ShowFocus(Control grid)
	{
		if (GetPages(grid) is not { } item) return;
		List<PageThumbnailViewModel> pages = [.. item];
		int focus = FocusIndex(grid, pages);
		// The indication needs both a keyboard-driven state and focus inside the panel, so
		// clicking elsewhere hides it.
		bool active = grid.GetValue(KeyboardActiveProperty) && grid.IsKeyboardFocusWithin;

		// Every page is written, so at most one shows focus and stale flags are cleared.
		foreach (var (p, i) in pages.Select((p, i) => (p, i)))
			p.PageModel.HasKeyboardFocus = active && i == focus;

		// The accessible name is updated even while the indication is hidden.
		AutomationProperties.SetName(grid, focus >= 0 ? pages[focus].AccessibleName : null);
	}

	/// <summary>Scrolls the container until the thumbnail is visible.</summary>
	private static void BringIntoView(Control grid, int index)
	{
		// An ItemsRepeater can create the element for a page that is not materialised yet.
		if (grid.GetVisualDescendants().OfType<ItemsRepeater>().FirstOrDefault() is { } repeater)
		{
			// The repeater index is the list position.
			repeater.GetOrCreateElement(index).BringIntoView();
			return;
		}

		// Without a repeater, the PageIndex at that list position is compared with the control's
		// PageIndex, so only presented thumbnails can be scrolled to.
		if (GetPages(grid)?.ElementAtOrDefault(index) is { } target
			&& grid.GetVisualDescendants().OfType<Controls.Page>().FirstOrDefault(p => p.PageIndex == target.PageIndex) is { } page)
			page.BringIntoView();
	}

	/// <summary>
	/// Where every presented thumbnail is, in the panel's own coordinates.  Virtualized thumbnails
	/// that are out of sight have no presenter and so no place.
	/// </summary>
	private static Dictionary<int, Rect> ShownPages(Control grid, IReadOnlyList<PageThumbnailViewModel> pages)
	{
		// The keys are list positions into pages.
		Dictionary<int, Rect> shown = [];

		if (grid.GetVisualDescendants().OfType<ItemsRepeater>().FirstOrDefault() is { } repeater)
		{
			for (int i = 0; i < pages.Count; i++)
			{
				// Unrealized items return no element and are skipped.
				if (repeater.TryGetElement(i) is not { } element) continue;
				if (element.GetVisualDescendants().OfType<Controls.Page>().FirstOrDefault() is not { } page) continue;
				// TranslatePoint gives null when the page is not in the panel's visual tree, and
				// such a page is left out.
				if (page.TranslatePoint(default, grid) is not { } o) continue;
				shown[i] = new Rect(o, page.Bounds.Size);
			}
		}
		else
		{
			foreach (Controls.Page page in grid.GetVisualDescendants().OfType<Controls.Page>())
			{
				// The control is mapped back to its list position through PageIndex.
				int i = pages.Select((p, idx) => (p, idx)).FirstOrDefault(x => x.p.PageIndex == page.PageIndex, (null!, -1)).idx;
				if (i < 0) continue;
				if (page.TranslatePoint(default, grid) is not { } o) continue;
				shown[i] = new Rect(o, page.Bounds.Size);
			}
		}

		return shown;
	}

	/// <summary>
	/// The closest thumbnail in the row above (<paramref name="direction"/> = -1) or below (1) the one
	/// being left, by their positions rather than by arithmetic on a multi-column layout.  With no
	/// presented row in that direction it steps by the number of thumbnails in the current row, and
	/// returns <c>null</c> past the ends of the list.
	/// </summary>
	private static int? RowNeighbour(Control grid, IReadOnlyList<PageThumbnailViewModel> pages, int focus, int direction)
	{
		Dictionary<int, Rect> shown = ShownPages(grid, pages);
		// If the focused thumbnail is not presented, there is no geometry to use, so the focus
		// steps one thumbnail and stops at the ends.
		if (!shown.TryGetValue(focus, out Rect from)) return Math.Clamp(focus + direction, 0, pages.Count - 1);

		// Only thumbnails beyond the tolerance count, so slight offsets within the current row are
		// not taken as another row.
		List<KeyValuePair<int, Rect>> next = shown.Where(p =>
			direction < 0 ? p.Value.Top < from.Top - RowTolerance : p.Value.Top > from.Top + RowTolerance).ToList();

		if (next.Count == 0)
		{
			// The count includes the focused thumbnail, so it is at least 1 whenever this line
			// runs.
			int columns = shown.Count(p => Math.Abs(p.Value.Top - from.Top) <= RowTolerance);
			int stepped = focus + direction * Math.Max(1, columns);
			// In a last visible row of 3 columns, Down from 7 gives 10; from 18 of 20 it gives 21,
			// so null and nothing moves.
			return stepped < 0 || stepped >= pages.Count ? null : stepped;
		}

		// The nearest row: the highest top above, or the lowest top below.
		double rowTop = direction < 0 ? next.Max(p => p.Value.Top) : next.Min(p => p.Value.Top);

		// With rows at tops 0 and 210, each three wide, Down from index 1 keeps tops within 12 of
		// 210 and picks the one whose centre X is closest, index 4.
		return next.Where(p => Math.Abs(p.Value.Top - rowTop) <= RowTolerance)
			.OrderBy(p => Math.Abs(p.Value.Center.X - from.Center.X)).First().Key;
	}

	/// <summary>
	/// The thumbnail a screen away, in the same column: the rows a screen holds times the thumbnails
	/// in a row, clamped at the ends of the list.  A row is taken to be one thumbnail's height plus 16.
	/// </summary>
	private static int? ScreenNeighbour(Control grid, IReadOnlyList<PageThumbnailViewModel> pages, int focus, int direction)
	{
		Dictionary<int, Rect> shown = ShownPages(grid, pages);
		if (!shown.TryGetValue(focus, out Rect from)) return Math.Clamp(focus + direction, 0, pages.Count - 1);

		// Thumbnails whose tops are within the row tolerance of the focused one give the column
		// count.
		int columns = Math.Max(1, shown.Count(p => Math.Abs(p.Value.Top - from.Top) <= RowTolerance));

		// A ScrollViewer's viewport height, otherwise the panel's own height.
		double screenHeight = grid is ScrollViewer sv ? sv.Viewport.Height : grid.Bounds.Height;
		// A viewport of 800 with 184-high thumbnails gives 800 / 200 = 4 rows. With 3 columns,
		// PgDn from 5 targets 17, clamped to the last index.
		int rows = Math.Max(1, (int)(screenHeight / Math.Max(1, from.Height + 16)));
		return Math.Clamp(focus + direction * columns * rows, 0, pages.Count - 1);
	}

	#endregion
}
