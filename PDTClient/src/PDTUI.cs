/*
 * Holds the application-wide fonts, brushes and pen used for drawing, plus a few shared numeric
 * settings. Load must run before any drawing, since every resource field is null until then, and
 * it builds all of them from one base font. Dispose frees them and does nothing if Load never ran.
 * GetColor turns a color name or #RRGGBB text into a Color.
 */
using System;
using System.Globalization;
using System.Drawing;

namespace PDTClient
{
  public static class PDTUI
  {
    #region "Public declarations"
    public static Font Font = null;
    public static Font FontAlt = null;
    public static Font FontKey = null;
    public static Font FontTip = null;
    public static Brush ForeColor = null;
    public static Brush BackColor = null;
    public static Brush BackAltColor = null;
    public static Brush ForeInvColor = null;
    public static Brush BackInvColor = null;
    public static Brush BackGreenColor = null;
    public static Brush BackYellowColor = null;
    public static Brush BackRedColor = null;
    public static Brush BackAlphaMode = null;
    public static Brush BackNumericMode = null;
    public static Brush BackFuncMode = null;
    public static Pen UnderlineColor = null;
    #endregion

    #region "Private declarations"
    /// <summary>
    /// Set by Load so that Dispose knows the resource fields are filled.
    /// </summary>
    private static Boolean IsLoaded = false;
    #endregion

    #region "Public constants"
    public static Int32 XYKoeff = 1;
    public static Int32 CharWidth = 10;
    public static Int32 LineCount = 15;
    public static Int32 KeyPressTimeout = 100;
    #endregion

    #region "Public methods"
    /// <summary>
    /// Exactly seven characters starting with # are read as three hex pairs for red, green and
    /// blue; for example, #FF8000 gives 255, 128, 0. Bad hex digits are caught and leave
    /// Color.Empty. Other text is matched case-insensitively against a fixed list of names, and an
    /// unknown name also yields Color.Empty. Name must not be null.
    /// </summary>
    public static Color GetColor(String Name)
    {
      Color Result = Color.Empty;
      if (Name.StartsWith("#") && Name.Length == 7)
      {
        try
        {
          // The three-argument FromArgb yields a fully opaque color.
          Result = Color.FromArgb(
            Int32.Parse(Name.Substring(1, 2), NumberStyles.HexNumber),
            Int32.Parse(Name.Substring(3, 2), NumberStyles.HexNumber),
            Int32.Parse(Name.Substring(5, 2), NumberStyles.HexNumber)
            );
        }
        catch { }
      }
      else
        switch (Name.ToLower())
        {
          case "yellow": Result = Color.FromArgb(unchecked((Int32)0xFFFFFF00)); break;
          case "white": Result = Color.FromArgb(unchecked((Int32)0xFFFFFFFF)); break;
          case "orange": Result = Color.FromArgb(unchecked((Int32)0xFFFFA500)); break;
          case "green": Result = Color.FromArgb(unchecked((Int32)0xFF008000)); break;
          case "violet": Result = Color.FromArgb(unchecked((Int32)0xFF8B00FF)); break;
          case "blue": Result = Color.FromArgb(unchecked((Int32)0xFF0000FF)); break;
          case "cyan": Result = Color.FromArgb(unchecked((Int32)0xFF42AAFF)); break;
          case "red": Result = Color.FromArgb(unchecked((Int32)0xFFFF0000)); break;
          case "black": Result = Color.FromArgb(unchecked((Int32)0xFF000000)); break;
        }
      return Result;
    }

    public static void Load(Font DefFont)
    {
      // A null font falls back to Times New Roman 12; the bold, key and tip fonts reuse the chosen
      // font's name with their own sizes.
      if (DefFont != null)
        Font = DefFont;
      else
        Font = new Font("Times New Roman", 12, FontStyle.Regular);
      FontAlt = new Font(Font.Name, Font.Size, FontStyle.Bold);
      FontKey = new Font(Font.Name, 72, FontStyle.Bold);
      FontTip = new Font(Font.Name, 8, FontStyle.Regular);
      ForeColor = new SolidBrush(Color.Black);
      BackColor = new SolidBrush(Color.White);
      BackAltColor = new SolidBrush(Color.WhiteSmoke);
      ForeInvColor = new SolidBrush(Color.White);
      BackInvColor = new SolidBrush(Color.Black);
      BackGreenColor = new SolidBrush(Color.LightGreen);
      BackYellowColor = new SolidBrush(Color.Yellow);
      BackRedColor = new SolidBrush(Color.Red);
      BackAlphaMode = new SolidBrush(Color.DarkOrange);
      BackNumericMode = new SolidBrush(Color.LightBlue);
      BackFuncMode = new SolidBrush(Color.RoyalBlue);
      UnderlineColor = new Pen(Color.LightGray);
      IsLoaded = true;
    }

    public static void Dispose()
    {
      if (IsLoaded == false)
        return;
      // This also disposes the base font, including one the caller passed into Load.
      Font.Dispose();
      FontAlt.Dispose();
      FontKey.Dispose();
      FontTip.Dispose();
      ForeColor.Dispose();
      BackColor.Dispose();
      BackAltColor.Dispose();
      ForeInvColor.Dispose();
      BackInvColor.Dispose();
      BackGreenColor.Dispose();
      BackYellowColor.Dispose();
      BackRedColor.Dispose();
      BackAlphaMode.Dispose();
      BackNumericMode.Dispose();
      BackFuncMode.Dispose();
      UnderlineColor.Dispose();
    }
    #endregion
  }
}
