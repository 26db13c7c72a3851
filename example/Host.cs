/*
 * Runs the RunicStorage plugins inside a scripted copy of the game, so that text commands can
 * drive them. The constructor points the config path at a directory, creates one GameObject per
 * plugin class, then builds the network, scene, item database, inventory window and local player,
 * all while console output is captured. Run parses one command line, acts on the player, chests,
 * input or GUI, advances three frames and adds what changed: messages past _seen, and the screen
 * text when it differs from _drawn. Dispose releases held input, destroys every object and clears
 * static game state, so each Host is built, run and disposed before the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using RunicAutomation;
using RunicAutomation.Operations;
using RunicStorage.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The mod loader and the game in one: loads the BepInEx plugins of RunicStorage.dll, keeps a small world (the local
/// player, chests, items) and runs frames. Run executes one command and returns what it printed.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Seconds per simulated frame; "wait 1" therefore runs 1 / 0.05 = 20 frames.
    /// </summary>
    const float Frame = .05f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// _temp is true only when the caller gave no directory; only then does Dispose delete _dir.
    /// </summary>
    readonly string _dir; readonly bool _temp;
    ObjectDB _db; ZNetScene _scene; InventoryGui _gui; Player _player;
    readonly List<Container> _chests = new();
    /// <summary>
    /// Keys put down by "hold" stay down until "release" or Dispose; "press" leaves them down
    /// instead of lifting them after its chord.
    /// </summary>
    readonly HashSet<KeyCode> _held = new();
    readonly List<BaseUnityPlugin> _plugins = new();
    /// <summary>
    /// _seen counts the MessageHud messages already printed, so each is reported once; _drawn keeps
    /// the last screen text, so the screen is printed only when it changes.
    /// </summary>
    int _seen; string _drawn = "";
    /// <summary>What the start printed: the plugin's log lines.</summary>
    public string Output { get; }

    public Host(string configDir = null)
    {
        _temp = configDir == null;
        // A fresh GUID-named folder per host keeps hosts from sharing or reading each other's
        // config files.
        _dir = configDir ?? Path.Combine(Path.GetTempPath(), "runic-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dir);
        Output = Capture(() =>
        {
            // Must come before the plugins are created: the BaseUnityPlugin constructor builds
            // "<ConfigPath>/<GUID>.cfg" at construction time.
            Paths.ConfigPath = _dir;
            // The message list and localization are static, so they are reset here to keep an
            // earlier host's messages and words out of this one.
            MessageHud.Messages.Clear(); Localization.instance = new Localization();
            // The mod loader: every BaseUnityPlugin with [BepInPlugin] in RunicStorage.dll goes on its own GameObject.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "RunicStorage")
                ?? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RunicStorage.dll"));
            // Only concrete BaseUnityPlugin subclasses that carry [BepInPlugin] are created, since
            // the base constructor throws for a class without the attribute.
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                _plugins.Add((BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t));
            // The game: network, world, item database, inventory window and the local player at the origin.
            new ZDOMan(); new ZRoutedRpc();
            // Requests send this world UID as the text "42", and SharedOperationHost.Execute
            // answers WrongWorld to any other value.
            var znet = new GameObject("_ZNet").AddComponent<ZNet>(); znet.m_worldName = "World"; znet.m_worldUID = 42;
            _scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            _db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            _gui = new GameObject("_GUI").AddComponent<InventoryGui>();
            _gui.m_weight.font = new TMP_FontAsset();
            // The player stays inactive while its components are added, so their Awake runs only
            // after ZNetView and Player both exist; m_playerID 7 is also what makes a "private"
            // chest's creator 8.
            var go = new GameObject("Player"); go.SetActive(false);
            go.AddComponent<ZNetView>(); _player = go.AddComponent<Player>(); _player.m_playerID = 7;
            go.SetActive(true); Player.m_localPlayer = _player;
            // Three frames let the plugins start up, so their start-up log lines land in Output.
            Step(3, Frame);
        });
    }

    /// <summary>Ends the world: every live object is destroyed (so ZNet.OnDestroy and the plugin's OnDestroy run).</summary>
    public void Dispose()
    {
        // Key and mouse state are released first so that no input stays held into the next host.
        foreach (var k in _held) Input.SetKey(k, false);
        Input.SetMouseButton(0, false); Input.ResetInputAxes();
        // GameObjects go first, then every remaining Object, so components not attached to a
        // GameObject are destroyed as well.
        foreach (var o in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) Object.Destroy(o);
        foreach (var o in Object.FindObjectsByType<Object>(FindObjectsSortMode.None)) Object.Destroy(o);
        // These statics would otherwise outlive the host and be seen by the next one.
        ZRoutedRpc.instance = null; ZDOMan.instance = null; StoreGui.s_visible = false; Minimap.s_open = false;
        // A leftover lock or file only leaves the temporary folder behind; the IOException is
        // swallowed so that Dispose still finishes.
        if (_temp) try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Runs one command, then a few frames, and returns everything printed: output, log lines, new messages, GUI text.</summary>
    public string Run(string line) => Capture(() =>
    {
        // The command's own text is written before the frames run, so its output comes ahead of
        // what the frames report; a failure becomes one "error:" line, and Report still runs.
        try { Console.Write(Command(line.Trim())); Step(3, Frame); }
        catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        Report();
    });

    /// <summary>
    /// Redirects Console.Out only for the duration of action and restores it in finally, even when
    /// action throws, then returns all the text written.
    /// </summary>
    static string Capture(Action action)
    {
        var old = Console.Out; var w = new StringWriter();
        Console.SetOut(w);
        try { action(); } finally { Console.SetOut(old); }
        return w.ToString();
    }

    void Report()
    {
        // Only messages added since the last report are printed: with 5 messages and _seen at 3,
        // messages 3 and 4 are printed and _seen ends at 5.
        for (; _seen < MessageHud.Messages.Count; _seen++) Console.WriteLine("message: " + MessageHud.Messages[_seen]);
        var drawn = string.Join(" | ", GUI.Drawn);
        // The screen is printed only on change: the same text two frames in a row prints once, and
        // text that goes away prints "screen: (nothing)".
        if (drawn != _drawn) Console.WriteLine("screen: " + (drawn.Length == 0 ? "(nothing)" : drawn));
        _drawn = drawn;
    }

    /// <summary>Each frame's changes are reported, so text shown for a frame or two is seen too.</summary>
    void Step(int frames, float seconds) { for (int i = 0; i < frames; i++) { EngineLoop.Step(seconds); Report(); } }

    string Command(string line)
    {
        // Tokens are either double-quoted text, taken without its quotes and with spaces kept, or
        // runs of non-space characters: set Storage LockedSlots "0, 1" gives set, Storage,
        // LockedSlots and "0, 1". An empty line leaves no a[0], and Run reports that as an error.
        var a = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        // Joins the tokens from index n with single spaces, so quotes are dropped and runs of
        // spaces shrink to one.
        string Rest(int n) => string.Join(" ", a.Skip(n));
        // A flag counts anywhere after the command word, with case ignored.
        bool Has(string flag) => a.Skip(1).Contains(flag, StringComparer.OrdinalIgnoreCase);
        switch (a[0].ToLowerInvariant())
        {
            // item Prefab maxStack [Type] [display words]: the type defaults to Material, and any
            // words after it become the localized display name.
            case "item": return DefineItem(a[1], Int(a[2]), a.Length > 3 ? Enum.Parse<ItemDrop.ItemData.ItemType>(a[3], true) : ItemDrop.ItemData.ItemType.Material, a.Length > 4 ? Rest(4) : null);
            // chest name x z width height [private].
            case "chest": return PlaceChest(a[1], Num(a[2]), Num(a[3]), Int(a[4]), Int(a[5]), Has("private"));
            case "put": return Put(a);
            case "move":
                _player.transform.position = new Vector3(Num(a[1]), 0, Num(a[2]));
                // Both the transform and the player's ZDO get the new position, so code reading
                // either one sees the move.
                _player.m_nview.GetZDO().SetPosition(_player.transform.position);
                return "";
            case "set": return Set(a[1], a[2], Rest(3));
            case "press":
                // A chord such as "LeftAlt+Q" holds every key but the last, presses the last for
                // one frame, then lifts the modifiers that "hold" did not put down.
                var keys = Keys(a[1]);
                foreach (var k in keys[..^1]) Input.SetKey(k, true);
                Input.Press(keys[^1]); Step(1, Frame);
                foreach (var k in keys[..^1]) if (!_held.Contains(k)) Input.SetKey(k, false);
                return "";
            case "hold": foreach (var k in Keys(a[1])) { Input.SetKey(k, true); _held.Add(k); } return "";
            case "release": foreach (var k in Keys(a[1])) { Input.SetKey(k, false); _held.Remove(k); } return "";
            case "interact":
                var chest = Chest(a[1]);
                // takeall and stackall call those chest methods directly; without either flag the
                // chest is interacted with, as a long press when the hold flag is given.
                if (Has("takeall")) return "TakeAll: " + chest.TakeAll(_player) + "\n";
                if (Has("stackall")) { chest.StackAll(); return ""; }
                return "Interact: " + chest.Interact(_player, Has("hold"), false) + "\n";
            case "click":
                // click grid x y [Modifier]; the modifier defaults to Select.
                var grid = Grid(a[1]); var mod = a.Length > 4 ? Enum.Parse<InventoryGrid.Modifier>(a[4], true) : InventoryGrid.Modifier.Select;
                var pos = new Vector2i(Int(a[2]), Int(a[3]));
                // The left mouse button is down only during the call and is released in finally,
                // even if the handler throws.
                Input.SetMouseButton(0, true);
                try { _gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(pos.x, pos.y), pos, mod); } finally { Input.SetMouseButton(0, false); }
                return "";
            case "rclick":
                grid = Grid(a[1]);
                // rclick on a cell that has no grid element throws "no such slot".
                grid.OnRightDown(grid.GetElement(Int(a[2]), Int(a[3]), grid.GetInventory().GetWidth()) ?? throw new ArgumentException("no such slot"));
                return "";
            case "drag":
                grid = Grid(a[1]);
                var item = grid.GetInventory().GetItemAt(Int(a[2]), Int(a[3])) ?? throw new ArgumentException("empty slot");
                // The dragged amount defaults to the whole stack.
                _gui.SetupDragItem(item, grid.GetInventory(), a.Length > 4 ? Int(a[4]) : item.m_stack);
                return "";
            case "dropout": _gui.OnDropOutside(); return "";
            case "button":
                // Buttons are matched by GameObject name; when several share the name, the last
                // one in the returned order is clicked.
                var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).LastOrDefault(b => b.gameObject.name == a[1]) ?? throw new ArgumentException("no button " + a[1]);
                button.onClick.Invoke();
                return "";
            // Uses the raw text after the word "type", not the tokens, so quotes and spacing reach
            // the input unchanged.
            case "type": Input.Type(Unescape(line.Substring(4).Trim())); return "";
            case "wait":
                float frame = a.Length > 2 ? Num(a[2]) : Frame;
                // The frame count is seconds / frame, rounded and never below 1: "wait 1" gives 20
                // frames, and "wait 0.01" gives round(0.2) = 0, raised to 1.
                Step(Math.Max(1, (int)Math.Round(Num(a[1]) / frame)), frame);
                return "";
            case "request": return Request(a);
            case "show": return Show();
            default: throw new ArgumentException("unknown command " + a[0]);
        }
    }

    static int Int(string s) => int.Parse(s, Inv);
    static float Num(string s) => float.Parse(s, Inv);
    /// <summary>
    /// A lone "-" stands for empty text; the two-character sequences \n and \b become a newline and
    /// a backspace.
    /// </summary>
    static string Unescape(string s) => s == "-" ? "" : s.Replace("\\n", "\n").Replace("\\b", "\b");
    /// <summary>
    /// "leftalt+q" becomes [LeftAlt, Q]: the key names are parsed with case ignored.
    /// </summary>
    static KeyCode[] Keys(string chord) => chord.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
    /// <summary>
    /// The Unity bool test skips chests that have been destroyed.
    /// </summary>
    Container Chest(string name) => _chests.FirstOrDefault(c => c && c.m_name == name) ?? throw new ArgumentException("no chest " + name);
    /// <summary>
    /// "player" picks the player grid and any other name the container grid; a grid with no
    /// inventory, such as the container grid while no chest is open, throws.
    /// </summary>
    InventoryGrid Grid(string name) => (name == "player" ? _gui.m_playerGrid : _gui.m_containerGrid) is var g && g.GetInventory() != null ? g : throw new ArgumentException("no inventory in the " + name + " grid");

    string DefineItem(string prefab, int max, ItemDrop.ItemData.ItemType type, string display)
    {
        // The prefab stays inactive, so it only acts as a template; the shared name is "$item_"
        // plus the lowercased prefab name, e.g. "$item_wood".
        var go = new GameObject(prefab); go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = "$item_" + prefab.ToLowerInvariant(), m_maxStackSize = max, m_itemType = type };
        drop.m_itemData.m_dropPrefab = go;
        if (display != null) Localization.instance.AddWord(drop.m_itemData.m_shared.m_name, display);
        // The prefab is registered in both ObjectDB and ZNetScene, so lookups by prefab name
        // through either one find it.
        _db.m_items.Add(go); _scene.m_prefabs.Add(go);
        return "";
    }

    string PlaceChest(string name, float x, float z, int w, int h, bool denied)
    {
        // The chest is set up while inactive and activated last, so its components start with
        // name, size and lid objects already set.
        var go = new GameObject(name); go.SetActive(false);
        go.transform.position = new Vector3(x, 0, z);
        GameObject Part(string n) { var p = new GameObject(n); p.transform.SetParent(go.transform, false); return p; }
        go.AddComponent<ZNetView>(); var c = go.AddComponent<Container>();
        c.m_name = name; c.m_width = w; c.m_height = h; c.m_open = Part("open"); c.m_closed = Part("closed");
        // A private chest made by someone else: the player may not open it.
        if (denied) { c.m_privacy = Container.PrivacySetting.Private; c.m_creator = _player.m_playerID + 1; }
        go.SetActive(true); _chests.Add(c);
        return "";
    }

    /// <summary>put player|chest x y prefab count [locked] [equipped] [quest]. Chest items are written to the chest's ZDO and reloaded.</summary>
    string Put(string[] a)
    {
        // "player" leaves chest null, and the Unity bool test below then picks the player's
        // inventory.
        var chest = a[1] == "player" ? null : Chest(a[1]);
        var inv = chest ? chest.GetInventory() : _player.GetInventory();
        int x = Int(a[2]), y = Int(a[3]);
        // An occupied slot or one past the width or height is refused.
        if (x >= inv.GetWidth() || y >= inv.GetHeight() || inv.GetItemAt(x, y) != null) throw new ArgumentException("slot taken or outside");
        var prefab = _db.GetItemPrefab(a[4]) ?? throw new ArgumentException("no item " + a[4]);
        // The item is cloned from the prefab's data, then given its prefab, stack size and slot.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = Int(a[5]); item.m_gridPos = new Vector2i(x, y);
        var flags = a.Skip(6).Select(f => f.ToLowerInvariant()).ToArray();
        // The lock is this custom-data key with value "1", the same pair Items reads back as
        // "locked".
        if (flags.Contains("locked")) item.m_customData["runic.inventory.locked.v1"] = "1";
        item.m_equipped = flags.Contains("equipped");
        if (flags.Contains("quest"))
        {
            var s = item.m_shared;
            // A new shared block with m_questItem set is built from the old one's name, stack size
            // and type, so the flag goes on a block that belongs to this item only.
            item.m_shared = new() { m_name = s.m_name, m_maxStackSize = s.m_maxStackSize, m_itemType = s.m_itemType, m_questItem = true };
        }
        inv.GetAllItems().Add(item);
        // Player items stay in the live list, and Changed signals the change.
        if (!chest) { inv.Changed(false, false); return ""; }
        // Chest items go through the chest's ZDO: the inventory is saved there, the item is taken
        // out of the live list again, and Load rebuilds the contents from the stored bytes.
        var pkg = new ZPackage(); inv.Save(pkg);
        chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        inv.GetAllItems().Remove(item); chest.Load();
        return "";
    }

    string Set(string section, string key, string value)
    {
        if (section == "Host" && key == "Network")
        {
            // "off" removes the routed RPC instance, "on" makes a new one, and any other value
            // throws.
            ZRoutedRpc.instance = value == "off" ? null : value == "on" ? new ZRoutedRpc() : throw new ArgumentException("on or off");
            return "";
        }
        // The value is set on every loaded plugin; a section and key that no plugin has bound
        // throws, and a value that cannot be parsed is logged and the old value kept.
        foreach (var p in _plugins) p.Config[section, key].SetSerializedValue(value);
        return "";
    }

    /// <summary>request Action chest [rules|-] [expected] [query]: a storage request as another client would send it.</summary>
    string Request(string[] a)
    {
        var action = Enum.Parse<AuthorityStorageAction>(a[1], true);
        var zdo = Chest(a[2]).GetComponent<ZNetView>().GetZDO();
        // Inspect and PreviewOrganize always go as queries; any other action does only when
        // "query" is given.
        bool query = a.Contains("query") || action is AuthorityStorageAction.Inspect or AuthorityStorageAction.PreviewOrganize;
        // After the chest name, the first remaining token is the rules and the second the expected
        // rules; "-" stands for empty text.
        var text = a.Skip(3).Where(t => t != "query").Select(Unescape).ToArray();
        var r = new StorageAuthorityRequest
        {
            Action = action, Chest = zdo.m_uid, Rules = text.Length > 0 ? text[0] : "",
            ExpectedRules = text.Length > 1 ? text[1] : zdo.GetString("RunicStorage.ChestRules.v1")
        };
        string head = "request " + action + " " + a[2] + ": ";
        if (!query)
            return StorageOperationClient.Submit(r, null, (ok, reason) => Console.WriteLine(head + (ok ? "Committed" : "Denied " + reason))) ? "" : head + "not sent\n";
        // A query carries an empty 32x32 escrow inventory.
        r.Escrow = NativeInventoryCodec.Save(new Inventory("escrow", null, 32, 32));
        // A query goes out with this world's UID and a fresh request id; the callback prints the
        // status and reason, and for Inspect it also decodes the result.
        return InventoryOperationNetwork.Send(ZNet.instance.GetWorldUID().ToString(Inv), Guid.NewGuid().ToString("N"), StorageAuthorityCommands.QueryKind, r.Encode(),
            (status, reason, result) => Console.WriteLine(head + (OperationStatus)status + " " + reason + (status == 2 && action == AuthorityStorageAction.Inspect ? Inspected(result) : "")))
            ? "" : head + "not sent\n";
    }

    static string Inspected(byte[] result)
    {
        // The result holds the width, the height and then a saved inventory as a byte array; it is
        // loaded into a new inventory of that size and printed as e.g. "3x2: Wood x5@0,0".
        var p = new ZPackage(result); int w = p.ReadInt(), h = p.ReadInt();
        var inv = new Inventory("inspect", null, w, h); inv.Load(new ZPackage(p.ReadByteArray()));
        return $"{w}x{h}: {Items(inv, null)}";
    }

    static string Items(Inventory inv, InventoryGrid grid)
    {
        // Items are listed row by row, then left to right, as "Wood x5@1,0 (locked,equipped)"; the
        // shared name is used when an item has no drop prefab.
        var list = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
        {
            var flags = new List<string>();
            if (i.m_customData.TryGetValue("runic.inventory.locked.v1", out var l) && l == "1") flags.Add("locked");
            if (i.m_equipped) flags.Add("equipped");
            if (i.m_shared.m_questItem) flags.Add("quest");
            // A cell with images under it carries an outline (the trash selection).
            if (grid && grid.GetElement(i.m_gridPos.x, i.m_gridPos.y, inv.GetWidth()) is { } e && e.GetComponentsInChildren<Image>().Length > 0) flags.Add("marked");
            return $"{(i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name)} x{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}" + (flags.Count > 0 ? " (" + string.Join(",", flags) + ")" : "");
        });
        // An inventory with no items prints "(empty)".
        return inv.NrOfItems() == 0 ? "(empty)" : string.Join("; ", list);
    }

    /// <summary>
    /// Newlines inside a text are shown as \n, and empty texts are left out.
    /// </summary>
    static string Texts(Component root) => string.Join(" | ", root.GetComponentsInChildren<TMP_Text>().Select(t => t.text.Replace("\n", "\\n")).Where(t => t.Length > 0));

    /// <summary>The player's inventory, the window, then every chest: its items as stored in its ZDO, label, lid and viewer flag, rules.</summary>
    string Show()
    {
        var o = new System.Text.StringBuilder();
        var p = _player.transform.position;
        o.AppendLine($"player at {p.x.ToString(Inv)},{p.z.ToString(Inv)}: {Items(_player.GetInventory(), _gui.m_playerGrid)}");
        if (!InventoryGui.IsVisible()) o.AppendLine("window: closed");
        else
        {
            o.AppendLine("window: open" + (_gui.m_currentContainer ? " with " + _gui.m_currentContainer.m_name : "") +
                (_gui.m_dragItem != null ? $", dragging {_gui.m_dragItem.m_dropPrefab?.name} x{_gui.m_dragAmount}" : ""));
            if (_gui.m_containerGrid.GetInventory() is { } open) o.AppendLine("  chest grid: " + Items(open, null));
            if (Texts(_gui) is { Length: > 0 } t) o.AppendLine("  texts: " + t);
        }
        foreach (var c in _chests.Where(c => c))
        {
            var zdo = c.GetComponent<ZNetView>().GetZDO();
            var cp = c.transform.position;
            o.Append($"chest {c.m_name} at {cp.x.ToString(Inv)},{cp.z.ToString(Inv)} {c.m_width}x{c.m_height}{(c.m_privacy == Container.PrivacySetting.Private ? " private" : "")}" +
                $" lid {(c.m_open.activeSelf ? "open" : "closed")} viewers {zdo.GetInt(MultiAccessChestPresence.ViewerKey)}");
            if (c.GetComponentsInChildren<Light>().Length > 0) o.Append(" glowing");
            if (Texts(c) is { Length: > 0 } label) o.Append($" label \"{label}\"");
            if (zdo.GetString("RunicStorage.ChestRules.v1") is { Length: > 0 } rules) o.Append(" rules " + rules.Replace("\n", "\\n"));
            // The listing shows what is saved in the ZDO; only when nothing is stored does it show
            // the live inventory, prefixed "(nothing stored) live".
            var bytes = zdo.GetByteArray(ZDOVars.s_items);
            var inv = new Inventory(c.m_name, null, c.m_width, c.m_height);
            if (bytes != null) inv.Load(new ZPackage(bytes));
            o.AppendLine(": " + (bytes == null ? "(nothing stored) live " : "") + Items(bytes == null ? c.GetInventory() : inv, null));
        }
        if (GUI.Drawn.Count > 0) o.AppendLine("screen: " + string.Join(" | ", GUI.Drawn));
        return o.ToString();
    }
}
