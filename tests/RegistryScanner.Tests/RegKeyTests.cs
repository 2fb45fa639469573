/*
 * Runs RegKey against real keys under HKEY_CURRENT_USER\Software. Each test creates its own key,
 * acts through a RegKey wrapping the open key, and then reads the registry directly to check the
 * result. Each finally block removes the test key whether or not an assertion failed. The regedit
 * test also saves and restores the LastKey value it overwrites.
 */
using Microsoft.Win32;
using Xunit;

namespace RegistryScanner.Tests
{
    public class RegKeyTests
    {
        [Fact]
        public void DeleteKeyRemovesTheKeyAndItsSubkeys()
        {
            const string path = @"Software\RegistryScanner.Tests.DeleteKey";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                {
                    key.SetValue("name", "data");
                    // The child key with its own value makes DeleteKey remove a non-empty tree.
                    key.CreateSubKey("child").SetValue("inner", 1);

                    Assert.True(new RegKey(key).DeleteKey());
                }
                // Both paths are checked after the using block has closed the handle, so the
                // parent and the child must both be gone.
                Assert.Null(Registry.CurrentUser.OpenSubKey(path + @"\child"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(path));
            }
            finally
            {
                // Passing false means no exception when DeleteKey already removed the key.
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void DeleteValueRemovesItFromRegistryAndValues()
        {
            const string path = @"Software\RegistryScanner.Tests.DeleteValue";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                {
                    key.SetValue("first", "one");
                    key.SetValue("second", "two");
                    RegKey regKey = new RegKey(key);
                    regKey.AddValue("first", "String", "one");
                    regKey.AddValue("second", "String", "two");
                    // A value with a null name is not added to Values, so the count stays at 2.
                    regKey.AddValue(null, "String", "none");
                    Assert.Equal(2, regKey.Values.Count);

                    // Values[0] is "first", so both the registry and the list must be left with
                    // "second" only.
                    Assert.True(regKey.DeleteValue(regKey.Values[0]));
                    Assert.Equal(new[] { "second" }, key.GetValueNames());
                    Assert.Equal("second", Assert.Single(regKey.Values).Value);

                    // A value the registry no longer has stays listed
                    key.DeleteValue("second");
                    Assert.False(regKey.DeleteValue(regKey.Values[0]));
                    Assert.Single(regKey.Values);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void OpenInRegeditSelectsTheKey()
        {
            const string path = @"Software\RegistryScanner.Tests.OpenInRegedit";
            const string regedit = @"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit";
            // Holds regedit's previous LastKey, or null when it had none.
            object lastKey;
            // CreateSubKey makes sure the applet key exists, so the later reads and the restore
            // can open it.
            using (RegistryKey applet = Registry.CurrentUser.CreateSubKey(regedit))
                lastKey = applet.GetValue("LastKey");
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                {
                    new RegKey(key).OpenInRegedit();

                    using (RegistryKey applet = Registry.CurrentUser.OpenSubKey(regedit))
                        Assert.Equal(key.Name, applet.GetValue("LastKey"));
                }
            }
            finally
            {
                // The key is opened writable so that the original value can be put back.
                using (RegistryKey applet = Registry.CurrentUser.OpenSubKey(regedit, true))
                {
                    if (lastKey != null)
                        applet.SetValue("LastKey", lastKey);
                    else
                        applet.DeleteValue("LastKey", false);
                }
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }
    }
}
