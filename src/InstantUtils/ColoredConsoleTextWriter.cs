/*
 * Writes colored lines to the console through IConsole, which ConsoleImpl fills by forwarding to
 * System.Console.
 */
using System;
using System.Drawing;

namespace InstantUtils
{

  public class ColoredConsoleTextWriter : ColoredTextWriter
  {
    private readonly object _consoleSync = new object();

    internal IConsole Console = new ConsoleImpl();

    public override void WriteLineColored(string value, Color color)
    {
      // The lock keeps each color change together with its line when several threads write at
      // once.
      lock (_consoleSync)
      {
        ConsoleColor consoleColor;
        // A Color whose Name parses as a ConsoleColor, such as Color.Red, switches the foreground;
        // otherwise the current color stays.
        if (Enum.TryParse(color.Name, out consoleColor))
          Console.ForegroundColor = consoleColor;
        Console.WriteLine(value);
      }
    }
  }

  public interface IConsole
  {
    ConsoleColor ForegroundColor { get; set; }
    void WriteLine(string text);
  }

  public class ConsoleImpl : IConsole
  {
    public ConsoleColor ForegroundColor
    {
      get => Console.ForegroundColor;
      set => Console.ForegroundColor = value;
    }

    public void WriteLine(string text) => Console.Out.WriteLine(text);
  }
}
