using Rendario.Logging;
using System;
using System.Management;

namespace RENDARIO.Applications.Common.Utils
{
    /// <summary>
    /// Each query goes through WMI. Failures are logged and give "Unknown" or NaN instead of
    /// throwing.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>Gets the OS version as presented by Windows management.
        /// </summary>
        public static string GetOSFriendlyName()
        {
            // OS Version.
            string result = "Unknown";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");

                // Only the first Win32_OperatingSystem instance is used.
                foreach (ManagementObject operatingSystem in searcher.Get())
                {
                    result = operatingSystem["Caption"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Cannot get Win32_OperatingSystem: " + ex.Message, LogSeverity.Error);
            }

            return result;
        }

        /// <summary>
        /// Gets the physical memory formatted.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetPhysicalMemoryFormatted()
        {
            string result = "Unknown";
            double physicalMemory = GetPhysicalMemoryGB();
            if (!Double.IsNaN(physicalMemory))
            {
                // "##.#" drops leading zeros and an empty fraction: 15.87 gives "15.9 GB", 16.0
                // gives "16 GB" and 0.5 gives ".5 GB".
                result = string.Format("{0:##.#} GB", physicalMemory);
            }
            return result;
        }


        /// <summary>
        /// Gets the physical memory in GB
        /// </summary>
        /// <returns>System.Double.</returns>
        public static double GetPhysicalMemoryGB()
        {
            double result = double.NaN;
            // Physical Memory.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");

                ulong physicalMemory = 0;
                foreach (ManagementObject memoryModule in searcher.Get())
                {
                    // Capacity is summed over all memory modules, so two 8 GiB modules give
                    // 17179869184 bytes.
                    physicalMemory += Convert.ToUInt64(memoryModule.Properties["Capacity"].Value);
                }

                // With no rows or a zero total the result stays NaN, and the formatted text
                // becomes "Unknown".
                if (physicalMemory != 0)
                {
                    // Divides by 2^30, so 17179869184 bytes gives 16.0.
                    result = (physicalMemory / (1024.0 * 1024 * 1024));
                }
            }
            catch (Exception ex)
            {
                Log.Write("Cannot get Win32_PhysicalMemory: " + ex.Message, LogSeverity.Error);
            }
            return result;
        }

        /// <summary>
        /// Gets the paging file size formatted.
        /// </summary>
        /// <returns>System.String.</returns>

        public static string GetPagingFileSizeFormatted()
        {
            string result = "Unknown";
            double pageFileSize = GetPagingFileSizeMaxGB();
            if (!Double.IsNaN(pageFileSize))
            {
                result = string.Format("{0:##.#} GB", pageFileSize);
            }
            return result;
        }

        /// <summary>
        /// Gets the paging file size in GB.
        /// </summary>
        /// <returns>System.Double.</returns>
        public static double GetPagingFileSizeMaxGB()
        {
            // Paging file size.
            double result = double.NaN;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT MaximumSize FROM Win32_PageFileSetting");

                foreach (ManagementObject pageFile in searcher.Get())
                {
                    // Sizes are added in megabytes and converted per entry, so page files of 4096
                    // and 2048 give 6.0.
                    Int32 curMax = Convert.ToInt32(pageFile["MaximumSize"]);
                    // You can get class properties which can have null value.
                    // in this case it is not initilizaled and we don't want to use it.
                    // also Maximum size must ne more than zero.
                    if (curMax > 0)
                    {
                        // NaN turns into 0 only at the first entry above zero. Without any such
                        // entry the result stays NaN and reads "Unknown".
                        if (Double.IsNaN(result))
                        {
                            result = 0;
                        }
                        result += (curMax / 1024.0);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Cannot get Win32_PageFileUsage: " + ex.Message, LogSeverity.Error);
            }

            return result;
        }
    }
}
