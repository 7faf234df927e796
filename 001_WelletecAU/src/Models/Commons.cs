/*
 * Supplies a process-wide AgentID, read once from the local-machine registry.
 */
using Microsoft.Win32;
using System;

namespace Welletec.AU.Models
{
    public static class Commons
    {
        public static string AgentID { get;set; }

        static Commons()
        {
            // A missing subkey leaves AgentID null. A missing value gives a new braced GUID on
            // each run, and that GUID is never written back.
            AgentID = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
                ?.OpenSubKey("SOFTWARE\\WELLETEC\\GARVANEX3.0")
                ?.GetValue("AgentSupervisor", Guid.NewGuid().ToString("B")).ToString();
        }

    }
}
