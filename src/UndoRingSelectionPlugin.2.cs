/*
 * Makes a player confirm a ring pick or an upgrade skip before the game acts on it. Harmony
 * prefixes on the card button's click and submit handlers, and on the menu's skip handler, hold
 * the input and return false. They record it in one shared PendingChoice and show a confirmation
 * panel inside the upgrade screen. Confirm replays the held call through reflection on the menu's
 * native callbacks. Cancel, and postfixes on draft generation, card setup and menu close, discard
 * the pending choice and detach its panel. The frame textures behind the panel and buttons are
 * built once on first use and destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsUndoRingSelection;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class UndoRingSelectionPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.galdavex.stonewards.undoringselection";
    public const string PluginName = "Undo Ring Selection";
    public const string PluginVersion = "0.1.2";

    /// <summary>
    /// Set in Awake so the static patch methods can reach the plugin's Logger.
    /// </summary>
    private static UndoRingSelectionPlugin _plugin;
    private static ConfigEntry<bool> _enabled;
    private Harmony _harmony;
    /// <summary>
    /// Resolved once in Awake; Confirm invokes these to replay the real action after the player
    /// agrees.
    /// </summary>
    private static MethodInfo _onUpgradeClicked;
    private static MethodInfo _onSkipClicked;
    /// <summary>
    /// True only while Confirm replays OnSkipClicked, so the skip prefix lets that replayed call
    /// through instead of holding it again.
    /// </summary>
    private static bool _confirmingSkip;
    /// <summary>
    /// The single held choice, shared by ring and skip requests; null means no confirmation panel
    /// is open.
    /// </summary>
    private static PendingChoice _pending;
    private static readonly Color FrameGold = new(0.72f, 0.64f, 0.48f, 1f);
    private static readonly Color FrameHoverGold = new(0.97f, 0.85f, 0.60f, 1f);
    private static readonly Color WindowBackground = new(19f / 255f, 23f / 255f, 32f / 255f, 0.98f);
    private static readonly Color HeaderBackground = new(76f / 255f, 46f / 255f, 48f / 255f, 1f);
    /// <summary>
    /// Each frame texture is 32x32. CornerSlice keeps the 12 outer pixels of each side unstretched,
    /// which covers the staircase corner (up to 8 pixels in) plus its 2-pixel border.
    /// </summary>
    private const int FrameTextureSize = 32;
    private const int CornerSlice = 12;
    private static Texture2D _windowFrame, _confirmFrame, _confirmHoverFrame, _cancelFrame, _cancelHoverFrame;

    private void Awake()
    {
        _plugin = this;
        _enabled = Config.Bind("General", "Enabled", true,
            "Require confirmation before manually selecting a ring or skipping an upgrade choice.");
        _onUpgradeClicked = AccessTools.Method(typeof(RogueLikeUpgradeMenu), "OnUpgradeClicked");
        _onSkipClicked = AccessTools.Method(typeof(RogueLikeUpgradeMenu), "OnSkipClicked", Type.EmptyTypes);
        // If either callback is missing, Awake returns before PatchAll, so no patch is installed
        // and the game runs unchanged.
        if (_onUpgradeClicked == null || _onSkipClicked == null)
        {
            Logger.LogError("One of Stonewards' upgrade/skip callbacks was not found. Plugin disabled for this game version.");
            return;
        }

        try
        {
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(UndoRingSelectionPlugin).Assembly);
            // Formats each parameter as "Type name" for the load message, e.g. "UpgradeDraftChoice
            // choice".
            var signature = Array.ConvertAll(_onUpgradeClicked.GetParameters(), parameter => parameter.ParameterType.Name + " " + parameter.Name);
            Logger.LogInfo("Undo Ring Selection " + PluginVersion + " loaded. Native callback (" + string.Join(", ", signature) + "); card clicks intercepted before PerformAction.");
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to install ring-choice patches: " + ex);
            // Removes any patches PatchAll applied before it threw, so a partial install doesn't
            // stay active.
            _harmony?.UnpatchSelf();
        }
    }

    private void OnDestroy()
    {
        // Cancel runs before the textures are destroyed, so the panel is detached while its
        // backgrounds still exist.
        Cancel();
        DisposeFrameTextures();
        _harmony?.UnpatchSelf();
    }

    /// <summary>
    /// Holds a ring selection for confirmation. Returning false makes the Harmony prefix skip the
    /// original method; returning true lets the vanilla click proceed. Falls through to vanilla
    /// when disabled, when there is no menu, or when an upgrade is already selected.
    /// </summary>
    private static bool Intercept(RogueLikeUpgradeMenu menu, object[] args)
    {
        if (_enabled == null || !_enabled.Value || menu == null || menu.IsUpgradeSelected) return true;
        try
        {
            // A pending choice from a different menu is dropped first, so one panel never mixes
            // two menus.
            if (_pending != null && !ReferenceEquals(_pending.Menu, menu)) Cancel();
            // On the same menu the existing choice and panel are reused. Clicking a second ring
            // while the prompt is open therefore just replaces the held args and text.
            _pending ??= new PendingChoice { Menu = menu };
            _pending.IsSkip = false;
            // Cloned so that later changes to the caller's array can't alter what Confirm replays.
            _pending.Args = args != null ? (object[])args.Clone() : Array.Empty<object>();
            EnsurePanel(_pending);
            _pending.Title.text = "CONFIRM RING SELECTION";
            _pending.Description.text = "RING: " + DescribeSelection(menu, _pending.Args);
            _pending.Hint.text = "CHOOSE ANOTHER RING OR CANCEL THIS PICK";
            _plugin.Logger.LogDebug("Ring click held for confirmation; args=" + _pending.Args.Length);
            return false;
        }
        catch (Exception ex) { _plugin.Logger.LogError("Ring confirmation failed; allowing vanilla click: " + ex); Cancel(); return true; }
    }

    private static bool InterceptSkip(RogueLikeUpgradeMenu menu)
    {
        // The _confirmingSkip check comes first so that the skip replayed from Confirm reaches the
        // game. The skip is also only held while the menu is open and nothing is selected yet.
        if (_confirmingSkip || _enabled == null || !_enabled.Value || menu == null || !menu.IsOpen || menu.IsUpgradeSelected) return true;
        try
        {
            if (_pending != null && !ReferenceEquals(_pending.Menu, menu)) Cancel();
            _pending ??= new PendingChoice { Menu = menu };
            _pending.IsSkip = true;
            // Skips take no arguments; Confirm invokes OnSkipClicked with null.
            _pending.Args = null;
            EnsurePanel(_pending);
            _pending.Title.text = "CONFIRM SKIPPING UPGRADE";
            _pending.Description.text = "SKIP THIS RING SELECTION?";
            _pending.Hint.text = "CANCEL TO KEEP YOUR CURRENT UPGRADE OFFERS";
            _plugin.Logger.LogDebug("Manual skip held for confirmation.");
            return false;
        }
        catch (Exception ex) { _plugin.Logger.LogError("Skip confirmation failed; allowing vanilla skip: " + ex); Cancel(); return true; }
    }

    /// <summary>
    /// Builds the confirmation UI once per choice and stores its labels on the choice. A panel that
    /// exists but has been detached (null parent) counts as missing and is rebuilt.
    /// </summary>
    private static void EnsurePanel(PendingChoice choice)
    {
        if (choice.Panel != null && choice.Panel.parent != null) return;
        var screen = choice.Menu.rogueLikeUpgradeScreen;
        // Throwing here is caught by Intercept or InterceptSkip, which then fall back to the
        // vanilla action.
        if (screen == null) throw new InvalidOperationException("rogueLikeUpgradeScreen is unavailable");
        EnsureFrameTextures();

        // The anchor covers the whole screen only to center the panel. PickingMode.Ignore lets
        // clicks outside the panel reach the cards underneath, which is how another ring can be
        // chosen while the prompt is open.
        var anchor = new VisualElement { name = "stonewards-undo-ring-selection-anchor", pickingMode = PickingMode.Ignore };
        anchor.style.position = Position.Absolute;
        anchor.style.left = 0; anchor.style.right = 0; anchor.style.top = 0; anchor.style.bottom = 0;
        anchor.style.alignItems = Align.Center;
        anchor.style.justifyContent = Justify.Center;

        var panel = new VisualElement { name = "stonewards-undo-ring-selection-confirmation" };
        panel.style.position = Position.Relative;
        panel.style.width = 680;
        // Caps the 680-pixel width at 95% of the screen. flexShrink lets the panel narrow on small
        // displays.
        panel.style.maxWidth = Length.Percent(95f);
        panel.style.height = 230;
        panel.style.flexShrink = 1;
        panel.style.backgroundColor = Color.clear;
        ApplyPixelFrame(panel, _windowFrame);
        anchor.Add(panel);

        var header = new VisualElement { pickingMode = PickingMode.Ignore };
        header.style.position = Position.Absolute;
        // The 12-pixel insets sit just inside the frame's 2-pixel border and its 8-pixel staircase
        // corners.
        header.style.left = 12; header.style.right = 12; header.style.top = 12;
        header.style.height = 53;
        header.style.backgroundColor = HeaderBackground;
        panel.Add(header);

        var divider = new VisualElement { pickingMode = PickingMode.Ignore };
        divider.style.position = Position.Absolute;
        divider.style.left = 11; divider.style.right = 11; divider.style.top = 65;
        divider.style.height = 2;
        divider.style.backgroundColor = FrameGold;
        panel.Add(divider);

        // The initial texts are placeholders; Intercept and InterceptSkip overwrite them right
        // after this method returns.
        var title = new Label("CONFIRM RING SELECTION") { name = "stonewards-ring-confirm-title", pickingMode = PickingMode.Ignore };
        title.style.position = Position.Absolute;
        title.style.left = 22; title.style.right = 22; title.style.top = 16;
        title.style.height = 44;
        title.style.fontSize = 25;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.color = new Color(1f, 0.88f, 0.66f, 1f);
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        panel.Add(title);

        var selected = new Label("RING SELECTED") { name = "stonewards-ring-confirm-selected", pickingMode = PickingMode.Ignore };
        selected.style.position = Position.Absolute;
        selected.style.left = 28; selected.style.right = 28; selected.style.top = 81;
        selected.style.height = 37;
        selected.style.fontSize = 23;
        selected.style.unityFontStyleAndWeight = FontStyle.Bold;
        selected.style.color = new Color(0.99f, 0.98f, 0.92f, 1f);
        selected.style.unityTextAlign = TextAnchor.MiddleCenter;
        panel.Add(selected);

        var hint = new Label("CHOOSE ANOTHER RING OR CANCEL THIS PICK") { pickingMode = PickingMode.Ignore };
        hint.style.position = Position.Absolute;
        hint.style.left = 25; hint.style.right = 25; hint.style.top = 124;
        hint.style.height = 25;
        hint.style.fontSize = 17;
        hint.style.unityFontStyleAndWeight = FontStyle.Bold;
        hint.style.color = new Color(0.76f, 0.77f, 0.78f, 1f);
        hint.style.unityTextAlign = TextAnchor.MiddleCenter;
        panel.Add(hint);

        var footer = new VisualElement();
        footer.style.position = Position.Absolute;
        footer.style.left = 14; footer.style.right = 14; footer.style.bottom = 15;
        footer.style.height = 53;
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.justifyContent = Justify.Center;
        panel.Add(footer);

        // The lambda captures the menu, and Confirm ignores the click if _pending no longer
        // belongs to that menu.
        var confirm = CreateGameButton("CONFIRM", () => Confirm(choice.Menu), _confirmFrame, _confirmHoverFrame);
        var cancel = CreateGameButton("CANCEL", Cancel, _cancelFrame, _cancelHoverFrame);
        footer.Add(confirm);
        footer.Add(cancel);

        screen.Add(anchor);
        // Panel stores the anchor, not the inner panel, so Cancel's RemoveFromHierarchy removes
        // the whole overlay.
        choice.Panel = anchor;
        choice.Title = title;
        choice.Description = selected;
        choice.Hint = hint;
    }

    /// <summary>
    /// Creates a framed button. Its background texture swaps between the normal and hover frames as
    /// the pointer enters and leaves.
    /// </summary>
    private static Button CreateGameButton(string text, Action onClick, Texture2D normal, Texture2D hover)
    {
        var button = new Button(onClick) { text = text };
        // Removing the default Unity button class drops its stock look, so only the pixel frame
        // and the inline styles below apply.
        button.RemoveFromClassList("unity-button");
        button.style.width = 216;
        button.style.maxWidth = Length.Percent(46f);
        button.style.height = 49;
        button.style.marginLeft = 8;
        button.style.marginRight = 8;
        button.style.paddingLeft = 5;
        button.style.paddingRight = 5;
        button.style.paddingTop = 0;
        button.style.paddingBottom = 0;
        button.style.flexShrink = 1;
        button.style.fontSize = 22;
        button.style.unityFontStyleAndWeight = FontStyle.Bold;
        button.style.unityTextAlign = TextAnchor.MiddleCenter;
        button.style.color = new Color(0.98f, 0.95f, 0.87f, 1f);

        ApplyPixelFrame(button, normal);
        button.RegisterCallback<PointerEnterEvent>(_ =>
        {
            button.style.backgroundImage = new StyleBackground(hover);
            button.style.color = new Color(1f, 0.98f, 0.85f, 1f);
        });
        button.RegisterCallback<PointerLeaveEvent>(_ =>
        {
            button.style.backgroundImage = new StyleBackground(normal);
            button.style.color = new Color(0.98f, 0.95f, 0.87f, 1f);
        });
        return button;
    }

    /// <summary>
    /// Draws the element with a 9-slice frame texture. Borders and radii are zeroed so the texture
    /// alone forms the outline.
    /// </summary>
    private static void ApplyPixelFrame(VisualElement element, Texture2D frame)
    {
        element.style.backgroundColor = Color.clear;
        element.style.backgroundImage = new StyleBackground(frame);
        element.style.unitySliceLeft = CornerSlice;
        element.style.unitySliceRight = CornerSlice;
        element.style.unitySliceTop = CornerSlice;
        element.style.unitySliceBottom = CornerSlice;
        element.style.borderTopWidth = 0;
        element.style.borderBottomWidth = 0;
        element.style.borderLeftWidth = 0;
        element.style.borderRightWidth = 0;
        element.style.borderTopLeftRadius = 0;
        element.style.borderTopRightRadius = 0;
        element.style.borderBottomLeftRadius = 0;
        element.style.borderBottomRightRadius = 0;
    }

    private static void EnsureFrameTextures()
    {
        // All five textures are created together, so a non-null window frame means the set exists.
        // DisposeFrameTextures nulls them all, so they are rebuilt on next use.
        if (_windowFrame != null) return;
        _windowFrame = CreateFrameTexture(WindowBackground, FrameGold, "UndoRingSelection_Window");
        _confirmFrame = CreateFrameTexture(new Color(0.2f, 0.29f, 0.27f, 1f), FrameGold, "UndoRingSelection_Confirm");
        _confirmHoverFrame = CreateFrameTexture(new Color(0.28f, 0.38f, 0.32f, 1f), FrameHoverGold, "UndoRingSelection_ConfirmHover");
        _cancelFrame = CreateFrameTexture(new Color(0.28f, 0.23f, 0.27f, 1f), FrameGold, "UndoRingSelection_Cancel");
        _cancelHoverFrame = CreateFrameTexture(new Color(0.38f, 0.28f, 0.33f, 1f), FrameHoverGold, "UndoRingSelection_CancelHover");
    }

    /// <summary>
    /// Maps distance from an edge to how far the corner is cut in, in 2-pixel steps. Distances 0–1
    /// give 8, 2–3 give 6, 4–5 give 4, 6–7 give 2, and 8 or more give 0.
    /// </summary>
    private static int StairInset(int distanceFromEdge)
    {
        if (distanceFromEdge < 2) return 8;
        if (distanceFromEdge < 4) return 6;
        if (distanceFromEdge < 6) return 4;
        if (distanceFromEdge < 8) return 2;
        return 0;
    }

    /// <summary>
    /// Tells whether a pixel lies inside the frame shape, a square with stepped corners. For
    /// example, (0,0) has edgeX 0 and edgeY 0, and 0 &gt;= StairInset(0)=8 fails, so it is outside.
    /// (8,0) passes both tests, so it is inside. Coordinates off the texture count as outside.
    /// </summary>
    private static bool InsideStaircase(int x, int y)
    {
        if (x < 0 || y < 0 || x >= FrameTextureSize || y >= FrameTextureSize) return false;
        // Folding each coordinate to its distance from the nearer edge makes all four corners
        // symmetric.
        int edgeX = Mathf.Min(x, FrameTextureSize - 1 - x);
        int edgeY = Mathf.Min(y, FrameTextureSize - 1 - y);
        return edgeX >= StairInset(edgeY) && edgeY >= StairInset(edgeX);
    }

    /// <summary>
    /// Paints the staircase shape: transparent outside, edge color within 2 pixels of the outline,
    /// fill color elsewhere.
    /// </summary>
    private static Texture2D CreateFrameTexture(Color fill, Color edge, string name)
    {
        var texture = new Texture2D(FrameTextureSize, FrameTextureSize, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[FrameTextureSize * FrameTextureSize];
        for (int y = 0; y < FrameTextureSize; y++)
        {
            for (int x = 0; x < FrameTextureSize; x++)
            {
                if (!InsideStaircase(x, y))
                {
                    pixels[y * FrameTextureSize + x] = Color.clear;
                }
                else
                {
                    // A pixel counts as fill only if all four neighbours 2 pixels away are also
                    // inside, which makes a 2-pixel border. For example, (16,1) is edge because
                    // (16,-1) is outside, while (16,2) is fill.
                    bool inner = InsideStaircase(x - 2, y) && InsideStaircase(x + 2, y) && InsideStaircase(x, y - 2) && InsideStaircase(x, y + 2);
                    pixels[y * FrameTextureSize + x] = inner ? fill : edge;
                }
            }
        }
        texture.SetPixels(pixels);
        // Builds no mipmaps, which point filtering doesn't need, and marks the texture no longer
        // readable, which drops the CPU copy of the pixels.
        texture.Apply(false, true);
        return texture;
    }

    private static void DisposeFrameTextures()
    {
        foreach (var texture in new Texture2D[] { _windowFrame, _confirmFrame, _confirmHoverFrame, _cancelFrame, _cancelHoverFrame })
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
        }
        _windowFrame = _confirmFrame = _confirmHoverFrame = _cancelFrame = _cancelHoverFrame = null;
    }

    private static void Confirm(RogueLikeUpgradeMenu menu)
    {
        var pending = _pending;
        // Ignores stale buttons whose menu no longer matches the pending choice.
        if (pending == null || !ReferenceEquals(pending.Menu, menu)) return;
        try
        {
            if (pending.IsSkip)
            {
                // Set before invoking so that the skip prefix, entered again through
                // OnSkipClicked, passes the call to the game.
                _confirmingSkip = true;
                _onSkipClicked.Invoke(menu, null);
                _plugin.Logger.LogInfo("Confirmed skip through native OnSkipClicked.");
            }
            else
            {
                // No flag is needed here because this class's card prefixes sit on the button's
                // OnClicked and OnSubmitted, not on OnUpgradeClicked itself.
                _onUpgradeClicked.Invoke(menu, pending.Args);
                _plugin.Logger.LogInfo("Confirmed ring through native OnUpgradeClicked.");
            }
            // Reached only when the invoke succeeds. On an exception the panel stays open, so the
            // player can try again or cancel.
            Cancel();
        }
        catch (TargetInvocationException ex) { _plugin.Logger.LogError("Vanilla upgrade/skip callback threw: " + (ex.InnerException ?? ex)); }
        catch (Exception ex) { _plugin.Logger.LogError("Could not confirm upgrade/skip choice: " + ex); }
        finally { _confirmingSkip = false; }
    }

    /// <summary>
    /// _pending is cleared before the panel is removed, so the shared state is already reset when
    /// the overlay leaves the tree.
    /// </summary>
    private static void Cancel()
    {
        var pending = _pending;
        _pending = null;
        pending?.Panel?.RemoveFromHierarchy();
    }

    /// <summary>
    /// Reads the clicked card's menu, animation flags and draft choice by reflection. A click is
    /// held only when the menu is open, nothing is selected, the card is neither showing nor
    /// hiding, and its draft choice is valid. Every other case returns true and lets the vanilla
    /// click run.
    /// </summary>
    private static bool InterceptCard(object card)
    {
        if (_enabled == null || !_enabled.Value || card == null) return true;
        try
        {
            var menu = ReadMember(card, "_upgradeMenu") as RogueLikeUpgradeMenu;
            if (menu == null || !menu.IsOpen || menu.IsUpgradeSelected) return true;
            if (ReadMember(card, "isShowing") is bool shown && shown) return true;
            if (ReadMember(card, "isHiding") is bool hidden && hidden) return true;

            var draft = ReadMember(card, "DraftChoice");
            if (!(draft is RogueLikeUpgradeManager.UpgradeDraftChoice choice) || !choice.IsValid) return true;
            // The draft choice becomes the single argument that Confirm later passes to
            // OnUpgradeClicked.
            return Intercept(menu, new object[] { choice });
        }
        catch (Exception ex)
        {
            _plugin?.Logger.LogError("Could not intercept native card click: " + ex);
            return true;
        }
    }

    /// <summary>
    /// Finds a readable ring name, trying in order: the on-screen card title, a name member on the
    /// upgrade, a localization method, and finally a prettified ID or ToString.
    /// </summary>
    private static string DescribeSelection(RogueLikeUpgradeMenu menu, object[] args)
    {
        if (args == null || args.Length == 0 || args[0] == null) return "CURRENT CHOICE";
        var selected = args[0];
        string id = GetUpgradeId(selected);
        // An index match applies only when the argument is an int. Card clicks pass an
        // UpgradeDraftChoice, so those match by upgrade ID instead.
        int index = selected is int i ? i : -1;
        var field = AccessTools.Field(typeof(RogueLikeUpgradeMenu), "upgradePopupController");
        var controller = field?.GetValue(menu) as UpgradePopupController;
        if (controller?.UpgradeButtons != null)
        {
            int current = 0;
            foreach (var buttonEntry in controller.UpgradeButtons)
            {
                // Null entries still advance the counter, so positions stay aligned with the
                // button list.
                if (buttonEntry == null) { current++; continue; }
                var match = index >= 0 ? current == index : !string.IsNullOrEmpty(id) && buttonEntry.DraftChoice.Upgrade != null && string.Equals(buttonEntry.DraftChoice.Upgrade.ID, id, StringComparison.Ordinal);
                if (match)
                {
                    var title = FindNativeCardTitle(buttonEntry);
                    if (!string.IsNullOrWhiteSpace(title)) return TruncateTitle(title);
                }
                current++;
            }
        }

        // Accepts either a wrapper exposing Upgrade or upgrade, or the upgrade object itself.
        var upgrade = ReadMember(selected, "Upgrade") ?? ReadMember(selected, "upgrade") ?? selected;
        foreach (var name in new[] { "LocalizedName", "localizedName", "DisplayName" })
        {
            var direct = ReadMember(upgrade, name)?.ToString();
            if (LooksLikeTitle(direct)) return TruncateTitle(direct);
        }
        foreach (var methodName in new[] { "GetLocalizedName", "GetLocalizedTitle" })
        {
            try
            {
                var method = AccessTools.Method(upgrade.GetType(), methodName, Type.EmptyTypes);
                var value = method?.Invoke(upgrade, null)?.ToString();
                if (LooksLikeTitle(value)) return TruncateTitle(value);
            }
            catch { }
        }

        var cleaned = id ?? selected.ToString();
        // For example, an ID like "fire_ring" becomes "fire ring", then "Fire Ring" after
        // title-casing.
        cleaned = cleaned.Replace('_', ' ').Replace('-', ' ').Trim();
        return TruncateTitle(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cleaned.ToLowerInvariant()));
    }

    /// <summary>
    /// Returns the upgrade's ID as text, looking through an Upgrade or upgrade member first.
    /// Returns null when no ID member is found.
    /// </summary>
    private static string GetUpgradeId(object value)
    {
        if (value == null) return null;
        var upgrade = ReadMember(value, "Upgrade") ?? ReadMember(value, "upgrade") ?? value;
        return ReadMember(upgrade, "ID")?.ToString();
    }

    /// <summary>
    /// Searches the card's instance fields, including non-public ones. Label fields named like a
    /// title come first; only then are all VisualElement fields walked.
    /// </summary>
    private static string FindNativeCardTitle(object card)
    {
        if (card == null) return null;
        var fields = card.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (var field in fields)
        {
            // If this UpgradeButton exposes its title as a direct Label, use that first.
            if (typeof(Label).IsAssignableFrom(field.FieldType) && (field.Name.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 || field.Name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var label = field.GetValue(card) as Label;
                string text = CleanGameText(label?.text);
                if (LooksLikeTitle(text)) return text;
            }
        }

        // Otherwise inspect the rendered visual tree.
        foreach (var field in fields)
        {
            if (!typeof(VisualElement).IsAssignableFrom(field.FieldType)) continue;
            string text = FindTitleInVisualTree(field.GetValue(card) as VisualElement, 0);
            if (LooksLikeTitle(text)) return text;
        }
        return null;
    }

    private static string FindTitleInVisualTree(VisualElement element, int depth)
    {
        // The depth cap of 12 bounds the recursion on deep or unusual trees.
        if (element == null || depth > 12) return null;
        if (element is Label label)
        {
            string text = CleanGameText(label.text);
            if (LooksLikeTitle(text)) return text;
        }
        for (int i = 0; i < element.childCount; i++)
        {
            string text = FindTitleInVisualTree(element[i], depth + 1);
            if (LooksLikeTitle(text)) return text;
        }
        return null;
    }

    /// <summary>
    /// Strips rich-text tags, e.g. "&lt;b&gt;Fire Ring&lt;/b&gt;" becomes "Fire Ring". Blank input
    /// gives null.
    /// </summary>
    private static string CleanGameText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return Regex.Replace(value, "<[^>]+>", "").Trim();
    }

    private static bool LooksLikeTitle(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = CleanGameText(value);
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Reject internal names, rarity labels, stats and other short badges.
        if (value.Length > 65) return false;
        if (value == "NEW" || value == "Common" || value == "Uncommon" || value == "Rare" || value == "Epic" || value == "Legendary") return false;
        if (value.Contains(":") || value.Contains(">") || value.Contains("%")) return false;
        // All-caps text is rejected, so "FIRE RING" fails while "Fire Ring" passes. Single-word
        // labels in caps, such as "NEW", are filtered out here too.
        if (value.Contains("_") || value == value.ToUpperInvariant()) return false;
        return true;
    }

    /// <summary>
    /// Keeps titles to 65 characters. A 70-character title becomes its first 62 characters plus
    /// "...", exactly 65.
    /// </summary>
    private static string TruncateTitle(string title)
    {
        if (title.Length > 65) return title.Substring(0, 62) + "...";
        return title;
    }

    /// <summary>
    /// Returns a field's value, or the same-named property's value if the field is missing or null.
    /// Any reflection error gives null, so callers treat failures as "not found".
    /// </summary>
    private static object ReadMember(object instance, string name)
    {
        if (instance == null) return null;
        var type = instance.GetType();
        try
        {
            var value = AccessTools.Field(type, name)?.GetValue(instance);
            if (value == null) value = AccessTools.Property(type, name)?.GetValue(instance, null);
            return value;
        }
        catch { return null; }
    }

    private sealed class PendingChoice
    {
        /// <summary>
        /// The menu whose action is held; every cancel path compares against it by reference.
        /// </summary>
        internal RogueLikeUpgradeMenu Menu;
        internal object[] Args;
        internal bool IsSkip;
        internal VisualElement Panel;
        internal Label Title, Description, Hint;
    }

    [HarmonyPatch]
    private static class CardClickPatch
    {
        /// <summary>
        /// Targets the OnClicked(ClickEvent) handler of UpgradePopupController's nested
        /// UpgradeButton type, found by name.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(AccessTools.Inner(typeof(UpgradePopupController), "UpgradeButton"), "OnClicked", new[] { typeof(ClickEvent) });
        private static bool Prefix(object __instance) => UndoRingSelectionPlugin.InterceptCard(__instance);
    }

    [HarmonyPatch]
    private static class CardSubmitPatch
    {
        private static MethodBase TargetMethod() => AccessTools.Method(AccessTools.Inner(typeof(UpgradePopupController), "UpgradeButton"), "OnSubmitted", new[] { typeof(NavigationSubmitEvent) });
        private static bool Prefix(object __instance, NavigationSubmitEvent evt)
        {
            if (UndoRingSelectionPlugin.InterceptCard(__instance)) return true;
            // When held, the submit event is also stopped so it doesn't travel on to other
            // handlers.
            evt?.StopPropagation();
            return false;
        }
    }

    [HarmonyPatch(typeof(RogueLikeUpgradeMenu), "OnSkipClicked")]
    private static class SkipClickedPatch
    {
        private static bool Prefix(RogueLikeUpgradeMenu __instance) => UndoRingSelectionPlugin.InterceptSkip(__instance);
    }

    [HarmonyPatch(typeof(RogueLikeUpgradeMenu), "OnUpgradeDraftGenerated")]
    private static class DraftGeneratedPatch
    {
        /// <summary>
        /// A new draft replaces the offers, so a choice held for this menu no longer matches what
        /// is shown and is dropped.
        /// </summary>
        private static void Postfix(RogueLikeUpgradeMenu __instance)
        {
            if (_pending != null && ReferenceEquals(_pending.Menu, __instance)) Cancel();
        }
    }

    [HarmonyPatch(typeof(UpgradePopupController), nameof(UpgradePopupController.Setup), new[] { typeof(List<RogueLikeUpgradeManager.UpgradeDraftChoice>) })]
    private static class CardsSetupPatch
    {
        // Runs after any card setup and cancels unconditionally, whichever menu is pending.
        private static void Postfix() => Cancel();
    }

    [HarmonyPatch(typeof(BaseMenu), nameof(BaseMenu.Close))]
    private static class MenuClosedPatch
    {
        private static void Postfix(BaseMenu __instance)
        {
            // Close is patched on BaseMenu, so other menu types are filtered out here.
            if (!(__instance is RogueLikeUpgradeMenu)) return;
            if (_pending != null && ReferenceEquals(__instance, _pending.Menu)) Cancel();
        }
    }
}
