/*
 * The exe is a GUI-subsystem program, which starts with no console. Print attaches to the console
 * of the shell that started it, once, and writes there.
 */
using TaskPreview.Interop;

namespace TaskPreview;

internal static class ConsoleHelper
{
    private static bool _attached;

    public static void Print(string text)
    {
        if (!_attached) _attached = NativeMethods.AttachToParentConsole();
        Console.Write(text);
        Console.Out.Flush();
    }
}
