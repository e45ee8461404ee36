/*
 * Host example: does the game's part around the plug-in and no more. It loads the plug-in through
 * the BepInEx stand-in, then applies one input event per line from standard input and prints what
 * a user would see. Commands (a label is a control's name, its text, or part of its text; GameInput.cs plays the input):
 *   login | board <name> | leave | frames <n> | tab
 *   click <label> | slider <label> = <value> | toggle <label> | input <label> = <text>
 *   key [ctrl+][shift+]<KeyCode> | map press|drag|release <gx> <gz> [right] | map scroll <gx> <gz> <dy> | drag move|resize <dx> <dy>
 *   gm on|off | camera <x> <z> | north <degrees>
 *   print status|board|clipboard|hand|login|text <substring>|field <label>
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Runtime.Scripts;
using TMPro;
using TSTerrainGenerator.TaleSpire;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

internal static class Program
{
    private static void Main()
    {
        // Plug-in log output goes to the console, so it interleaves with the echoed commands and
        // the print results.
        ManualLogSource.Output = Console.WriteLine;
        // GameInput builds every PointerEventData from EventSystem.current, so the event system is
        // set up before any command runs.
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        // The loaded plug-in is kept so its game object can be destroyed once input ends.
        Plugin plugin = Chainloader.Load<Plugin>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo, so a script of
            // commands can carry its own comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Each command is echoed after a > prefix before its output; a command that throws
            // prints its message after ! and the loop goes on with the next line.
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
        }
        UnityEngine.Object.Destroy(plugin.gameObject);
        Frame.Run();
        Print("login");
    }

    private static void Run(string line)
    {
        // The line splits at the first space only, into the verb and one argument, so labels and
        // text may hold spaces; e.g. "input Board name = My Map" gives the verb input and the
        // argument "Board name = My Map".
        string[] parts = line.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        switch (parts[0])
        {
            case "login":
                new GameObject("Copyright Text").AddComponent<TextMeshProUGUI>().text = "© Game Studio";
                SceneManager.LoadScene("Login");
                Frame.Run();
                break;
            case "board":
                GameObject loginText = GameObject.Find("Copyright Text");
                if (loginText != null) UnityEngine.Object.Destroy(loginText); // goes with the login scene
                SceneManager.LoadScene("Board");
                // The session, client and camera objects exist before OpenBoard and before
                // GUIManager.Build, and GM mode starts on; the gm command changes it afterwards.
                new GameObject("BoardSessionManager").AddComponent<BoardSessionManager>();
                new GameObject("LocalClient").AddComponent<LocalClient>();
                new GameObject("CameraController").AddComponent<CameraController>();
                BoardSessionManager.OpenBoard(arg);
                LocalClient.IsInGmMode = true;
                new GameObject("GUIManager", typeof(RectTransform)).AddComponent<GUIManager>().Build();
                Frame.Run();
                break;
            case "leave":
                // The GUI object is destroyed before the session leaves the board, and the frame
                // run lets Unity's deferred destruction happen.
                UnityEngine.Object.Destroy(GUIManager.Instance.gameObject);
                BoardSessionManager.LeaveBoard();
                Frame.Run();
                break;
            case "gm":
                // Any argument other than on turns GM mode off.
                LocalClient.IsInGmMode = arg == "on";
                break;
            case "camera":
                string[] cv = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The camera is placed at height 0; x and z are parsed with the current culture,
                // unlike slider values.
                CameraController.ControllerPosition = new Vector3(float.Parse(cv[0]), 0f, float.Parse(cv[1]));
                break;
            case "north":
                BoardNavigationManager.CurrentNorthDirection = float.Parse(arg);
                break;
            case "frames":
                // Runs n frames; zero or a negative count runs none.
                for (int i = int.Parse(arg); i > 0; i--) Frame.Run();
                break;
            case "tab":
                // Takes the first panel content found, inactive ones included, and selects it in
                // its own border container, or in the right container when it has none.
                UIContainerContent content = UnityEngine.Object.FindObjectsOfType<UIContainerContent>(true).First();
                UI_BorderContainer container = content.GetComponentInParent<UI_BorderContainer>() ?? GUIManager.Instance.RightContainer;
                container.SelectPanel(content);
                Frame.Run();
                break;
            case "click":
            case "toggle":
                // click and toggle act the same: the first active button or toggle in Find's
                // matching order gets a pointer click.
                GameInput.Click(GameInput.Find<Selectable>(arg, filter: s => s is Button || s is Toggle).gameObject);
                break;
            case "slider":
                string[] sv = arg.Split('=');
                // The argument is split at every =, and the value is read from the second piece
                // with the invariant culture, so "0.5" always uses a decimal point.
                GameInput.Find<Slider>(sv[0].Trim()).value = float.Parse(sv[1], System.Globalization.CultureInfo.InvariantCulture);
                Frame.Run();
                break;
            case "input":
                // Splits at the first = only, so the text may itself contain =;
                // DeactivateInputField then ends editing on the field.
                string[] iv = arg.Split('=', 2);
                TMP_InputField field = GameInput.Find<TMP_InputField>(iv[0].Trim());
                field.text = iv[1].Trim();
                field.DeactivateInputField();
                Frame.Run();
                break;
            case "key":
                // ctrl and shift map to the left-hand modifier keys and any other part parses as a
                // KeyCode name, ignoring case; e.g. "ctrl+shift+z" gives LeftControl, LeftShift
                // and Z, all held for the same frame.
                KeyCode[] keys = arg.Split('+').Select(k => k.ToLowerInvariant() switch
                {
                    "ctrl" => KeyCode.LeftControl,
                    "shift" => KeyCode.LeftShift,
                    _ => Enum.Parse<KeyCode>(k, true)
                }).ToArray();
                GameInput.Key(keys);
                break;
            case "drag":
                string[] dv = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Uses the last active handle of the named kind; any word other than resize picks
                // the move handle.
                MonoBehaviour handle = dv[0] == "resize"
                    ? UnityEngine.Object.FindObjectsOfType<WindowResizeHandle>().Last(h => h.gameObject.activeInHierarchy)
                    : UnityEngine.Object.FindObjectsOfType<WindowDragHandle>().Last(h => h.gameObject.activeInHierarchy);
                GameInput.Drag(handle, float.Parse(dv[1]), float.Parse(dv[2]));
                // Reports the target window after the drag as its anchored position and size
                // delta.
                RectTransform window = handle is WindowDragHandle move ? move.TargetWindow : ((WindowResizeHandle)handle).TargetWindow;
                Console.WriteLine($"window: at {window.anchoredPosition}, size {window.sizeDelta}");
                break;
            case "map":
                Map(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                break;
            case "print":
                Print(arg);
                break;
            default:
                Console.WriteLine("! unknown command");
                break;
        }
    }

    /// <summary>Pointer press, drag, release (right button pans) or wheel over the centre of a cell of the open map.</summary>
    private static void Map(string[] a)
    {
        InteractiveMapCanvas map = GameInput.OpenMap;
        // The open map's private grid width and depth turn cell indices into fractions at cell
        // centres; e.g. cell 3 of a 10-wide grid gives u = 3.5 / 10 = 0.35.
        int w = (int)typeof(InteractiveMapCanvas).GetField("_gridW", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
        int d = (int)typeof(InteractiveMapCanvas).GetField("_gridD", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
        // The fourth word means the right button for press, drag and release; for scroll the same
        // word is the wheel delta, parsed as a float.
        bool right = a.Length > 3 && a[3] == "right";
        GameInput.Map(a[0], (int.Parse(a[1]) + 0.5f) / w, (int.Parse(a[2]) + 0.5f) / d, right, a[0] == "scroll" ? float.Parse(a[3]) : 0f);
    }

    private static void Print(string what)
    {
        string[] parts = what.Split(' ', 2);
        switch (parts[0])
        {
            case "status":
                // Lists every active text whose object name contains Status.
                foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.gameObject.activeInHierarchy && t.name.Contains("Status")))
                    Console.WriteLine("status: " + t.text);
                break;
            case "board":
                Board board = BoardSessionManager.Board;
                // With no board open, both counts print as 0 and no pastes are listed.
                Console.WriteLine($"board: {board?.Assets.Count ?? 0} assets, {board?.Pastes.Count ?? 0} pastes");
                foreach (Board.Paste paste in board?.Pastes ?? Enumerable.Empty<Board.Paste>())
                    Console.WriteLine($"  paste at {paste.Position} angle {paste.Angle}: {paste.AssetCount} assets");
                break;
            case "clipboard":
                string code = GUIUtility.systemCopyBuffer ?? string.Empty;
                // Prints the length and at most the first 60 characters, followed by ... when the
                // text is longer.
                Console.WriteLine($"clipboard: {code.Length} chars: {(code.Length > 60 ? code.Substring(0, 60) + "..." : code)}");
                break;
            case "hand":
                Console.WriteLine(SlabBuilderBoardTool.Held == null ? "hand: empty" : $"hand: slab of {SlabBuilderBoardTool.Held.AssetCount} assets");
                break;
            case "login":
                Console.WriteLine("login: " + GameObject.Find("Copyright Text")?.GetComponent<TMP_Text>()?.text);
                break;
            case "buttons":
                // Lists every active selectable by its type name and the first text found under
                // it.
                foreach (Selectable b in UnityEngine.Object.FindObjectsOfType<Selectable>().Where(b => b.gameObject.activeInHierarchy))
                    Console.WriteLine($"{b.GetType().Name}: {b.GetComponentInChildren<TMP_Text>()?.text}");
                break;
            case "field":
                // The label goes through Find, so it matches fields the same way the input command
                // does.
                Console.WriteLine($"field {parts[1]} {GameInput.Find<TMP_InputField>(parts[1]).text}");
                break;
            case "text":
                foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.gameObject.activeInHierarchy && t.text.Contains(parts[1], StringComparison.OrdinalIgnoreCase)))
                    Console.WriteLine($"text: {t.text}");
                break;
        }
    }
}
