/*
 * Every setting as a string value under the current user's registry key Software\Lumeview, so it lasts across
 * starts; Set with null deletes the value.
 */
using Microsoft.Win32;

internal class Settings {
  private const string Key = @"Software\Lumeview";
  public string Get(string name, string fallback) {
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return (k == null ? null : k.GetValue(name) as string) ?? fallback;
  }
  public void Set(string name, string value) {
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) { if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value); }
  }
}
