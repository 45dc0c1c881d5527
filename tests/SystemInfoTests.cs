/*
 * Compares SystemInfo with values read directly from Linux system files: /proc/meminfo for memory,
 * /etc/os-release for the OS name and /proc/swaps for swap. The tests therefore only pass on a
 * machine where these files exist.
 */
using System;
using System.IO;
using System.Linq;
using RENDARIO.Applications.Common.Utils;
using Xunit;

namespace Rendario.Common.Utils.Tests
{
    public class SystemInfoTests
    {
        [Fact]
        public void PhysicalMemoryIsThisMachinesMemTotal()
        {
            string memTotal = File.ReadAllLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
            // MemTotal is given in kB, so its second token divided by 1024 * 1024 is in GB; for
            // example, 8388608 kB gives 8.0.
            double expected = long.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / (1024.0 * 1024);

            Assert.Equal(expected, SystemInfo.GetPhysicalMemoryGB(), 6);
            // With the "##.#" format, an exact 8.0 prints as "8 GB" because an optional digit
            // drops a trailing zero.
            Assert.Equal(string.Format("{0:##.#} GB", expected), SystemInfo.GetPhysicalMemoryFormatted());
        }

        [Fact]
        public void OSFriendlyNameIsTheMachinesName()
        {
            string prettyName = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME="));

            // The expected name is the text after PRETTY_NAME= with surrounding double quotes
            // trimmed.
            Assert.Equal(prettyName.Substring("PRETTY_NAME=".Length).Trim('"'), SystemInfo.GetOSFriendlyName());
        }

        [Fact]
        public void PagingFileSizeIsUnknownExactlyWhenThereIsNoSwap()
        {
            // Skip(1) skips the header line of /proc/swaps, and any non-blank line left is a swap
            // area.
            bool hasSwap = File.ReadAllLines("/proc/swaps").Skip(1).Any(line => line.Trim().Length > 0);
            double size = SystemInfo.GetPagingFileSizeMaxGB();

            Assert.Equal(!hasSwap, double.IsNaN(size));
            // A NaN size and the text "Unknown" must occur together.
            Assert.Equal(double.IsNaN(size), SystemInfo.GetPagingFileSizeFormatted() == "Unknown");
        }
    }
}
