/*
 * xUnit tests that load the plugin through GameHost, deal ring cards and send clicks, submits,
 * pointer events and dialog button presses. Each test checks what reached the game, through Picked
 * and Skips, and what the dialog shows. Each test instance gets its own config folder and a
 * console redirected into a buffer, so the log and the written config file can be asserted.
 * Dispose unloads the plugin, restores the console and removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using StonewardsUndoRingSelection;
using UndoRingSelection.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// Harmony's patches and the plugin's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UndoRingSelection.Tests
{
    /// <summary>Each test loads the plugin as the example does, with its config in a temporary folder, and destroys it at the end.</summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// A GUID makes each test's config folder new, so a config written by one test never
        /// reaches another.
        /// </summary>
        private readonly string _configFolder = Path.Combine(Path.GetTempPath(), "undo-ring-selection-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keeps the real console writer, because the constructor redirects output into _log and
        /// Dispose must put it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly GameHost _host = new GameHost();

        public PluginTests()
        {
            // Set before Load, so the plugin's config file is read from and written to this test's
            // folder.
            Paths.ConfigPath = _configFolder;
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // Unload runs only while the host holds a plugin, so a test that never called Start
            // does not unload.
            if (_host.Plugin != null) _host.Unload();
            Console.SetOut(_console);
            if (Directory.Exists(_configFolder)) Directory.Delete(_configFolder, true);
        }

        /// <summary>
        /// The config file is the plugin GUID plus .cfg in the test folder, the path the Disabled
        /// test writes before loading.
        /// </summary>
        private string ConfigPath => Path.Combine(_configFolder, UndoRingSelectionPlugin.PluginGuid + ".cfg");
        private string[] Picked => _host.Menu.Picked.Select(choice => choice.Upgrade.ID).ToArray();

        private void Start(params string[] cards)
        {
            _host.Load();
            // The default draft has three cards, and the third has no name, so its name must come
            // from its ID: shield_ring shows as Shield Ring.
            _host.Deal(cards.Length > 0 ? cards : new[] { "fire_ring=Fire Ring", "frost_ring=Frost Ring", "shield_ring" });
        }

        /// <summary>
        /// Card numbers count from 1 in dealing order, so with the default draft Card(2) is
        /// frost_ring.
        /// </summary>
        private void Click(int card) => _host.Card(card).Element.SendEvent(new ClickEvent());

        /// <summary>
        /// Dialog buttons are found by their upper-case label, CONFIRM or CANCEL.
        /// </summary>
        private void Press(string button) => _host.DialogButton(button).SendEvent(new ClickEvent());

        [Fact]
        public void Load_InstallsThePatchesAndWritesTheConfig()
        {
            Start();
            Assert.Contains("loaded", _log.ToString());
            Assert.DoesNotContain("Failed to install", _log.ToString());
            Assert.Contains("Enabled = true", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void RingClick_IsHeldInADialogNamingTheRing()
        {
            Start();
            Click(2);
            Assert.Empty(Picked);
            // The dialog lines come in this order: title, held ring, cancel hint. Picked stays
            // empty while the ring is held.
            Assert.Equal(new[] { "CONFIRM RING SELECTION", "RING: Frost Ring", "CANCEL TO CHOOSE ANOTHER RING" }, _host.DialogTexts());
        }

        [Fact]
        public void Confirm_GivesTheGameTheHeldRingOnce()
        {
            Start();
            Click(2);
            Press("CONFIRM");
            Assert.Equal(new[] { "frost_ring" }, Picked);
            // A null DialogTexts means no dialog is open.
            Assert.Null(_host.DialogTexts());
        }

        [Fact]
        public void Cancel_DropsTheRingAndLetsAnotherCardBeHeld()
        {
            Start();
            Click(2);
            Press("CANCEL");
            Assert.Null(_host.DialogTexts());
            Click(1);
            Assert.Empty(Picked);
            Assert.Equal("RING: Fire Ring", _host.DialogTexts()[1]);
        }

        [Fact]
        public void Submit_IsHeldLikeAClickAndStopsPropagating()
        {
            Start();
            var submit = new NavigationSubmitEvent();
            _host.Card(3).Element.SendEvent(submit);
            // The submit must stop propagating, so the game's own handling does not pick the card
            // as well.
            Assert.True(submit.isPropagationStopped);
            Assert.Empty(Picked);
            Assert.Equal("RING: Shield Ring", _host.DialogTexts()[1]);
        }

        [Fact]
        public void Skip_IsHeldThenConfirmedWithoutBeingHeldAgain()
        {
            Start();
            _host.Menu.OnSkipClicked();
            // The skip is held, so Skips stays 0 until the skip is confirmed, then rises to
            // exactly 1.
            Assert.Equal(0, _host.Menu.Skips);
            Assert.Equal("CONFIRM SKIPPING UPGRADE", _host.DialogTexts()[0]);
            Press("CONFIRM");
            Assert.Equal(1, _host.Menu.Skips);
            Assert.Null(_host.DialogTexts());
        }

        [Theory]
        [InlineData("draft")]
        [InlineData("close")]
        public void NewDraftOrClosedMenu_ClosesTheDialog(string action)
        {
            Start();
            Click(1);
            if (action == "draft") _host.Deal(new[] { "tide_ring=Tide Ring" });
            else _host.Menu.Close();
            Assert.Null(_host.DialogTexts());
            Assert.Empty(Picked);
        }

        [Fact]
        public void Disabled_ClickAndSkipReachTheGameAtOnce()
        {
            Directory.CreateDirectory(_configFolder);
            // Written before Start, so the plugin reads Enabled = false when it loads.
            File.WriteAllText(ConfigPath, "[General]\nEnabled = false\n");
            Start();
            Click(2);
            Assert.Equal(new[] { "frost_ring" }, Picked);
            _host.Deal(new[] { "tide_ring=Tide Ring" });
            _host.Menu.OnSkipClicked();
            Assert.Equal(1, _host.Menu.Skips);
            Assert.Null(_host.DialogTexts());
        }

        [Fact]
        public void Hover_ShowsTheHoverFrameUntilThePointerLeaves()
        {
            Start();
            Click(1);
            var confirm = _host.DialogButton("CONFIRM");
            confirm.SendEvent(new PointerEnterEvent());
            // Pointer enter swaps in the hover frame and pointer leave restores the plain one,
            // named by the texture names asserted here.
            Assert.Equal("UndoRingSelection_ConfirmHover", confirm.style.backgroundImage.texture.name);
            confirm.SendEvent(new PointerLeaveEvent());
            Assert.Equal("UndoRingSelection_Confirm", confirm.style.backgroundImage.texture.name);
        }

        [Fact]
        public void Unload_LetsAClickReachTheGameAtOnce()
        {
            Start();
            _host.Unload();
            Click(1);
            Assert.Equal(new[] { "fire_ring" }, Picked);
            Assert.Null(_host.DialogTexts());
        }

        /// <summary>
        /// The cases cover these rules: rich-text tags are stripped from the label; a label in all
        /// capitals or one that differs from the upgrade name gives way to the upgrade name; with
        /// no label, the ID is split on _ and -, with each word capitalised; a long result is cut
        /// after a whole word and ended with "...".
        /// </summary>
        [Theory]
        [InlineData("fire_ring=Ring of Embers", "<color=red>Blaze</color> Ring", "Blaze Ring")]
        [InlineData("fire_ring=Ring of Embers", "RING OF EMBERS", "Ring of Embers")]
        [InlineData("fire_ring=Ring of Embers", "Legendary", "Ring of Embers")]
        [InlineData("fire_ring-ii", null, "Fire Ring Ii")]
        [InlineData("ring_of_the_tide_that_rises_over_the_drowned_towers_of_the_old_coast", null,
            "Ring Of The Tide That Rises Over The Drowned Towers Of The Old...")]
        public void RingName_ComesFromTheCardLabelElseTheUpgradeNameElseTheId(string card, string label, string expected)
        {
            Start(card);
            if (label != null) _host.Card(1).nameLabel.text = label;
            Click(1);
            Assert.Equal("RING: " + expected, _host.DialogTexts()[1]);
        }

        [Theory]
        [InlineData("showing")]
        [InlineData("hiding")]
        [InlineData("picked")]
        public void CardInMotionOrPickTaken_IsLeftToTheGame(string state)
        {
            Start();
            var card = _host.Card(1);
            // Any one of these states makes the plugin stand aside: the card showing, the card
            // hiding, or a pick already taken. The click then reaches the game at once.
            card.isShowing = state == "showing";
            card.isHiding = state == "hiding";
            _host.Menu.IsUpgradeSelected = state == "picked";
            Click(1);
            Assert.Equal(new[] { "fire_ring" }, Picked);
            Assert.Null(_host.DialogTexts());
        }

        [Fact]
        public void SecondCardWhileTheDialogIsOpen_IsSwallowedAndTheHeldRingStays()
        {
            Start();
            Click(1);
            // The second click, sent while the dialog is open, changes nothing: Fire Ring stays
            // held and is what confirm delivers.
            Click(2);
            Assert.Empty(Picked);
            Assert.Equal("RING: Fire Ring", _host.DialogTexts()[1]);
            Press("CONFIRM");
            Assert.Equal(new[] { "fire_ring" }, Picked);
        }

        [Fact]
        public void MissingPopup_LetsTheClickThroughAndLogsAnError()
        {
            Start();
            // The popup is renamed so the plugin's lookup of it fails. The click must then fall
            // through to the game and log an error.
            _host.Popup.name = "SomeOtherPopup";
            Click(1);
            Assert.Equal(new[] { "fire_ring" }, Picked);
            Assert.Contains("Ring confirmation failed", _log.ToString());
        }

        [Fact]
        public void Frame_HasClearCornersAnEdgeRimAndAFilledCentre()
        {
            Start();
            Click(1);
            var frame = _host.DialogButton("CONFIRM").style.backgroundImage.texture;
            // The samples are a corner pixel, a top-edge pixel and a centre pixel of the frame
            // texture, which must be clear, rim-coloured and filled.
            Assert.Equal(Color.clear, frame.GetPixel(0, 0));
            Assert.Equal(new Color(0.860f, 0.730f, 0.450f, 1f), frame.GetPixel(16, 0));
            Assert.Equal(new Color(0.220f, 0.380f, 0.300f, 1f), frame.GetPixel(16, 16));
        }
    }
}
