/*
 * Refills a caller-supplied list from a multi-string registry value. A missing key or value, or a
 * value of another kind, leaves the list empty without an error. Registry access exceptions
 * propagate to the caller, AgentRuntimeInfo, which reports them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Retrieves Exchange Health Monitoring mailbox email addresses from the local machine
    /// registry (HKEY_LOCAL_MACHINE\SOFTWARE[\Wow6432Node]\Rensator\ExchangeHealthCheckMailboxes).
    /// </summary>
    /// <remarks>
    /// These mailbox addresses should *never* be subjected to anti-spam filtering.
    /// </remarks>
    internal sealed class ExchangeHealthCheckMailboxAddressLoader
    {
        const string REGISTRY_KEY_64BIT_FROM_VIEW = @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes";
        const string REGISTRY_KEY_32BIT_FROM_VIEW = @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";
        const string REGISTRY_VALUE_ADDRESSES = "Addresses";


        /// <summary>
        /// Loads the known Exchange Health Monitoring mailbox email addresses from
        /// the registry.
        /// </summary>
        public static void Load(List<string> addresses)
        {
            // Clear any old data in the list first
            addresses.Clear();

            // RegistryView.Default isn't available, at least on .NET 3.5
            bool runningUnder64Bit = IntPtr.Size >= 8 /* also IntPtr.Size == 8 */;
            // IntPtr.Size is 8 in a 64-bit process, which reads the Wow6432Node path explicitly. A
            // 32-bit process is redirected to that same 32-bit view by the registry, so both
            // branches read one location.
            string subKeyName = runningUnder64Bit ? REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;
            using (RegistryKey rkConfigKey = Registry.LocalMachine.OpenSubKey(subKeyName, false))
            {
                if (rkConfigKey != null)
                {
                    object registryValue = rkConfigKey.GetValue(REGISTRY_VALUE_ADDRESSES);
                    // The kind must be MultiString. A plain string value, for example, is ignored
                    // rather than split, and the cast below can rely on getting a string array.
                    if (registryValue != null && rkConfigKey.GetValueKind(REGISTRY_VALUE_ADDRESSES) == RegistryValueKind.MultiString)
                    {
                        string[] registryAddresses = (string[])registryValue;
                        addresses.AddRange(registryAddresses);
                    }
                }
            }
        }
    }
}
