/*
 * Tests the plug-in connector's proxy settings and its mutex bookkeeping. The proxy test writes
 * the per-user Proxy values, with the password protected through DPAPI, reads them back as a
 * WebProxy, and deletes the key at the end. The mutex tests expect AreServicesRunning to follow
 * the work mutexes handed out, WaitForPluginsToFinish to wait until they are removed even from
 * another thread, and IsWindowsInstallerRunning to report whether a mutex with the installer's
 * global name exists.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Welletec.AU;
using Welletec.AU.PluginConnector;
using Xunit;

public class PluginConnectorTests
{
    [Fact]
    public void ProxySettings_ReadTheProxyThatTheSettingsPageSaved()
    {
        // Written where and as the ControlCenter's SettingsProxyModel writes them.
        using (var proxyKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services\Proxy", true))
        {
            proxyKey.SetValue("IsUseGlobalSettings", false);
            proxyKey.SetValue("Address", "proxy.example");
            proxyKey.SetValue("Port", "3128");
            proxyKey.SetValue("IsUseCredentials", true);
            proxyKey.SetValue("UserName", "ivanov");
            proxyKey.SetValue("Password", DPAPI.Encrypt(DPAPI.KeyType.LocalMachine, "пароль"));

            // true asks for the proxy; with false, below, no proxy is returned.
            WebProxy proxy = ProxySettings.GetSettings(true, ProxySettings.DefaultProxyKey);
            Assert.Equal(new Uri("http://proxy.example:3128/"), proxy.Address);
            var credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal("ivanov", credential.UserName);
            // The password stored encrypted comes back decrypted in the credential.
            Assert.Equal("пароль", credential.Password);

            Assert.Null(ProxySettings.GetSettings(false, ProxySettings.DefaultProxyKey));

            // A password that was not protected here leaves the proxy without it.
            proxyKey.SetValue("Password", Convert.ToBase64String(new byte[48]));
            Assert.Equal("", ((NetworkCredential)ProxySettings.GetSettings(true, ProxySettings.DefaultProxyKey).Credentials).Password);
        }
        // false skips the error if the key is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\WELLETEC\Welletec.Services\Proxy", false);
    }

    [Fact]
    public async Task PluginMutex_TracksJobsUntilEndedOnAnyThread()
    {
        // Assumes no job is open when the test starts, so waiting returns true at once.
        Assert.False(PluginMutex.AreServicesRunning());
        Assert.True(PluginMutex.WaitForPluginsToFinish());

        Mutex job = PluginMutex.AddWorkMutex();
        Assert.True(PluginMutex.AreServicesRunning());
        // The job ends on another thread while the self-update waits for it.
        var end = Task.Run(() => { Thread.Sleep(300); PluginMutex.RemoveWorkMutex(job); });
        // The removal runs on a pool thread after 300 ms, so this wait starts while the job is
        // still registered and has to block until it is removed.
        Assert.True(PluginMutex.WaitForPluginsToFinish());
        // Awaited so that an exception thrown during the removal fails this test.
        await end;
        Assert.False(PluginMutex.AreServicesRunning());
    }

    [Fact]
    public void PluginMutex_SeesWindowsInstallerByItsMutex()
    {
        Assert.False(PluginMutex.IsWindowsInstallerRunning());
        // A mutex created unowned (false) is enough; disposing it here means no such mutex stays
        // behind.
        using (new Mutex(false, @"Global\_MSIExecute"))
        {
            Assert.True(PluginMutex.IsWindowsInstallerRunning());
        }
    }
}
