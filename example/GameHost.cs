// The example's host, doing the mod loader's part (it adds the plugin to a GameObject) and the
// game's part (it deals the cards), and reading back the plugin's dialog. The tests drive the plugin
// through it too.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using StonewardsUndoRingSelection;
using UnityEngine.UIElements;

namespace UndoRingSelection.Example
{
    public sealed class GameHost
    {
        public RogueLikeUpgradeMenu Menu { get; } = new RogueLikeUpgradeMenu();
        public UndoRingSelectionPlugin Plugin { get; private set; }
        public VisualElement Popup => Menu.rogueLikeUpgradeScreen.Q<VisualElement>("RogueLikeUpgradePopup");

        /// <summary>Loads the plugin as the mod loader does.</summary>
        public void Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<UndoRingSelectionPlugin>();

        /// <summary>Destroys the plugin, as when the game quits.</summary>
        public void Unload() => Object.Destroy(Plugin);

        /// <summary>Opens the menu with one card per `ID` or `ID=Name`; Name is the upgrade's LocalizedName.</summary>
        public void Deal(IEnumerable<string> cards)
        {
            var draft = new List<RogueLikeUpgradeManager.UpgradeDraftChoice>();
            foreach (var card in cards)
            {
                var equals = card.IndexOf('=');
                var upgrade = new RogueLikeUpgradeManager.Upgrade
                {
                    ID = equals < 0 ? card : card.Substring(0, equals),
                    LocalizedName = equals < 0 ? null : card.Substring(equals + 1)
                };
                draft.Add(new RogueLikeUpgradeManager.UpgradeDraftChoice { Upgrade = upgrade });
            }
            Menu.OnUpgradeDraftGenerated(draft);
        }

        /// <summary>Card N, from 1, or null when there is none.</summary>
        public UpgradePopupController.UpgradeButton Card(int number)
        {
            var cards = Menu.PopupController.UpgradeButtons;
            return number >= 1 && number <= cards.Count ? cards[number - 1] : null;
        }

        /// <summary>The texts of the dialog that holds CONFIRM, in order (title, selected ring, hint), or null when none is open.</summary>
        public string[] DialogTexts()
        {
            var dialog = DialogButton("CONFIRM")?.parent?.parent;
            return dialog == null ? null : Descendants<Label>(dialog).Select(label => label.text).ToArray();
        }

        /// <summary>The dialog's button with that text, found in the popup, or null.</summary>
        public Button DialogButton(string text) => Popup == null ? null : Descendants<Button>(Popup).FirstOrDefault(button => button.text == text);

        private static IEnumerable<T> Descendants<T>(VisualElement element) where T : VisualElement
        {
            for (var index = 0; index < element.childCount; index++)
            {
                if (element[index] is T match) yield return match;
                foreach (var descendant in Descendants<T>(element[index])) yield return descendant;
            }
        }
    }
}
