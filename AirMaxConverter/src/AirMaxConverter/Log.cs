/*
 * Writes each message as one console line, a short tag before it, in a colour chosen by its level.
 */
using System;

namespace AirMaxConverter
{
// ── Console log: one coloured line a message ─────────────────────
static class Log
{
    public static void Info(string message)  => Write(ConsoleColor.Gray,   "[i] ", message);
    public static void Warn(string message)  => Write(ConsoleColor.Yellow, "[!] ", message);
    public static void Error(string message) => Write(ConsoleColor.Red,    "[x] ", message);
    public static void Ok(string message)    => Write(ConsoleColor.Green,  "[+] ", message);

    static void Write(ConsoleColor color, string prefix, string message)
    {
        // The previous colour is restored afterwards, so colours set elsewhere, such as the
        // theme's, persist between messages.
        ConsoleColor previous = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.WriteLine(prefix + message);
        Console.ForegroundColor = previous;
    }
}
}
