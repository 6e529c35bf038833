using System.Drawing;
using System.Windows.Forms;

namespace InstantUtils
{
  public static class FormUtilities
  {
    /// <summary>
    /// Use with buttons whose UseVisualStyleBackColor is disabled
    /// </summary>
    /// <param name="btn"></param>
    /// <param name="color"></param>
    public static void ColorizeButton(Button btn, Color color)
    {
      btn.BackColor = color;
      btn.ForeColor = Color.White;
      btn.FlatStyle = FlatStyle.Flat;
      // The border matches the fill, so the flat button shows no separate outline.
      btn.FlatAppearance.BorderColor = color;
    }

    /// <summary>
    /// Use with buttons whose UseVisualStyleBackColor is disabled
    /// Restores the "I'm clicked" feature to the button
    /// </summary>
    /// <param name="btn"></param>
    public static void DeColorizeButton(Button btn)
    {
      btn.BackColor = SystemColors.Control;
      btn.ForeColor = SystemColors.ControlText;
      // Returns to standard style; FlatAppearance.BorderColor stays set but only applies in flat
      // style.
      btn.FlatStyle = FlatStyle.Standard;
    }
  }
}
