/*
 * Draws small text tips into cached bitmaps and paints the visible ones stacked in a framed
 * column. On Update each tip asks its callback for text, font, brushes and a timeout flag, and
 * GoOut ticks a countdown that hides a timed-out tip after three calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PDTClient
{
  public class PDTTip
  {
    private Bitmap Bitmap;
    private DrawTipHandler OnDrawTip;
    /// <summary>
    /// Countdown state: GoOut raises negative values by one toward 0, 0 means hidden, and 1 means
    /// shown with no timeout; a new tip starts at -3.
    /// </summary>
    private Int32 Visibility;

    public PDTTip(Bitmap Bitmap, DrawTipHandler OnDrawTip)
    {
      this.Bitmap = Bitmap;
      this.OnDrawTip = OnDrawTip;
      this.Visibility = -3;
    }

    public Boolean GoOut()
    {
      Boolean Result = Visibility < 0;
      if (Result)
        Visibility++;
      return Result;
    }

    public void Update()
    {
      if (Bitmap == null)
        return;
      using (Graphics g = Graphics.FromImage(Bitmap))
      {
        String Text;
        Font TipFont;
        Brush TipBackColor, TipForeColor;
        Boolean Timeout;
        OnDrawTip(out Text, out TipFont, out TipBackColor, out TipForeColor, out Timeout);
        if (Text.Length == 0)
        {
          Visibility = 0;
          return;
        }
        // A timeout restarts the countdown only from a non-negative state, so a tip already fading
        // keeps its progress instead of being reset on every Update.
        if (Timeout == false)
          Visibility = 1;
        else
          if (Timeout == true && Visibility >= 0)
            Visibility = -3;
        Rectangle TipRect = new Rectangle(0, 0, Bitmap.Width, Bitmap.Height);
        g.FillRectangle(TipBackColor, TipRect);
        StringFormat sf = new StringFormat(StringFormatFlags.NoWrap);
        sf.Alignment = StringAlignment.Center;
        sf.LineAlignment = StringAlignment.Center;
        g.DrawString(Text, TipFont, TipForeColor, TipRect, sf);
        sf.Dispose();
      }
    }

    public void Paint(Graphics Graphics, Int32 X, Int32 Y)
    {
      if (Bitmap == null)
        return;
      CoreDll.GraphicsEx.DrawImage(Graphics, Bitmap, 180, X, Y);
    }

    public void Dispose()
    {
      if (Bitmap != null)
      {
        Bitmap.Dispose();
        Bitmap = null;
      }
    }

    public Boolean Visible
    {
      get { return Visibility != 0; }
    }
  }

  public class PDTTips
  {
    private List<PDTTip> Tips;
    private Int32 TipWidth;
    private Int32 TipHeight;

    public PDTTips(Int32 TipWidth, Int32 TipHeight)
    {
      this.TipWidth = TipWidth;
      this.TipHeight = TipHeight;
      Tips = new List<PDTTip>(5);
    }

    public PDTTip Add(DrawTipHandler OnDrawTip)
    {
      PDTTip P = new PDTTip(new Bitmap(TipWidth, TipHeight), OnDrawTip);
      Tips.Add(P);
      return P;
    }

    /// <summary>
    /// Calls GoOut on every tip without stopping at the first true, so all countdowns advance; true
    /// means at least one tip was still counting down.
    /// </summary>
    public Boolean GoOut()
    {
      Boolean Result = false;
      foreach (PDTTip t in Tips)
        if (t.GoOut() == true)
          Result = true;
      return Result;
    }

    public void Paint(Graphics Graphics, Int32 X, Int32 Y)
    {
      // Height is one pixel plus TipHeight+1 for each visible tip: two visible tips of height 20
      // give 43, which leaves a one-pixel frame around and between them.
      Int32 P = 1;
      foreach (PDTTip t in Tips)
        if (t.Visible == true)
          P += TipHeight + 1;
      if (P == 1)
        return;
      using (Bitmap B = new Bitmap(TipWidth + 2, P))
      {
        using (Graphics G = Graphics.FromImage(B))
        {
          // Needs PDTUI.Load to have run, because BackAltColor is null until then.
          G.FillRectangle(PDTUI.BackAltColor, 0, 0, B.Width, B.Height);
        }
        CoreDll.GraphicsEx.DrawImage(Graphics, B, 130, X, Y);
        P = Y + 1;
        foreach (PDTTip t in Tips)
          if (t.Visible == true)
          {
            t.Paint(Graphics, X + 1, P);
            P += TipHeight + 1;
          }
      }
    }

    public void Dispose()
    {
      foreach (PDTTip t in Tips)
        t.Dispose();
    }
  
  }
}
