// Host stand-in: runs the game as the Unity player would; the commands of the console (show, click, type, call, key, …) for the Player and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Player
{
    /// <summary>
    /// One running game and its console commands: show, click PATH, type PATH TEXT, type keyboard TEXT,
    /// call [PATH/]TYPE.METHOD [ARG…], key NAME, pause, resume, wait SECONDS, quit.
    /// A PATH is the '/'-separated object names from a root (the loaded scene's roots, then the DontDestroyOnLoad
    /// roots); the second and later siblings with the same name are "Name#2", "Name#3", ….
    /// Quoting: "..." (with \" \\ \n \t inside) may wrap a PATH or a TEXT. `click` takes the rest of the line as PATH;
    /// `type` takes the shortest run of leading words that names an InputField as PATH and the rest as TEXT (quote it to
    /// keep outer spaces or to type nothing); `call` splits its arguments at spaces, and a quoted argument is always
    /// literal text, while an unquoted `@name` is the component's field or property and `null` is null.
    /// </summary>
    public sealed class PlayerHost
    {
        const int FramesAfterCommand = 3;
        static readonly Assembly[] ScriptAssemblies = { typeof(GameController).Assembly, typeof(DG.Tweening.DOTween).Assembly };

        bool quitCommand;

        PlayerHost() { }

        /// <summary>True once `quit` ran or the game called Application.Quit.</summary>
        public bool Ended => quitCommand || Host.QuitRequested || Host.Quitting;

        public static PlayerHost Start(string dataDir, float fixedStep = 0, int? randomSeed = null)
        {
            string root = FindProjectRoot();
            Directory.CreateDirectory(dataDir);
            Host.Configure(root, dataDir, fixedStep, ScriptAssemblies);
            if (randomSeed.HasValue) UnityEngine.Random.InitState(randomSeed.Value);
            Host.LoadFirstScene();
            Host.Frame();
            return new PlayerHost();
        }

        // The folder holding ProjectSettings/ProjectSettings.json, above the program or the current directory
        // (PLAYER_PROJECT_ROOT overrides it).
        static string FindProjectRoot()
        {
            string env = Environment.GetEnvironmentVariable("PLAYER_PROJECT_ROOT");
            if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "ProjectSettings", "ProjectSettings.json"))) return d.FullName;
            throw new InvalidOperationException("no ProjectSettings/ProjectSettings.json found above " + AppContext.BaseDirectory +
                " or " + Directory.GetCurrentDirectory() + " (set PLAYER_PROJECT_ROOT)");
        }

        // ---- commands ----

        /// <summary>Runs one command line and returns what it prints (lines joined by '\n', no trailing newline).</summary>
        public string Execute(string commandLine)
        {
            Host.MakeCurrent();
            string line = (commandLine ?? "").Trim();
            if (line.Length == 0) return "";
            int sp = IndexOfSpace(line);
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string output;
            try
            {
                switch (cmd)
                {
                    case "show": output = string.Join("\n", Texts()); break;
                    case "click": output = Click(rest); break;
                    case "type": output = TypeCommand(rest); break;
                    case "call": output = Call(rest); break;
                    case "key":
                        if (!Enum.TryParse(rest, true, out KeyCode key) || rest.Length == 0 || char.IsDigit(rest[0]))
                            throw new CommandError($"unknown key '{rest}' (a KeyCode name, e.g. Escape)");
                        Host.PressKey(key);
                        output = "";
                        break;
                    case "pause": Host.Pause(true); output = ""; break;
                    case "resume": Host.Pause(false); output = ""; break;
                    case "wait":
                        if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0)
                            throw new CommandError($"wait needs a number of seconds, not '{rest}'");
                        Host.Wait(seconds);
                        return "";
                    case "quit":
                        quitCommand = true;
                        Host.Quit();
                        return "";
                    default:
                        throw new CommandError($"unknown command '{cmd}' (show, click, type, call, key, pause, resume, wait, quit)");
                }
            }
            catch (CommandError e) { output = "error: " + e.Message; }
            catch (Exception e) { output = $"error: {e.GetType().Name}: {e.Message}"; }
            try { Host.RunFrames(FramesAfterCommand); }
            catch (Exception e) { output += (output.Length > 0 ? "\n" : "") + $"error: {e.GetType().Name}: {e.Message}"; }
            return output;
        }

        sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        string Click(string rest)
        {
            string path = rest.StartsWith("\"") ? Unquote(rest) : rest;
            var go = Find(path) ?? throw new CommandError($"no object at '{path}'");
            var button = go.GetComponent<Button>() ?? throw new CommandError($"'{path}' has no Button");
            // Unity's Button quietly ignores a press while it is inactive or not interactable.
            // This command reports either case as an error instead, so a script notices the missed
            // click.
            if (!go.activeInHierarchy || !button.enabled) throw new CommandError($"'{path}' is not active");
            if (!button.IsInteractable()) throw new CommandError($"'{path}' is not interactable");
            Host.Click(button);
            return "";
        }

        // type PATH TEXT: PATH is "quoted", or the shortest run of leading words that names an InputField; TEXT is the
        // rest of the line, "quoted" to keep outer spaces or to be empty. `type keyboard TEXT` types into the on-screen keyboard.
        string TypeCommand(string rest)
        {
            string path = null, text = "";
            bool keyboard = false;
            if (rest.StartsWith("\""))
            {
                int end = QuotedEnd(rest);
                path = Unquote(rest.Substring(0, end));
                text = rest.Substring(end).Trim();
            }
            else
            {
                for (int i = 0; i <= rest.Length && path == null; i++)
                {
                    if (i < rest.Length && !char.IsWhiteSpace(rest[i])) continue;
                    string candidate = rest.Substring(0, i);
                    keyboard = candidate == "keyboard";
                    if (keyboard || Find(candidate)?.GetComponent<InputField>() != null)
                    {
                        path = candidate;
                        text = rest.Substring(i).Trim();
                    }
                }
                if (path == null)
                {
                    int sp = IndexOfSpace(rest);
                    throw new CommandError($"no InputField at '{(sp < 0 ? rest : rest.Substring(0, sp))}'");
                }
            }
            if (text.StartsWith("\"") && QuotedEnd(text) == text.Length) text = Unquote(text);

            if (keyboard)
            {
                if (Host.OpenKeyboard == null) throw new CommandError("no on-screen keyboard is open");
                Host.SubmitKeyboard(text);
                return "";
            }
            var go = Find(path) ?? throw new CommandError($"no object at '{path}'");
            var field = go.GetComponent<InputField>() ?? throw new CommandError($"'{path}' has no InputField");
            // In Unity, an InputField that is inactive or not interactable cannot be selected, so
            // typed text would go nowhere. Here that case is reported as an error rather than
            // dropped silently.
            if (!go.activeInHierarchy || !field.enabled) throw new CommandError($"'{path}' is not active");
            if (!field.IsInteractable()) throw new CommandError($"'{path}' is not interactable");
            Host.Type(field, text);
            return "";
        }

        // ---- call TYPE.METHOD [ARG…] ----

        string Call(string rest)
        {
            var tokens = Tokenize(rest);
            if (tokens.Count == 0) throw new CommandError("call needs TYPE.METHOD");
            string target = tokens[0].text;
            // PATH/TYPE.METHOD: the component on that object (one item of a list) instead of the first active one
            int slash = target.LastIndexOf('/');
            string onPath = slash < 0 ? null : target.Substring(0, slash);
            target = target.Substring(slash + 1);
            int dot = target.LastIndexOf('.');
            if (dot <= 0 || dot == target.Length - 1) throw new CommandError($"'{target}' is not TYPE.METHOD");
            var type = ResolveType(target.Substring(0, dot));
            string name = target.Substring(dot + 1);
            var args = tokens.Skip(1).ToList();

            var component = !typeof(Component).IsAssignableFrom(type) ? null
                : onPath == null ? ActiveComponent(type)
                : (Find(onPath) ?? throw new CommandError($"no object at '{onPath}'")).GetComponent(type) is Component c && (!(c is Behaviour b) || b.isActiveAndEnabled) ? c
                : throw new CommandError($"no active {type.Name} at '{onPath}'");
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition).OrderBy(m => m.GetParameters().Length).ToList();
            if (methods.Count == 0) throw new CommandError($"{type.Name} has no public method {name}");

            var problems = new List<string>();
            foreach (var m in methods)
            {
                if (!m.IsStatic && component == null)
                {
                    problems.Add($"no active {type.Name} in the scene");
                    continue;
                }
                var ps = m.GetParameters();
                int required = ps.Count(p => !p.IsOptional && !IsParams(p));
                if (args.Count < required || args.Count > ps.Length)
                {
                    problems.Add($"{Signature(m)} takes {(required == ps.Length ? ps.Length.ToString() : required + " to " + ps.Length)} argument(s)");
                    continue;
                }
                object[] values;
                try
                {
                    values = ps.Select((p, i) => i < args.Count ? Argument(args[i], p.ParameterType, component)
                        : IsParams(p) ? Array.CreateInstance(p.ParameterType.GetElementType(), 0) : Type.Missing).ToArray();
                }
                catch (CommandError e)
                {
                    problems.Add($"{Signature(m)}: {e.Message}");
                    continue;
                }
                object result;
                try { result = m.Invoke(m.IsStatic ? null : component, values); }
                catch (TargetInvocationException e)
                {
                    var inner = e.InnerException ?? e;
                    throw new CommandError($"{type.Name}.{name} threw {inner.GetType().Name}: {inner.Message}");
                }
                if (result is IEnumerator routine)
                {
                    var owner = component as MonoBehaviour ?? throw new CommandError($"no active {type.Name} to run the coroutine {name} on");
                    owner.StartCoroutine(routine);
                    return "";
                }
                return m.ReturnType == typeof(void) ? "" : "=> " + Describe(result);
            }
            throw new CommandError(string.Join("; ", problems.Distinct()));
        }

        static bool IsParams(ParameterInfo p) => p.IsDefined(typeof(ParamArrayAttribute), false);
        static string Signature(MethodInfo m) =>
            $"{m.DeclaringType.Name}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})";

        static Dictionary<string, List<Type>> typeIndex;

        // A type by full or simple name over the Game, Sdks and UnityEngine assemblies; components win an ambiguous simple name.
        static Type ResolveType(string name)
        {
            if (typeIndex == null)
            {
                typeIndex = new Dictionary<string, List<Type>>();
                foreach (var a in ScriptAssemblies.Append(typeof(Object).Assembly))
                {
                    Type[] types;
                    try { types = a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                        foreach (var key in new[] { t.Name, t.FullName, t.FullName?.Replace('+', '.') }.Where(k => k != null).Distinct())
                        {
                            if (!typeIndex.TryGetValue(key, out var list)) typeIndex[key] = list = new List<Type>();
                            list.Add(t);
                        }
                }
            }
            if (!typeIndex.TryGetValue(name, out var found)) throw new CommandError($"unknown type '{name}'");
            if (found.Count > 1) found = found.Where(t => typeof(Component).IsAssignableFrom(t)).ToList();
            if (found.Count != 1) throw new CommandError($"type name '{name}' is ambiguous: {string.Join(", ", typeIndex[name].Select(t => t.FullName))}");
            return found[0];
        }

        static Component ActiveComponent(Type type) =>
            Object.FindObjectsOfType(type).OfType<Component>().FirstOrDefault(c => c != null && (!(c is Behaviour b) || b.isActiveAndEnabled));

        // One argument: "quoted" is always literal text; unquoted `@name` is the component's field or property, `null` is null.
        object Argument((string text, bool quoted) arg, Type type, Component component)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            string s = arg.text;
            if (!arg.quoted && s.StartsWith("@") && s.Length > 1)
            {
                if (component == null) throw new CommandError($"no component for {s}");
                return Adapt(MemberValue(component, s.Substring(1)), type, s);
            }
            if (!arg.quoted && s == "null" && (!t.IsValueType || t != type) && t != typeof(string)) return null;
            if (t == typeof(string) || t == typeof(object)) return s;
            if (t.IsEnum)
            {
                try
                {
                    var v = Enum.Parse(t, s, true);
                    if (Enum.IsDefined(t, v) || t.IsDefined(typeof(FlagsAttribute), false)) return v;
                }
                catch (ArgumentException) { }
                throw new CommandError($"'{s}' is not a {t.Name} ({string.Join(", ", Enum.GetNames(t))})");
            }
            if (t == typeof(bool))
            {
                if (bool.TryParse(s, out var b)) return b;
                throw new CommandError($"'{s}' is not a bool");
            }
            if (t.IsPrimitive || t == typeof(decimal))
            {
                try { return Convert.ChangeType(s, t, CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                {
                    throw new CommandError($"'{s}' is not a {t.Name}");
                }
            }
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t) || t.IsInterface)
                return Adapt(Find(s) ?? throw new CommandError($"no object at '{s}'"), type, s);
            throw new CommandError($"cannot pass '{s}' as a {t.Name}");
        }

        static object Adapt(object value, Type type, string what)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || (value is Object o && o == null))
            {
                if (t.IsValueType && t == type) throw new CommandError($"{what} is null, a {t.Name} is wanted");
                return null;
            }
            if (t.IsInstanceOfType(value)) return value;
            if (t == typeof(GameObject) && value is Component c) return c.gameObject;
            var go = value as GameObject ?? (value as Component)?.gameObject;
            if (go != null && (typeof(Component).IsAssignableFrom(t) || t.IsInterface))
                return go.GetComponent(t) ?? throw new CommandError($"{what} has no {t.Name}");
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t) && !t.IsEnum)
            {
                try { return Convert.ChangeType(value, t, CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            throw new CommandError($"{what} is a {value.GetType().Name}, a {t.Name} is wanted");
        }

        static object MemberValue(object target, string name)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, all);
                if (f != null) return f.GetValue(target);
                var p = t.GetProperty(name, all);
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) return p.GetValue(target);
            }
            throw new CommandError($"{target.GetType().Name} has no field or property {name}");
        }

        static string Describe(object value) =>
            value == null || (value is Object o && o == null) ? "null"
            : value is string s ? Quote(s)
            : value is GameObject go ? PathOf(go)
            : value is Component c ? PathOf(c.gameObject) + " (" + c.GetType().Name + ")"
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        // ---- the screen ----

        sealed class Item
        {
            public GameObject go;
            public string path, kind, text;
            public bool isDialog, placeholder;
            public Object dialog;
        }

        // Open dialogs first (each with its texts, buttons and inputs, indented), then every other visible text, input and button.
        IEnumerable<Item> Screen()
        {
            var items = new List<Item>();
            var consumed = new HashSet<Text>();
            foreach (var (go, path) in ActiveObjects())
            {
                var dialog = go.GetComponent<Dialog>();
                if (dialog != null && dialog.enabled) items.Add(new Item { go = go, path = path, kind = "dialog", isDialog = true });
                var owner = go.GetComponentInParent<Dialog>();
                var item = new Item { go = go, path = path, dialog = owner != null && owner.enabled ? owner : null };
                var button = go.GetComponent<Button>();
                var input = go.GetComponent<InputField>();
                var text = go.GetComponent<Text>();
                if (button != null && button.enabled)
                {
                    var label = go.GetComponentsInChildren<Text>().FirstOrDefault(x => TextOf(x) != null);
                    if (label != null) consumed.Add(label);
                    item.kind = button.IsInteractable() ? "button" : "button disabled";
                    item.text = label != null ? TextOf(label) : null;
                }
                else if (input != null && input.enabled)
                {
                    if (input.textComponent != null) consumed.Add(input.textComponent);
                    if (input.placeholder is Text ph) consumed.Add(ph);
                    item.kind = input.IsInteractable() ? "input" : "input disabled";
                    item.text = input.text;
                    string placeholder = TextOf(input.placeholder as Text);
                    if (item.text.Length == 0 && placeholder != null) { item.text = placeholder; item.placeholder = true; }
                }
                else if (text != null && !consumed.Contains(text) && TextOf(text) != null)
                {
                    item.text = TextOf(text);
                }
                else if (go.GetComponent<Collider2D>() is Collider2D touch && touch.enabled && touch.transform.parent != null)
                {
                    // what a finger can touch on the board, e.g. a piece that may move: named by the collider's owner
                    item.path = path.Substring(0, path.LastIndexOf('/'));
                    item.kind = "touch";
                }
                else continue;
                items.Add(item);
            }
            var dialogs = items.Where(i => i.isDialog).ToList();
            foreach (var d in dialogs)
            {
                var self = d.go.GetComponent<Dialog>();
                yield return d;
                foreach (var i in items.Where(i => !i.isDialog && ReferenceEquals(i.dialog, self))) yield return i;
            }
            foreach (var i in items.Where(i => !i.isDialog && i.dialog == null)) yield return i;
        }

        // The visible text of a Text: enabled and non-empty; a PersianText's logical RawText.
        static string TextOf(Text t)
        {
            if (t == null || !t.enabled || !t.gameObject.activeInHierarchy) return null;
            string s = t is PersianText p ? p.RawText : t.text;
            return string.IsNullOrEmpty(s) ? null : s;
        }

        static string Line(Item i)
        {
            string indent = i.dialog != null ? "  " : "";
            if (i.isDialog) return $"{i.path} [dialog]";
            if (i.kind == null) return $"{indent}{i.path}: {Quote(i.text)}";
            return $"{indent}{i.path} [{i.kind}]" + (i.text == null ? "" : i.placeholder ? " placeholder " + Quote(i.text) : " " + Quote(i.text));
        }

        /// <summary>The lines of `show`.</summary>
        public List<string> Texts() => Screen().Select(Line).ToList();

        /// <summary>Runs frames until a visible text, button label, input or dialog text contains the substring; false if the time ran out.</summary>
        public bool WaitForText(string substring, float maxSeconds)
        {
            float end = Time.realtimeSinceStartup + maxSeconds;
            while (true)
            {
                if (Screen().Any(i => i.text != null && i.text.Contains(substring))) return true;
                if (Time.realtimeSinceStartup >= end) return false;
                Host.Frame();
            }
        }

        public bool RunUntil(Func<bool> condition, int maxFrames) => Host.RunUntil(condition, maxFrames);

        // ---- paths ----

        static List<GameObject> Roots() => Host.RootObjects().Where(g => g != null).ToList();
        static List<GameObject> Children(GameObject go) =>
            go.transform.Cast<Transform>().Where(t => t != null).Select(t => t.gameObject).ToList();

        static string Segment(GameObject go, List<GameObject> siblings)
        {
            int n = 1;
            foreach (var s in siblings)
            {
                if (ReferenceEquals(s, go)) break;
                if (s.name == go.name) n++;
            }
            return n == 1 ? go.name : go.name + "#" + n;
        }

        IEnumerable<(GameObject, string)> ActiveObjects()
        {
            var stack = new Stack<(GameObject, string)>();
            var roots = Roots();
            for (int i = roots.Count - 1; i >= 0; i--)
                if (roots[i].activeInHierarchy) stack.Push((roots[i], Segment(roots[i], roots)));
            while (stack.Count > 0)
            {
                var (go, path) = stack.Pop();
                yield return (go, path);
                var children = Children(go);
                for (int i = children.Count - 1; i >= 0; i--)
                    if (children[i].activeInHierarchy) stack.Push((children[i], path + "/" + Segment(children[i], children)));
            }
        }

        /// <summary>The path of an object as `show` prints it.</summary>
        public static string PathOf(GameObject go)
        {
            var parent = go.transform.parent;
            return parent == null ? Segment(go, Roots()) : PathOf(parent.gameObject) + "/" + Segment(go, Children(parent.gameObject));
        }

        /// <summary>The object at a path, active or not; null if there is none.</summary>
        public GameObject Find(string path)
        {
            var parts = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            GameObject go = null;
            foreach (var part in parts)
            {
                // Transform.Find gives the first child with a name. Here Pick can also choose a
                // later sibling with the same name through a "#N" suffix.
                go = Pick(go == null ? Roots() : Children(go), part);
                if (go == null) return null;
            }
            return go;
        }

        static GameObject Pick(List<GameObject> candidates, string segment)
        {
            // A name that itself contains '#' is matched exactly before the suffix is read as an
            // index. With children A, A and A#2, the segment "A#2" gives the third child, not the
            // second A.
            var exact = candidates.FirstOrDefault(g => g.name == segment);
            if (exact != null) return exact;
            int hash = segment.LastIndexOf('#');
            if (hash <= 0 || !int.TryParse(segment.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 1) return null;
            string name = segment.Substring(0, hash);
            return candidates.Where(g => g.name == name).Skip(n - 1).FirstOrDefault();
        }

        // ---- quoting: "..." with \" and \\ inside ----

        static int IndexOfSpace(string s)
        {
            for (int i = 0; i < s.Length; i++) if (char.IsWhiteSpace(s[i])) return i;
            return -1;
        }

        // The index just past the closing quote of the quoted token at the start of s.
        static int QuotedEnd(string s)
        {
            for (int i = 1; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) i++;
                else if (s[i] == '"') return i + 1;
            }
            throw new CommandError("unclosed quote");
        }

        static string Unquote(string s)
        {
            s = s.Trim();
            if (!s.StartsWith("\"")) return s;
            if (QuotedEnd(s) != s.Length) throw new CommandError("text after a closing quote");
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length - 1)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static List<(string text, bool quoted)> Tokenize(string s)
        {
            var tokens = new List<(string, bool)>();
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) return tokens;
                if (s[i] == '"')
                {
                    int end = i + QuotedEnd(s.Substring(i));
                    tokens.Add((Unquote(s.Substring(i, end - i)), true));
                    i = end;
                }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
                    tokens.Add((s.Substring(start, i - start), false));
                }
            }
        }

        /// <summary>A text as show prints it: in double quotes, with \ " and line breaks escaped.</summary>
        public static string Quote(string s) =>
            "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
    }
}
