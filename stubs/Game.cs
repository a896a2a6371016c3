// Stand-in for the game's upgrade screen: the menu, its popup of upgrade cards and the draft
// choices it offers, in the global namespace as the plugin names them. A pick or a skip is kept
// where the example and tests read it. The methods that the plugin patches are kept from being
// inlined, so that every call to them reaches the patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

public class BaseMenu
{
    public bool IsOpen { get; protected set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        IsOpen = false;
    }
}

public class RogueLikeUpgradeMenu : BaseMenu
{
    public VisualElement rogueLikeUpgradeScreen = new VisualElement { name = "RogueLikeUpgradeScreen" };
    private readonly UpgradePopupController upgradePopupController;

    public RogueLikeUpgradeMenu()
    {
        var popup = new VisualElement { name = "RogueLikeUpgradePopup" };
        rogueLikeUpgradeScreen.Add(popup);
        upgradePopupController = new UpgradePopupController(this, popup);
    }

    public bool IsUpgradeSelected { get; set; }
    public UpgradePopupController PopupController => upgradePopupController;

    /// <summary>Each choice the game was given, in order.</summary>
    public List<RogueLikeUpgradeManager.UpgradeDraftChoice> Picked { get; } = new List<RogueLikeUpgradeManager.UpgradeDraftChoice>();

    /// <summary>How many times the game skipped a choice.</summary>
    public int Skips { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpgradeDraftGenerated(List<RogueLikeUpgradeManager.UpgradeDraftChoice> draft)
    {
        IsUpgradeSelected = false;
        IsOpen = true;
        upgradePopupController.Setup(draft);
    }

    public void OnUpgradeClicked(RogueLikeUpgradeManager.UpgradeDraftChoice choice)
    {
        IsUpgradeSelected = true;
        Picked.Add(choice);
        Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkipClicked()
    {
        IsUpgradeSelected = true;
        Skips++;
        Close();
    }
}

public class RogueLikeUpgradeManager
{
    public sealed class Upgrade
    {
        public string ID;
        public string LocalizedName;
    }

    public struct UpgradeDraftChoice
    {
        public Upgrade Upgrade;

        public bool IsValid => Upgrade != null;
    }
}

public class UpgradePopupController
{
    private readonly RogueLikeUpgradeMenu _menu;
    private readonly VisualElement _popup;

    public UpgradePopupController(RogueLikeUpgradeMenu menu, VisualElement popup)
    {
        _menu = menu;
        _popup = popup;
    }

    public List<UpgradeButton> UpgradeButtons { get; } = new List<UpgradeButton>();

    /// <summary>Replaces the cards in the popup with one card per choice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(List<RogueLikeUpgradeManager.UpgradeDraftChoice> choices)
    {
        foreach (var button in UpgradeButtons) button.Element.RemoveFromHierarchy();
        UpgradeButtons.Clear();
        foreach (var choice in choices)
        {
            var button = new UpgradeButton(_menu, choice);
            UpgradeButtons.Add(button);
            _popup.Add(button.Element);
        }
    }

    public class UpgradeButton
    {
        private readonly RogueLikeUpgradeMenu _upgradeMenu;
        public readonly VisualElement Element = new VisualElement { name = "UpgradeButton" };
        public readonly Label nameLabel;
        public bool isShowing;
        public bool isHiding;

        public UpgradeButton(RogueLikeUpgradeMenu menu, RogueLikeUpgradeManager.UpgradeDraftChoice choice)
        {
            _upgradeMenu = menu;
            DraftChoice = choice;
            nameLabel = new Label(choice.Upgrade?.LocalizedName);
            Element.Add(nameLabel);
            Element.RegisterCallback<ClickEvent>(OnClicked);
            Element.RegisterCallback<NavigationSubmitEvent>(OnSubmitted);
        }

        public RogueLikeUpgradeManager.UpgradeDraftChoice DraftChoice { get; }

        private void OnClicked(ClickEvent evt) => _upgradeMenu.OnUpgradeClicked(DraftChoice);

        private void OnSubmitted(NavigationSubmitEvent evt) => _upgradeMenu.OnUpgradeClicked(DraftChoice);
    }
}
