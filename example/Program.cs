// Example: does the mod loader's and the game's part, so that each job of the plugin can be run by
// hand. The cards come from the arguments, each `ID` or `ID=Name`; the player's actions come one a
// line from standard input (the README lists them).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UndoRingSelection.Example;
using UnityEngine.UIElements;

// Drives the plugin by hand through a GameHost. It loads the plugin, deals the cards named in the
// arguments, then reads one action per line. Each action becomes an event sent to a card or a
// dialog button, or a call on the menu or host. After each handled action it prints the open
// dialog's texts and what reached the game. Unknown actions and missing targets print a message
// and skip that printout.
var host = new GameHost();
host.Load();
host.Deal(args);
PrintState();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits on whitespace but keeps a double-quoted run as one word, then trims the quotes, so
    // `draft "a=Big Ring"` gives draft and a=Big Ring.
    var words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(match => match.Value.Trim('"')).ToArray();
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    // A target exists only with exactly two words, so "click 1 2" finds no card.
    var target = words.Length == 2 ? words[1] : null;
    switch (words[0])
    {
        case "click":
        case "submit":
            var card = int.TryParse(target, out var number) ? host.Card(number) : null;
            if (card == null)
            {
                Console.WriteLine("There is no card " + target + ".");
                continue;
            }
            // The cast gives both branches the type EventBase, so click and submit share one path
            // to the card element.
            card.Element.SendEvent(words[0] == "click" ? new ClickEvent() : (EventBase)new NavigationSubmitEvent());
            break;
        case "skip":
            host.Menu.OnSkipClicked();
            break;
        case "confirm":
        case "cancel":
        // The guards let hover and leave match only the two dialog buttons; any other target falls
        // to default as unknown.
        case "hover" when target == "confirm" || target == "cancel":
        case "leave" when target == "confirm" || target == "cancel":
            var pointer = words[0] == "hover" || words[0] == "leave";
            // Buttons are looked up by their upper-case label, so "confirm" becomes "CONFIRM".
            var button = host.DialogButton((pointer ? target : words[0]).ToUpperInvariant());
            if (button == null)
            {
                Console.WriteLine("No dialog is open.");
                continue;
            }
            if (!pointer) button.SendEvent(new ClickEvent());
            else
            {
                button.SendEvent(words[0] == "hover" ? new PointerEnterEvent() : (EventBase)new PointerLeaveEvent());
                Console.WriteLine(button.text + " shows " + button.style.backgroundImage.texture?.name);
            }
            break;
        case "draft":
            host.Deal(words.Skip(1));
            break;
        case "close":
            host.Menu.Close();
            break;
        case "unload":
            host.Unload();
            break;
        default:
            Console.WriteLine("Unknown action: " + line.Trim());
            // Continue, not break, so an unknown action prints no state.
            continue;
    }
    PrintState();
}

void PrintState()
{
    var texts = host.DialogTexts();
    Console.WriteLine(texts == null ? "Dialog: none open" : "Dialog: " + string.Join(" | ", texts));
    // DefaultIfEmpty makes an empty pick list print "nothing".
    var picked = host.Menu.Picked.Select(choice => choice.Upgrade.ID).DefaultIfEmpty("nothing");
    Console.WriteLine("Game: menu " + (host.Menu.IsOpen ? "open" : "closed") + "; picked " + string.Join(", ", picked) + "; skipped " + host.Menu.Skips + " time(s)");
}
