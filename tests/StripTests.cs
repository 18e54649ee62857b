/*
 * One test per feature of the strip, through the program's own classes joined as Program joins them, then the
 * rules that the features rest on. Run inside Xvfb; each test starts from empty settings and puts the user's back after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test on its
/// own.
/// </summary>
public class StripTests : IDisposable {
  private const string Key = @"Software\Lumeview";
  /// <summary>
  /// The user's values under Key, taken out before the test and written back by Dispose.
  /// </summary>
  private readonly Dictionary<string, object> saved = new Dictionary<string, object>();
  /// <summary>
  /// Dispose recreates the key only when it was there before the test.
  /// </summary>
  private readonly bool existed;
  private readonly Settings cfg = new Settings();
  private readonly Meter m = new Meter();
  /// <summary>
  /// Expected positions derive from these: the full primary screen and its working area without the
  /// taskbar.
  /// </summary>
  private readonly Rectangle bd = Screen.PrimaryScreen.Bounds, wa = Screen.PrimaryScreen.WorkingArea;

  public StripTests() {
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) existed = k != null;
    // CreateSubKey also makes a missing key; deleting every value makes each Settings.Get return
    // its fallback.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
      foreach (string n in k.GetValueNames()) { saved[n] = k.GetValue(n); k.DeleteValue(n); }
    // A first Sample sets load and memory but leaves both rates at 0, which MeterReadsThisMachine
    // checks.
    m.Sample();
  }
  public void Dispose() {
    // With false this does not throw when the key is missing, and it drops whatever the test
    // wrote.
    Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    if (existed) using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) foreach (var p in saved) k.SetValue(p.Key, p.Value);
  }

  /// <summary>
  /// Joins the parts as Program does but without the timer, so Tick runs only when a test calls it.
  /// </summary>
  private Strip Open() {
    Strip s = new Strip(m, cfg, new ContextMenuStrip()); Program.BuildMenu(s);
    s.Show(); Application.DoEvents(); return s;
  }
  private static object Field(Strip s, string name) {
    return typeof(Strip).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);
  }
  /// <summary>
  /// The field must be an int, or the unboxing cast throws.
  /// </summary>
  private static int At(Strip s, string name) { return (int)Field(s, name); }
  /// <summary>
  /// Runs a non-public handler such as OnMouseDown directly with made-up event data instead of real
  /// input.
  /// </summary>
  private static void Call(Strip s, string name, EventArgs e) {
    typeof(Strip).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, new object[] { e });
  }
  private static void Click(Strip s, string text) {
    // Searches top-level items and their direct drop-down items; Single throws unless exactly one
    // text matches across both levels.
    s.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>()))
      .Single(i => i.Text == text).PerformClick();
  }

  [Fact]
  public void StartShowsTheStripAndRedrawsEachSecond() {
    string exe = typeof(Strip).Assembly.Location, png = Path.GetTempFileName();
    ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
    // The asserts below expect the child to write its last frame as PNG to this path and to log
    // one stderr line per frame.
    si.EnvironmentVariables["LUMEVIEW_FRAME"] = png;
    string[] frames;
    using (Process p = Process.Start(si)) {
      // About six seconds give the first frame plus one per tick, so 3 to 7 frames leave room for
      // slow startup.
      if (!p.WaitForExit(6000)) p.Kill(); // in 6 s: the first frame, then one a second
      frames = p.StandardError.ReadToEnd().Split('\n').Where(l => l.StartsWith("UpdateLayeredWindow ")).ToArray();
    }
    Assert.InRange(frames.Length, 3, 7);
    // The third space-separated token of the last log line is split at 'x' into width and height.
    string[] size = frames.Last().Split(' ')[2].Split('x');
    using (Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(png)))) {
      Assert.Equal(size, new[] { b.Width.ToString(), b.Height.ToString() });
      // A pixel two columns in, halfway down, must be the opaque background colour at default
      // settings.
      Assert.Equal(Theme.Bg.ToArgb(), b.GetPixel(2, b.Height / 2).ToArgb());
    }
    File.Delete(png);
  }

  [Fact]
  public void MeterReadsThisMachine() {
    // The constructor's single Sample had no earlier byte counts, so both rates are still 0.
    Assert.Equal(0.0, m.Down); Assert.Equal(0.0, m.Up);
    Assert.InRange(m.Cpu, 0.0, 100.0); Assert.InRange(m.Ram, 0.0, 100.0);
    Assert.True(m.RamTotal > 0); Assert.InRange(m.RamUsed, 0.0, m.RamTotal);
    // Substring(10) drops the "Netzwerk: " prefix; the loopback interface "lo" must not be listed.
    Assert.StartsWith("Netzwerk: ", m.Conn); Assert.DoesNotContain("lo", m.Conn.Substring(10).Split(',', ' '));
  }

  [Fact]
  public void RateSwitchesToMbitAtOneMegabitInGermanDigits() {
    // 124987.5 × 8 = 999900 bits, below 1e6, so 999,9 kbit/s; 125000 × 8 = 1e6 is not below, so
    // 1,0 Mbit/s; 154312500 × 8 / 1e6 = 1234.5, with German grouping 1.234,5.
    Assert.Equal("999,9 kbit/s", m.Rate(124987.5));
    Assert.Equal("1,0 Mbit/s", m.Rate(125000));
    Assert.Equal("1.234,5 Mbit/s", m.Rate(154312500));
  }

  [Fact]
  public void SettingsLastAndNullClears() {
    cfg.Set("ink", "Rot");
    // A fresh Settings reads the registry again, so the value outlives the instance.
    Assert.Equal("Rot", new Settings().Get("ink", "Weiß"));
    cfg.Set("ink", null);
    Assert.Equal("Weiß", new Settings().Get("ink", "Weiß"));
  }

  [Fact]
  public void PlacesBarModesAtTheEdgeAndFreeCentredEveryFifthTick() {
    using (Strip s = Open()) {
      int gw = At(s, "gw"), gh = At(s, "gh");
      // Bar modes sit 340 pixels left of the screen's right edge and 6 pixels above the working
      // area's bottom.
      Assert.Equal(bd.Right - gw - 340, At(s, "gx"));
      Assert.Equal(wa.Bottom - gh - 6, At(s, "gy"));
      Click(s, "Frei schwebend"); gw = At(s, "gw"); gh = At(s, "gh");
      Assert.Equal(new[] { wa.Left + (wa.Width - gw) / 2, wa.Top + (wa.Height - gh) / 2 }, new[] { At(s, "gx"), At(s, "gy") });
      Assert.Equal("free", s.Pos); Assert.Equal("free", cfg.Get("pos", ""));
      // Moves the strip away by reflection; four ticks leave it there and the fifth centres it
      // again.
      typeof(Strip).GetField("gx", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(s, 0);
      for (int i = 0; i < 4; i++) s.Tick();
      Assert.Equal(0, At(s, "gx"));
      s.Tick();
      Assert.Equal(wa.Left + (wa.Width - gw) / 2, At(s, "gx"));
    }
  }

  [Fact]
  public void RestoresSettingsWithFallbacks() {
    // None of these is a valid pos, transp or ink, so the strip falls back while still taking x.
    cfg.Set("pos", "oben"); cfg.Set("transp", "150"); cfg.Set("ink", "Lila"); cfg.Set("x", "50");
    using (Strip s = Open()) {
      Assert.Equal("in", s.Pos); Assert.Equal(100, s.Transp); Assert.Equal("Weiß", s.Ink); Assert.False(s.Bold);
      Assert.Equal(50, At(s, "gx"));
    }
    cfg.Set("pos", "free"); cfg.Set("fx", "10"); cfg.Set("fy", "20"); cfg.Set("transp", "30"); cfg.Set("nobg", "1");
    cfg.Set("bold", "1"); cfg.Set("ink", "Blau");
    using (Strip s = Open()) {
      // Even with transp "30" stored, Transp reads 100 when nobg is set.
      Assert.Equal("free", s.Pos); Assert.Equal(100, s.Transp); Assert.Equal("Blau", s.Ink); Assert.True(s.Bold);
      Assert.Equal(new[] { 10, 20 }, new[] { At(s, "gx"), At(s, "gy") });
    }
  }

  [Fact]
  public void ResetClearsOnlyTheCurrentModesPlace() {
    cfg.Set("pos", "free"); cfg.Set("fx", "10"); cfg.Set("fy", "20"); cfg.Set("x", "50");
    using (Strip s = Open()) {
      // In free mode the reset centres the strip and deletes fx and fy but keeps the bar mode's x.
      Click(s, "Position zurücksetzen");
      Assert.Equal(wa.Left + (wa.Width - At(s, "gw")) / 2, At(s, "gx"));
      Assert.Null(cfg.Get("fx", null)); Assert.Null(cfg.Get("fy", null)); Assert.Equal("50", cfg.Get("x", null));
      Click(s, "In der Taskleiste");
      Assert.Equal(50, At(s, "gx"));
      Click(s, "Position zurücksetzen");
      Assert.Equal(bd.Right - At(s, "gw") - 340, At(s, "gx")); Assert.Null(cfg.Get("x", null));
    }
  }

  [Fact]
  public void MenuSetsInkTransparencyAndBold() {
    cfg.Set("nobg", "1");
    using (Strip s = Open()) {
      // Showing the menu raises Opening, which sets the check marks from the strip's fields.
      s.ContextMenuStrip.Show(s, Point.Empty); Application.DoEvents();
      ToolStripMenuItem fett = s.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Fett");
      Assert.False(fett.Checked);
      Click(s, "Gelb"); Click(s, "40 %"); Click(s, "Fett");
      Assert.Equal("Gelb", s.Ink); Assert.Equal(40, s.Transp); Assert.True(s.Bold);
      Assert.Equal(new[] { "Gelb", "40", null, "1" }, new[] { "ink", "transp", "nobg", "bold" }.Select(n => cfg.Get(n, null)));
      string png = Path.GetTempFileName(); Environment.SetEnvironmentVariable("LUMEVIEW_FRAME", png); s.Render();
      Environment.SetEnvironmentVariable("LUMEVIEW_FRAME", null);
      // 40 % transparency gives alpha 255 × 60 / 100 = 153 at the background pixel.
      using (Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(png)))) Assert.Equal(153, b.GetPixel(2, b.Height / 2).A);
      File.Delete(png);
      // Closing and reopening runs Opening again so Fett's check follows Bold.
      s.ContextMenuStrip.Close(); s.ContextMenuStrip.Show(s, Point.Empty); Application.DoEvents();
      Assert.True(fett.Checked);
      Click(s, "Fett");
      // Turning bold off stores "0" rather than deleting the value.
      Assert.False(s.Bold); Assert.Equal("0", cfg.Get("bold", null));
    }
  }

  [Fact]
  public void DragMovesWithinLimitsAndSavesPerMode() {
    foreach (string pos in new[] { "over", "free" })
      using (Strip s = Open()) {
        s.SetPos(pos); int y0 = At(s, "gy");
        // Dragging from the screen's top-left to its bottom-right corner pushes past the edge, so
        // the position must be clamped.
        Cursor.Position = new Point(0, 0);
        Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Cursor.Position = new Point(bd.Right - 1, bd.Bottom - 1);
        Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
        Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Assert.Equal(bd.Right - At(s, "gw"), At(s, "gx"));
        if (pos == "free") {
          Assert.Equal(bd.Bottom - At(s, "gh"), At(s, "gy"));
          Assert.Equal(new[] { At(s, "gx").ToString(), At(s, "gy").ToString() }, new[] { cfg.Get("fx", ""), cfg.Get("fy", "") });
        } else {
          // In "over" mode only x moves and is saved; clearing it lets the last assert show that
          // free mode never writes x.
          Assert.Equal(y0, At(s, "gy")); Assert.Equal(At(s, "gx").ToString(), cfg.Get("x", "")); cfg.Set("x", null);
        }
      }
    Assert.Null(cfg.Get("x", null));
  }

  [Fact]
  public void TooltipShowsConnectionAndRam() {
    using (Strip s = Open()) {
      // The tooltip text is expected as Conn on the first line, then a line like "RAM: 7,5 von
      // 15,9 GB belegt".
      Call(s, "OnMouseEnter", EventArgs.Empty);
      string tip = ((ToolTip)Field(s, "tip")).GetToolTip(s);
      Assert.StartsWith(m.Conn + "\n", tip);
      Assert.Matches(@"\nRAM: [\d.]+,\d von [\d.]+,\d GB belegt\n", tip);
    }
  }

  [Fact]
  public void StaysOnTopWhileOpen() {
    Strip s = Open(); Timer front = (Timer)Field(s, "front");
    // The top-most timer runs every 300 ms while the strip is open and stops on Close.
    Assert.True(front.Enabled); Assert.Equal(300, front.Interval);
    s.Close();
    Assert.False(front.Enabled);
  }

  [Fact]
  public void QuitEndsTheProgram() {
    Strip s = new Strip(m, cfg, new ContextMenuStrip()); Program.BuildMenu(s);
    s.Shown += delegate { Click(s, "Beenden"); };
    // Application.Run gives a real message loop, so "Beenden" closing the strip ends Run and
    // disposes it.
    Application.Run(s);
    Assert.True(s.IsDisposed);
  }
}
