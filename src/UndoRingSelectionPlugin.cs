/*
 * Adds a confirmation step to the roguelike upgrade menu: Harmony prefixes on the card click, card
 * submit and skip callbacks hold the player's choice in one static PendingChoice and show a framed
 * modal overlay inside the upgrade popup instead of letting the game's handler run. Confirming
 * replays the held choice by invoking the game's OnUpgradeClicked or OnSkipClicked through
 * reflection. Cancelling, regenerating the draft, setting up the cards again or closing the menu
 * drops the choice and removes the overlay. The ring name shown comes from the card's own labels
 * first, then from name-like members of the upgrade, then from its ID. The frame art is drawn at
 * runtime into small point-filtered textures stretched with nine-slice scaling.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsUndoRingSelection
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class UndoRingSelectionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf removes only the patches this plugin
        /// installed.
        /// </summary>
        public const string PluginGuid = "com.galdavex.stonewards.undoringselection";
        public const string PluginName = "Undo Ring Selection";
        public const string PluginVersion = "0.2.2";

        /// <summary>
        /// Static so the static Harmony callbacks can reach Logger; set in Awake before any patch
        /// is applied.
        /// </summary>
        private static UndoRingSelectionPlugin _plugin;
        /// <summary>
        /// Null until Awake binds it; every interceptor treats null as disabled and lets the game's
        /// handler run.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private Harmony _harmony;
        /// <summary>
        /// Resolved once in Awake. The ring callback itself has no patch, so invoking it from
        /// Confirm is never intercepted again.
        /// </summary>
        private static MethodInfo _onUpgradeClicked;
        private static MethodInfo _onSkipClicked;
        /// <summary>
        /// True only while Confirm is invoking the skip callback, so SkipClickedPatch lets that
        /// replayed call run.
        /// </summary>
        private static bool _confirmingSkip;
        /// <summary>
        /// At most one held choice across all menus; null means no dialog is shown.
        /// </summary>
        private static PendingChoice _pending;

        private static readonly Color FrameGold = new Color(0.860f, 0.730f, 0.450f, 1.0f);
        private static readonly Color FrameHoverGold = new Color(1.000f, 0.880f, 0.580f, 1.0f);
        private static readonly Color WindowBackground = new Color(12f / 255f, 18f / 255f, 28f / 255f, 0.995f);
        private static readonly Color HeaderBackground = new Color(92f / 255f, 46f / 255f, 50f / 255f, 1.0f);
        /// <summary>
        /// 32-pixel textures sliced 12 pixels in from each side, which covers the stepped corner
        /// (up to 8 pixels in) and its 2-pixel border, so only the straight edges stretch.
        /// </summary>
        private const int FrameTextureSize = 32;
        private const int CornerSlice = 12;
        /// <summary>
        /// Created together on first use by EnsureFrameTextures, shared by every panel and button,
        /// and destroyed in DisposeFrameTextures.
        /// </summary>
        private static Texture2D _windowFrame;
        private static Texture2D _confirmFrame;
        private static Texture2D _confirmHoverFrame;
        private static Texture2D _cancelFrame;
        private static Texture2D _cancelHoverFrame;

        /// <summary>
        /// Args holds the card arguments for a ring choice and is null for a skip. Panel is the
        /// whole overlay, backdrop included, and the three labels are kept so a reused choice can
        /// be retexted without rebuilding.
        /// </summary>
        private sealed class PendingChoice
        {
            internal RogueLikeUpgradeMenu Menu;
            internal object[] Args;
            internal bool IsSkip;
            internal VisualElement Panel;
            internal Label Title;
            internal Label Description;
            internal Label Hint;
        }

        private void Awake()
        {
            _plugin = this;
            _enabled = Config.Bind("General", "Enabled", true, "Require confirmation before manually selecting a ring or skipping an upgrade choice.");
            _onUpgradeClicked = AccessTools.Method(typeof(RogueLikeUpgradeMenu), "OnUpgradeClicked");
            _onSkipClicked = AccessTools.Method(typeof(RogueLikeUpgradeMenu), "OnSkipClicked", Type.EmptyTypes);
            // If either callback is missing, no patch is installed, because Confirm would have
            // nothing to replay.
            if (_onUpgradeClicked == null || _onSkipClicked == null)
            {
                Logger.LogError("One of Stonewards' upgrade/skip callbacks was not found. Plugin disabled for this game version.");
                return;
            }

            try
            {
                _harmony = new Harmony(PluginGuid);
                // Applies every [HarmonyPatch] nested class declared at the end of this class.
                _harmony.PatchAll(typeof(UndoRingSelectionPlugin).Assembly);
                var names = new List<string>();
                foreach (var parameter in _onUpgradeClicked.GetParameters()) names.Add(parameter.ParameterType.Name + " " + parameter.Name);
                Logger.LogInfo("Undo Ring Selection " + PluginVersion + " loaded. Native callback (" + string.Join(", ", names) + "); card clicks intercepted before PerformAction.");
            }
            catch (Exception exception)
            {
                Logger.LogError("Failed to install ring-choice patches: " + exception);
                // Removes whatever patches were applied before the failure; _harmony is still null
                // if the constructor itself threw.
                _harmony?.UnpatchSelf();
            }
        }

        private void OnDestroy()
        {
            // The overlay is removed before the textures it shows are destroyed.
            Cancel();
            DisposeFrameTextures();
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Harmony prefix semantics: returning true lets the game's method run, false suppresses
        /// it. Disabled, missing or already-decided menus pass straight through. A choice held for
        /// another menu is dropped first, and a choice for the same menu is reused and retexted.
        /// Any failure removes the overlay and lets the click through, so an error never leaves the
        /// player stuck.
        /// </summary>
        private static bool Intercept(RogueLikeUpgradeMenu menu, object[] args)
        {
            if (_enabled == null || !_enabled.Value || menu == null || menu.IsUpgradeSelected) return true;
            try
            {
                if (_pending != null && _pending.Menu != menu) Cancel();
                if (_pending == null) _pending = new PendingChoice { Menu = menu };
                _pending.IsSkip = false;
                // Cloned so later changes to the caller's array cannot alter what Confirm replays;
                // a null array becomes empty.
                _pending.Args = args != null ? (object[])args.Clone() : Array.Empty<object>();
                EnsurePanel(_pending);
                _pending.Title.text = "CONFIRM RING SELECTION";
                _pending.Description.text = "RING: " + DescribeSelection(menu, _pending.Args);
                _pending.Hint.text = "CANCEL TO CHOOSE ANOTHER RING";
                _plugin.Logger.LogDebug("Ring click held for confirmation; args=" + _pending.Args.Length);
                return false;
            }
            catch (Exception exception)
            {
                _plugin.Logger.LogError("Ring confirmation failed; allowing vanilla click: " + exception);
                Cancel();
                return true;
            }
        }

        /// <summary>
        /// _confirmingSkip is tested first so the replay issued by Confirm always reaches the game.
        /// A skip pressed while this menu already shows a dialog (ring or skip) is swallowed and
        /// leaves that dialog unchanged.
        /// </summary>
        private static bool InterceptSkip(RogueLikeUpgradeMenu menu)
        {
            if (_confirmingSkip || _enabled == null || !_enabled.Value || menu == null || !menu.IsOpen || menu.IsUpgradeSelected) return true;
            if (_pending != null && _pending.Menu == menu) return false;
            try
            {
                if (_pending != null && _pending.Menu != menu) Cancel();
                if (_pending == null) _pending = new PendingChoice { Menu = menu };
                _pending.IsSkip = true;
                // Skip is replayed with no arguments, so any ring arguments from a reused choice
                // are cleared.
                _pending.Args = null;
                EnsurePanel(_pending);
                _pending.Title.text = "CONFIRM SKIPPING UPGRADE";
                _pending.Description.text = "SKIP THIS RING SELECTION?";
                _pending.Hint.text = "CANCEL TO KEEP YOUR CURRENT UPGRADE OFFERS";
                _plugin.Logger.LogDebug("Manual skip held for confirmation.");
                return false;
            }
            catch (Exception exception)
            {
                _plugin.Logger.LogError("Skip confirmation failed; allowing vanilla skip: " + exception);
                Cancel();
                return true;
            }
        }

        /// <summary>
        /// Builds the overlay once per choice and rebuilds it only if it has been detached from the
        /// UI. Throws when the screen root or popup is missing; both callers catch this and fall
        /// back to the game's behaviour.
        /// </summary>
        private static void EnsurePanel(PendingChoice choice)
        {
            if (choice.Panel != null && choice.Panel.parent != null) return;

            var root = choice.Menu.rogueLikeUpgradeScreen;
            if (root == null) throw new InvalidOperationException("rogueLikeUpgradeScreen is unavailable");
            var popup = root.Q<VisualElement>("RogueLikeUpgradePopup");
            if (popup == null) throw new InvalidOperationException("RogueLikeUpgradePopup was not found in the upgrade UI");
            EnsureFrameTextures();

            // The full-size anchor ignores picking itself. The backdrop below does pick, so
            // pointer clicks land on it and never reach the cards underneath.
            var overlay = new VisualElement { name = "stonewards-undo-ring-selection-anchor", pickingMode = PickingMode.Ignore };
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0;
            overlay.style.right = 0;
            overlay.style.top = 0;
            overlay.style.bottom = 0;

            var backdrop = new VisualElement { name = "stonewards-undo-ring-selection-backdrop", pickingMode = PickingMode.Position };
            backdrop.style.position = Position.Absolute;
            backdrop.style.left = 0;
            backdrop.style.right = 0;
            backdrop.style.top = 0;
            backdrop.style.bottom = 0;
            backdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.75f);
            overlay.Add(backdrop);

            var panel = new VisualElement { name = "stonewards-undo-ring-selection-confirmation" };
            panel.style.position = Position.Absolute;
            // Centering: left and top at 50% place the panel's corner at the popup centre, and the
            // -50% translate moves it back by half its own size. Width is 620 but capped at 95% of
            // the popup.
            panel.style.left = Length.Percent(50f);
            panel.style.top = Length.Percent(50f);
            panel.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
            panel.style.width = 620f;
            panel.style.maxWidth = Length.Percent(95f);
            panel.style.height = 270f;
            panel.style.flexShrink = 1f;
            panel.style.backgroundColor = Color.clear;
            ApplyPixelFrame(panel, _windowFrame);
            overlay.Add(panel);

            var header = new VisualElement { pickingMode = PickingMode.Ignore };
            header.style.position = Position.Absolute;
            // The 12-pixel insets equal CornerSlice, so the header band sits just inside the drawn
            // frame edge.
            header.style.left = 12; header.style.right = 12; header.style.top = 12; header.style.height = 57f;
            header.style.backgroundColor = HeaderBackground;
            panel.Add(header);
            var headerUnderline = new VisualElement { pickingMode = PickingMode.Ignore };
            headerUnderline.style.position = Position.Absolute;
            // Placed at 69, which is the header's top (12) plus its height (57), and one pixel
            // wider on each side.
            headerUnderline.style.left = 11; headerUnderline.style.right = 11; headerUnderline.style.top = 69f; headerUnderline.style.height = 3f;
            headerUnderline.style.backgroundColor = FrameGold;
            panel.Add(headerUnderline);

            var title = new Label("CONFIRM RING SELECTION") { name = "stonewards-ring-confirm-title", pickingMode = PickingMode.Ignore };
            title.style.position = Position.Absolute;
            title.style.left = 22f; title.style.right = 22f; title.style.top = 17f; title.style.height = 49f;
            title.style.fontSize = 27f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = new Color(1f, 0.9f, 0.67f, 1f);
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            panel.Add(title);

            var description = new Label("RING SELECTED") { name = "stonewards-ring-confirm-selected", pickingMode = PickingMode.Ignore };
            description.style.position = Position.Absolute;
            description.style.left = 28f; description.style.right = 28f; description.style.top = 90f; description.style.height = 40f;
            description.style.fontSize = 24f;
            description.style.unityFontStyleAndWeight = FontStyle.Bold;
            description.style.color = new Color(1f, 1f, 0.95f, 1f);
            description.style.unityTextAlign = TextAnchor.MiddleCenter;
            panel.Add(description);

            var hint = new Label("CANCEL TO CHOOSE ANOTHER RING") { pickingMode = PickingMode.Ignore };
            hint.style.position = Position.Absolute;
            hint.style.left = 25f; hint.style.right = 25f; hint.style.top = 137f; hint.style.height = 29f;
            hint.style.fontSize = 18f;
            hint.style.unityFontStyleAndWeight = FontStyle.Bold;
            hint.style.color = new Color(0.82f, 0.82f, 0.80f, 1f);
            hint.style.unityTextAlign = TextAnchor.MiddleCenter;
            panel.Add(hint);

            var actions = new VisualElement();
            actions.style.position = Position.Absolute;
            actions.style.left = 14; actions.style.right = 14; actions.style.bottom = 17; actions.style.height = 61f;
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.alignItems = Align.Center;
            actions.style.justifyContent = Justify.Center;
            panel.Add(actions);
            // The lambda captures the menu, and Confirm ignores the press if the held choice has
            // since moved to another menu or been cleared.
            var confirmButton = CreateGameButton("CONFIRM", () => Confirm(choice.Menu), _confirmFrame, _confirmHoverFrame);
            var cancelButton = CreateGameButton("CANCEL", Cancel, _cancelFrame, _cancelHoverFrame);
            actions.Add(confirmButton);
            actions.Add(cancelButton);

            // Added as the popup's last child so UI Toolkit draws it above the existing popup
            // content.
            popup.Add(overlay);
            // Stores the overlay, not the inner panel, so Cancel removes backdrop and dialog
            // together.
            choice.Panel = overlay;
            choice.Title = title;
            choice.Description = description;
            choice.Hint = hint;
        }

        /// <summary>
        /// Removing the default "unity-button" class stops theme styles from drawing over the frame
        /// texture. Pointer enter and leave swap between the normal and hover textures and text
        /// colours.
        /// </summary>
        private static Button CreateGameButton(string text, Action onClick, Texture2D normal, Texture2D hover)
        {
            var button = new Button(onClick) { text = text };
            button.RemoveFromClassList("unity-button");
            button.style.width = 232f;
            // At most 46% of the row each, so two buttons plus their 8-pixel margins still fit
            // when the panel shrinks.
            button.style.maxWidth = Length.Percent(46f);
            button.style.height = 54f;
            button.style.marginLeft = 8;
            button.style.marginRight = 8;
            button.style.paddingLeft = 5f;
            button.style.paddingRight = 5f;
            button.style.paddingTop = 0;
            button.style.paddingBottom = 0;
            button.style.flexShrink = 1f;
            button.style.fontSize = 23f;
            button.style.unityFontStyleAndWeight = FontStyle.Bold;
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            button.style.color = new Color(0.980f, 0.950f, 0.870f, 1f);
            ApplyPixelFrame(button, normal);
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                button.style.backgroundImage = new StyleBackground(hover);
                button.style.color = new Color(1f, 0.98f, 0.85f, 1f);
            });
            button.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                button.style.backgroundImage = new StyleBackground(normal);
                button.style.color = new Color(0.980f, 0.950f, 0.870f, 1f);
            });
            return button;
        }

        /// <summary>
        /// Zeroes border widths and radii so the nine-sliced texture alone draws the edge and
        /// corners.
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
            // Testing one texture is enough because all five are created and destroyed together.
            if (_windowFrame != null) return;
            _windowFrame = CreateFrameTexture(WindowBackground, FrameGold, "UndoRingSelection_Window");
            _confirmFrame = CreateFrameTexture(new Color(0.220f, 0.380f, 0.300f, 1f), FrameGold, "UndoRingSelection_Confirm");
            _confirmHoverFrame = CreateFrameTexture(new Color(0.300f, 0.480f, 0.380f, 1f), FrameHoverGold, "UndoRingSelection_ConfirmHover");
            _cancelFrame = CreateFrameTexture(new Color(0.360f, 0.250f, 0.300f, 1f), FrameGold, "UndoRingSelection_Cancel");
            _cancelHoverFrame = CreateFrameTexture(new Color(0.460f, 0.310f, 0.370f, 1f), FrameHoverGold, "UndoRingSelection_CancelHover");
        }

        /// <summary>
        /// Maps distance from one edge to how far in the other edge must start, giving a four-step
        /// staircase: distances 0–1 inset 8, 2–3 inset 6, 4–5 inset 4, 6–7 inset 2, 8 and beyond
        /// none.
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
        /// A pixel is opaque when its distance from the nearest left/right edge meets the inset for
        /// its distance from the nearest top/bottom edge, and the reverse. Example: (0,0) has both
        /// distances 0 and needs 8, so it is clear; (6,2) has 6 and 2, needs 6 and 2, so it is
        /// inside. Coordinates outside the texture count as outside.
        /// </summary>
        private static bool InsideStaircase(int x, int y)
        {
            if (x < 0 || y < 0 || x >= FrameTextureSize || y >= FrameTextureSize) return false;
            var horizontal = Mathf.Min(x, (FrameTextureSize - 1) - x);
            var vertical = Mathf.Min(y, (FrameTextureSize - 1) - y);
            return horizontal >= StairInset(vertical) && vertical >= StairInset(horizontal);
        }

        /// <summary>
        /// Each opaque pixel whose four neighbours two pixels away are also opaque gets the fill
        /// colour, otherwise the edge colour, giving a 2-pixel border that follows the stepped
        /// corners. Example: (16,1) has (16,-1) outside, so it is edge; (16,2) has all four
        /// neighbours inside, so it is fill.
        /// </summary>
        private static Texture2D CreateFrameTexture(Color fill, Color edge, string name)
        {
            var texture = new Texture2D(FrameTextureSize, FrameTextureSize, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the textures out of scene saving and unused-asset unloading,
            // which is why DisposeFrameTextures destroys them explicitly.
            texture.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[FrameTextureSize * FrameTextureSize];
            for (var y = 0; y < FrameTextureSize; y++)
                for (var x = 0; x < FrameTextureSize; x++)
                {
                    if (!InsideStaircase(x, y)) { pixels[y * FrameTextureSize + x] = Color.clear; continue; }
                    var interior = InsideStaircase(x - 2, y) && InsideStaircase(x + 2, y) &&
                                   InsideStaircase(x, y - 2) && InsideStaircase(x, y + 2);
                    pixels[y * FrameTextureSize + x] = interior ? fill : edge;
                }
            texture.SetPixels(pixels);
            // No mipmaps, and the CPU-side pixel copy is released, so these textures cannot be
            // read back afterwards.
            texture.Apply(false, true);
            return texture;
        }

        private static void DisposeFrameTextures()
        {
            foreach (var texture in new[] { _windowFrame, _confirmFrame, _confirmHoverFrame, _cancelFrame, _cancelHoverFrame })
                if (texture != null) Destroy(texture);
            // Nulling the fields lets a later EnsureFrameTextures create fresh textures.
            _windowFrame = null; _confirmFrame = null; _confirmHoverFrame = null;
            _cancelFrame = null; _cancelHoverFrame = null;
        }

        /// <summary>
        /// Replays the held choice only if it still belongs to the menu whose button was pressed.
        /// The overlay is removed only after the game's callback returns without throwing; on an
        /// exception the error is logged and the dialog stays open.
        /// </summary>
        private static void Confirm(RogueLikeUpgradeMenu menu)
        {
            var pending = _pending;
            if (pending == null || pending.Menu != menu) return;
            try
            {
                if (pending.IsSkip)
                {
                    // Raised before invoking so the skip prefix passes this call through; the
                    // finally block always lowers it again.
                    _confirmingSkip = true;
                    _onSkipClicked.Invoke(menu, null);
                    _plugin.Logger.LogInfo("Confirmed skip through native OnSkipClicked.");
                }
                else
                {
                    _onUpgradeClicked.Invoke(menu, pending.Args);
                    _plugin.Logger.LogInfo("Confirmed ring through native OnUpgradeClicked.");
                }
                Cancel();
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps the game's exception, so the inner one is logged when present.
                _plugin.Logger.LogError("Vanilla upgrade/skip callback threw: " + (exception.InnerException ?? exception));
            }
            catch (Exception exception)
            {
                _plugin.Logger.LogError("Could not confirm upgrade/skip choice: " + exception);
            }
            finally
            {
                _confirmingSkip = false;
            }
        }

        /// <summary>
        /// Clears the held choice before detaching its overlay, and does nothing when no choice is
        /// held, which lets every patch call it unconditionally.
        /// </summary>
        private static void Cancel()
        {
            var pending = _pending;
            _pending = null;
            if (pending?.Panel != null) pending.Panel.RemoveFromHierarchy();
        }

        /// <summary>
        /// Reads the card's private state by name. Clicks pass through untouched while the menu is
        /// closed or already decided, while the card is animating in or out, or when its draft
        /// choice is invalid. Clicks for a menu that already shows a dialog are swallowed.
        /// </summary>
        private static bool InterceptCard(object card)
        {
            if (_enabled == null || !_enabled.Value || card == null) return true;
            try
            {
                var menu = ReadMember(card, "_upgradeMenu") as RogueLikeUpgradeMenu;
                if (menu == null || !menu.IsOpen || menu.IsUpgradeSelected) return true;
                if (_pending != null && _pending.Menu == menu) return false;
                if (ReadMember(card, "isShowing") is bool showing && showing) return true;
                if (ReadMember(card, "isHiding") is bool hiding && hiding) return true;
                if (!(ReadMember(card, "DraftChoice") is RogueLikeUpgradeManager.UpgradeDraftChoice choice) || !choice.IsValid) return true;
                return Intercept(menu, new object[] { choice });
            }
            catch (Exception exception)
            {
                // After logging, execution falls through to return true, so the game still handles
                // the click.
                _plugin?.Logger.LogError("Could not intercept native card click: " + exception);
            }
            return true;
        }

        /// <summary>
        /// Tries, in order: the title label of the matching on-screen card, name-like properties of
        /// the upgrade, parameterless name methods, and finally the upgrade ID or the value's text
        /// turned into title case.
        /// </summary>
        private static string DescribeSelection(RogueLikeUpgradeMenu menu, object[] args)
        {
            if (args == null || args.Length == 0 || args[0] == null) return "CURRENT CHOICE";
            var selectedValue = args[0];
            var upgradeId = GetUpgradeId(selectedValue);
            // An int argument is matched by card position; any other value is matched by its
            // upgrade ID.
            var index = selectedValue is int selectedIndex ? selectedIndex : -1;
            var popup = AccessTools.Field(typeof(RogueLikeUpgradeMenu), "upgradePopupController")?.GetValue(menu) as UpgradePopupController;
            if (popup?.UpgradeButtons != null)
            {
                var cardIndex = 0;
                foreach (var button in popup.UpgradeButtons)
                {
                    // Null buttons still advance the counter so positions stay aligned with the
                    // offered list.
                    if (button == null) { cardIndex++; continue; }
                    var offeredChoice = button.DraftChoice;
                    var matches = index >= 0
                        ? cardIndex == index
                        : !string.IsNullOrEmpty(upgradeId) && offeredChoice.Upgrade != null && string.Equals(offeredChoice.Upgrade.ID, upgradeId, StringComparison.Ordinal);
                    if (matches)
                    {
                        var cardTitle = FindNativeCardTitle(button);
                        if (!string.IsNullOrWhiteSpace(cardTitle)) return TruncateTitle(cardTitle);
                    }
                    cardIndex++;
                }
            }
            // Unwraps a draft choice to its upgrade; a value without such a member is used as it
            // stands.
            var upgrade = ReadMember(selectedValue, "Upgrade") ?? ReadMember(selectedValue, "upgrade") ?? selectedValue;
            foreach (var propertyName in new[] { "LocalizedName", "localizedName", "DisplayName" })
            {
                var readValue = ReadMember(upgrade, propertyName)?.ToString();
                if (LooksLikeTitle(readValue)) return TruncateTitle(readValue);
            }
            foreach (var methodName in new[] { "GetLocalizedName", "GetLocalizedTitle" })
            {
                try
                {
                    var method = AccessTools.Method(upgrade.GetType(), methodName, Type.EmptyTypes);
                    var methodValue = method?.Invoke(upgrade, null)?.ToString();
                    if (LooksLikeTitle(methodValue)) return TruncateTitle(methodValue);
                }
                catch { }
            }
            var fallback = upgradeId ?? selectedValue.ToString();
            // Example: an ID of "fire_ring-2" becomes "fire ring 2" and then "Fire Ring 2".
            // Lowercasing first matters because ToTitleCase leaves all-capital words unchanged.
            fallback = fallback.Replace('_', ' ').Replace('-', ' ').Trim();
            return TruncateTitle(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(fallback.ToLowerInvariant()));
        }

        /// <summary>
        /// Returns null when no ID member can be read, which sends DescribeSelection to the value's
        /// own text.
        /// </summary>
        private static string GetUpgradeId(object value)
        {
            if (value == null) return null;
            var upgrade = ReadMember(value, "Upgrade") ?? ReadMember(value, "upgrade") ?? value;
            return ReadMember(upgrade, "ID")?.ToString();
        }

        /// <summary>
        /// First pass checks only Label fields whose names contain "name" or "title", in any case;
        /// second pass searches every VisualElement field's subtree for the first label that passes
        /// LooksLikeTitle.
        /// </summary>
        private static string FindNativeCardTitle(object card)
        {
            if (card == null) return null;
            var fields = card.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                if (!typeof(Label).IsAssignableFrom(field.FieldType)) continue;
                if (field.Name.IndexOf("name", StringComparison.OrdinalIgnoreCase) < 0 &&
                    field.Name.IndexOf("title", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var label = field.GetValue(card) as Label;
                var text = CleanGameText(label?.text);
                if (LooksLikeTitle(text)) return text;
            }
            foreach (var field in fields)
            {
                if (!typeof(VisualElement).IsAssignableFrom(field.FieldType)) continue;
                var text = FindTitleInVisualTree(field.GetValue(card) as VisualElement, 0);
                if (LooksLikeTitle(text)) return text;
            }
            return null;
        }

        private static string FindTitleInVisualTree(VisualElement element, int depth)
        {
            // Depth-first search that stops below depth 12, so the root and up to twelve levels of
            // children are visited.
            if (element == null || depth > 12) return null;
            if (element is Label label)
            {
                var text = CleanGameText(label.text);
                if (LooksLikeTitle(text)) return text;
            }
            for (var index = 0; index < element.childCount; index++)
            {
                var childTitle = FindTitleInVisualTree(element[index], depth + 1);
                if (LooksLikeTitle(childTitle)) return childTitle;
            }
            return null;
        }

        private static string CleanGameText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Removes rich-text tags such as <b> or <color=...> and trims the rest; blank input
            // returns null.
            return Regex.Replace(value, "<[^>]+>", string.Empty).Trim();
        }

        /// <summary>
        /// Rejects blank text, text over 65 characters, "NEW" and rarity words, anything with ':',
        /// '&gt;', '%' or '_', and text equal to its own upper case, which excludes all-capital
        /// labels and text without letters. Example: "Rare" and "RING" fail, "Ember Band" passes.
        /// </summary>
        private static bool LooksLikeTitle(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = CleanGameText(value);
            if (string.IsNullOrWhiteSpace(value) || value.Length > 65) return false;
            if (value == "NEW" || value == "Common" || value == "Uncommon" || value == "Rare" || value == "Epic" || value == "Legendary") return false;
            if (value.Contains(":") || value.Contains(">") || value.Contains("%")) return false;
            return !(value.Contains("_") || value == value.ToUpperInvariant());
        }

        private static string TruncateTitle(string title)
        {
            // Example: a 70-character title keeps its first 62 characters plus "...", 65 in all.
            return title.Length > 65 ? title.Substring(0, 62) + "..." : title;
        }

        /// <summary>
        /// Looks for a field of that name first, including non-public ones, then a property when
        /// the field is missing or holds null. Any reflection error yields null.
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
            catch { }
            return null;
        }

        [HarmonyPatch]
        private static class CardClickPatch
        {
            /// <summary>
            /// The target is resolved when patches are applied: OnClicked(ClickEvent) on the nested
            /// UpgradeButton type.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method(AccessTools.Inner(typeof(UpgradePopupController), "UpgradeButton"), "OnClicked", new[] { typeof(ClickEvent) });
            static bool Prefix(object __instance) => InterceptCard(__instance);
        }

        [HarmonyPatch]
        private static class CardSubmitPatch
        {
            static MethodBase TargetMethod() => AccessTools.Method(AccessTools.Inner(typeof(UpgradePopupController), "UpgradeButton"), "OnSubmitted", new[] { typeof(NavigationSubmitEvent) });
            static bool Prefix(object __instance, NavigationSubmitEvent evt)
            {
                // Keyboard and gamepad submits go through the same check; when held, propagation
                // stops so no other handler acts on the submit.
                if (InterceptCard(__instance)) return true;
                evt?.StopPropagation();
                return false;
            }
        }

        [HarmonyPatch(typeof(RogueLikeUpgradeMenu), "OnSkipClicked")]
        private static class SkipClickedPatch
        {
            /// <summary>
            /// Every skip press, the replay from Confirm included, passes through InterceptSkip.
            /// </summary>
            static bool Prefix(RogueLikeUpgradeMenu __instance) => InterceptSkip(__instance);
        }

        [HarmonyPatch(typeof(RogueLikeUpgradeMenu), "OnUpgradeDraftGenerated")]
        private static class DraftGeneratedPatch
        {
            static void Postfix(RogueLikeUpgradeMenu __instance)
            {
                // A new draft for the same menu makes the held choice stale, so the dialog is
                // dismissed.
                if (_pending != null && _pending.Menu == __instance) Cancel();
            }
        }

        [HarmonyPatch(typeof(UpgradePopupController), "Setup", new[] { typeof(List<RogueLikeUpgradeManager.UpgradeDraftChoice>) })]
        private static class CardsSetupPatch
        {
            // Cancels on every card setup, whichever menu it belongs to.
            static void Postfix() => Cancel();
        }

        [HarmonyPatch(typeof(BaseMenu), "Close")]
        private static class MenuClosedPatch
        {
            /// <summary>
            /// Close is patched on the base menu type, so other menus are filtered out first.
            /// </summary>
            static void Postfix(BaseMenu __instance)
            {
                if (!(__instance is RogueLikeUpgradeMenu)) return;
                if (_pending != null && __instance == _pending.Menu) Cancel();
            }
        }
    }
}
