/*
 * The readings that Strip draws and shows in its tooltip, taken from this machine by Sample: processor load,
 * memory in use, and the download and upload rates of the network interfaces that are up.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic.Devices;

internal class Meter {
  private const double GB = 1024.0 * 1024.0 * 1024.0;
  public double Cpu, Ram, RamUsed, RamTotal, Down, Up; // Prozent, GB, Bytes/s
  public string Conn = "Netzwerk: keine Verbindung";
  private readonly PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
  private readonly ComputerInfo info = new ComputerInfo();
  private readonly Stopwatch since = new Stopwatch();
  private long rx, tx; // Bytezähler beim letzten Abruf
  /// <summary>
  /// Takes new readings; the rates are the change of the byte counters since the previous call divided by the
  /// time elapsed, so they stay 0 on the first call.
  /// </summary>
  public void Sample() {
    Cpu = cpu.NextValue();
    double total = info.TotalPhysicalMemory, used = total - info.AvailablePhysicalMemory;
    RamTotal = total / GB; RamUsed = used / GB; Ram = total > 0 ? 100.0 * used / total : 0.0;
    NetworkInterface[] up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToArray();
    long r = 0, t = 0;
    foreach (NetworkInterface n in up) { IPv4InterfaceStatistics s = n.GetIPv4Statistics(); r += s.BytesReceived; t += s.BytesSent; }
    double sec = since.Elapsed.TotalSeconds;
    if (since.IsRunning && sec > 0) { Down = Math.Max(0.0, (r - rx) / sec); Up = Math.Max(0.0, (t - tx) / sec); }
    rx = r; tx = t; since.Restart();
    Conn = "Netzwerk: " + (up.Length > 0 ? string.Join(", ", up.Select(n => n.Name)) : "keine Verbindung");
  }
  /// <summary>A rate in bytes per second as German text in bits: kbit/s below 1 Mbit/s, else Mbit/s.</summary>
  public string Rate(double bytesPerSecond) {
    double bits = bytesPerSecond * 8.0;
    return bits < 1e6 ? (bits / 1e3).ToString("N1", Theme.DE) + " kbit/s" : (bits / 1e6).ToString("N1", Theme.DE) + " Mbit/s";
  }
}
