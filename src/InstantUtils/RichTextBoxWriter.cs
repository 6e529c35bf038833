/*
 * Appends colored lines to a RichTextBox from any thread, coloring only the newly added text and
 * scrolling to it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstantUtils
{
  public class RichTextBoxWriter : ColoredTextWriter
  {
    private readonly RichTextBox _richTextBox;

    public override void WriteLineColored(string value, Color color)
    {
      // A newline is added only when missing, so text that already ends in one gets no second line
      // break.
      if (!value.EndsWith(Environment.NewLine))
      {
        value += Environment.NewLine;
      }

      Action act = () =>
      {
        //APPEND THE NEW TEXT
        var start = _richTextBox.TextLength;
        _richTextBox.AppendText(value);
        var stop = _richTextBox.TextLength;

        // SET THE COLOR ON THE NEW TEXT ONLY
        _richTextBox.Select(start, stop - start);
        _richTextBox.SelectionColor = color;
        _richTextBox.SelectionLength = 0; // de-select

        _richTextBox.ScrollToCaret();

      };

      // Calls from other threads are marshalled to the control's UI thread with a blocking Invoke.
      if (_richTextBox.InvokeRequired)
      {
        _richTextBox.Invoke(act);
      }
      else
      {
        act();
      }
    }

    public RichTextBoxWriter(RichTextBox rtb)
    {
      _richTextBox = rtb;
    }
  }
}
