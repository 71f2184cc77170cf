using System;
using System.Text;

namespace AirMaxConverter
{
static class ConsoleHelper
{
    // UTF-8 output so the block-character banner prints, on a dark background
    public static void ApplyTheme()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.BackgroundColor = ConsoleColor.Black;
        Console.ForegroundColor = ConsoleColor.Cyan;
    }
}
}
