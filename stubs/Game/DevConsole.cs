// Stand-in for the game's developer console: runs one typed line as a [CCommand] method.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// The first word of a line names a [CCommand] static method of any loaded assembly; the other
/// words fill its parameters in order, missing ones take their defaults, and the last parameter
/// takes the rest of the line (so a chat line or a note keeps its spaces).
/// </summary>
public static class DevConsole
{
    public static void Run(string line)
    {
        string trimmed = (line ?? string.Empty).Trim();
        if (trimmed.Length == 0) return;

        string[] split = trimmed.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
        string name = split[0];
        string rest = split.Length > 1 ? split[1] : string.Empty;

        if (name.Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (attribute, _) in Commands().OrderBy(c => c.Attribute.Name, StringComparer.OrdinalIgnoreCase))
                GameScreen.Print($"{attribute.Name}: {attribute.Help}");
            return;
        }

        var command = Commands().FirstOrDefault(c => c.Attribute.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (command.Method == null)
        {
            GameScreen.Print($"Unknown command '{name}'. Type help for the list.");
            return;
        }

        ParameterInfo[] parameters = command.Method.GetParameters();
        object[] arguments = new object[parameters.Length];
        try
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                string word = NextWord(ref rest, i == parameters.Length - 1);
                arguments[i] = word == null
                    ? (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : DefaultOf(parameters[i].ParameterType))
                    : Convert.ChangeType(word, parameters[i].ParameterType, CultureInfo.InvariantCulture);
            }
            command.Method.Invoke(null, arguments);
        }
        catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
        {
            GameScreen.Print($"{command.Attribute.Name}: {ex.Message} ({command.Attribute.Help})");
        }
        catch (TargetInvocationException ex)
        {
            // A failing command is reported, as the game's console does, and the game goes on.
            GameScreen.Print($"Command '{name}' failed: {ex.InnerException}");
        }
    }

    // The next word, or the whole remainder for the last parameter; null when nothing is left.
    private static string NextWord(ref string rest, bool takeRest)
    {
        rest = rest.TrimStart();
        if (rest.Length == 0) return null;
        if (takeRest)
        {
            string all = rest.TrimEnd();
            rest = string.Empty;
            return all;
        }
        string[] split = rest.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
        rest = split.Length > 1 ? split[1] : string.Empty;
        return split[0];
    }

    private static object DefaultOf(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    // Found once per assembly; an assembly can hold commands only if it references this one.
    private static readonly Dictionary<Assembly, List<(CCommand Attribute, MethodInfo Method)>> Found = new();

    private static IEnumerable<(CCommand Attribute, MethodInfo Method)> Commands()
    {
        Assembly game = typeof(CCommand).Assembly;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!Found.TryGetValue(assembly, out var list))
            {
                list = new List<(CCommand, MethodInfo)>();
                if (!assembly.IsDynamic && (assembly == game
                    || assembly.GetReferencedAssemblies().Any(reference => reference.Name == game.GetName().Name)))
                    list.AddRange(Scan(assembly));
                Found[assembly] = list;
            }
            foreach (var command in list) yield return command;
        }
    }

    private static IEnumerable<(CCommand Attribute, MethodInfo Method)> Scan(Assembly assembly)
    {
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        foreach (Type type in types)
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                CCommand attribute = method.GetCustomAttribute<CCommand>();
                if (attribute != null) yield return (attribute, method);
            }
    }
}
