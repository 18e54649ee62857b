/*
 * The start: creates the settings, the meter, the strip and its right-click menu, and a 1 s timer that takes new
 * readings and lets the strip draw them.
 */
using System;
using System.Windows.Forms;

internal static class Program {
  [STAThread]
  private static void Main() {
    Application.EnableVisualStyles();
    Meter m = new Meter(); m.Sample();
    using (Strip strip = new Strip(m, new Settings(), new ContextMenuStrip()))
    using (Timer clock = new Timer { Interval = 1000 }) {
      BuildMenu(strip);
      clock.Tick += delegate { m.Sample(); strip.Tick(); }; clock.Start();
      Application.Run(strip);
    }
  }
  /// <summary>
  /// Fills the strip's menu „Einstellungen" with Strip's public setters; the check marks follow Strip's fields
  /// each time the menu opens.
  /// </summary>
  internal static void BuildMenu(Strip s) {
    ContextMenuStrip menu = s.ContextMenuStrip; string[] modes = { "in", "over", "free" };
    ToolStripMenuItem[] pos = new ToolStripMenuItem[3];
    string[] posNames = { "In der Taskleiste", "Über der Taskleiste", "Frei schwebend" };
    for (int i = 0; i < 3; i++) { string p = modes[i]; pos[i] = new ToolStripMenuItem(posNames[i], null, delegate { s.SetPos(p); }); }
    ToolStripMenuItem transp = new ToolStripMenuItem("Transparenz"), ink = new ToolStripMenuItem("Schriftfarbe");
    foreach (int t in new[] { 0, 20, 40, 60, 80, 100 }) transp.DropDownItems.Add(t + " %", null, delegate { s.SetTransp(t); });
    foreach (string n in Strip.InkNames) ink.DropDownItems.Add(n, null, delegate { s.SetInk(n); });
    ToolStripMenuItem bold = new ToolStripMenuItem("Fett", null, delegate { s.SetBold(!s.Bold); });
    menu.Items.AddRange(pos); menu.Items.Add("Position zurücksetzen", null, delegate { s.ResetX(); });
    menu.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), transp, ink, bold, new ToolStripSeparator() });
    menu.Items.Add("Beenden", null, delegate { s.Close(); });
    menu.Opening += delegate {
      for (int i = 0; i < 3; i++) pos[i].Checked = s.Pos == modes[i];
      foreach (ToolStripMenuItem i in transp.DropDownItems) i.Checked = i.Text == s.Transp + " %";
      foreach (ToolStripMenuItem i in ink.DropDownItems) i.Checked = i.Text == s.Ink;
      bold.Checked = s.Bold;
    };
  }
}
