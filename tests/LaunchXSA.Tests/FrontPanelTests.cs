using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The front panel's firmware update and LED pin map, through the sassifp.dll stand-in.
    /// </summary>
    public class FrontPanelTests
    {
        /// <summary>
        /// Sets the model, turns the front panel on, and writes the state the panel library reads
        /// and rewrites.
        /// </summary>
        private static LauncherRun PanelRun(string modelNumber, string panelState)
        {
            LauncherRun run = new LauncherRun();
            run.Configure("ModelNumber", modelNumber);
            run.Configure("SassiFrontPanel", "true");
            File.WriteAllText(run.PanelStateFile, panelState);
            return run;
        }

        private static void WriteFirmwareImage(LauncherRun run, string name, byte major, byte minor)
        {
            string folder = Path.Combine(run.Root, "FrontPanel");
            Directory.CreateDirectory(folder);
            // The image is two version bytes followed by 1000 filler bytes. Both the file name and
            // the first bytes carry the version 2.5.
            File.WriteAllBytes(Path.Combine(folder, name), new byte[] { major, minor }.Concat(Enumerable.Repeat((byte)0xA5, 1000)).ToArray());
        }

        private static string Hex(byte[] bytes)
        {
            // Two lower-case hex digits per byte, as the state file holds them: { 0x0A, 0xFF }
            // gives "0aff".
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void FirmwareUpdateBringsThePanelToTheImageVersionOnce()
        {
            using (LauncherRun run = PanelRun("N9020B", "mode normal\nfirmware 1.0\n"))
            {
                WriteFirmwareImage(run, "SASSI_FP_2.5.bin", 2, 5);

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                string state = File.ReadAllText(run.PanelStateFile);
                Assert.Contains("mode normal\n", state);
                Assert.Contains("firmware 2.5\n", state);
                Assert.DoesNotContain(" Error ", run.Log);

                // the panel now holds the image's version: nothing is uploaded again
                DateTime written = File.GetLastWriteTimeUtc(run.PanelStateFile);
                // /s lets the xSA left by the first launch be closed without a prompt. An
                // unchanged write time shows the panel state was not written again.
                Assert.Equal(0, run.Launch("/n", "/s", "/t:100:100:1"));
                Assert.Equal(written, File.GetLastWriteTimeUtc(run.PanelStateFile));
            }
        }

        [Theory]
        [InlineData("mode none\n")]                                 // no panel is found
        [InlineData("mode normal\nfirmware 1.0\nbootloader 0\n")]   // the switch to the bootloader fails
        public void PanelThatCannotBeUpdatedIsLeftAsItWasAndTheLaunchGoesOn(string panelState)
        {
            using (LauncherRun run = PanelRun("N9020B", panelState))
            {
                WriteFirmwareImage(run, "SASSI_FP_2.5.bin", 2, 5);

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                // The state stays byte for byte as it was, and the launch still starts xSA.
                Assert.Equal(panelState, File.ReadAllText(run.PanelStateFile));
                Assert.NotNull(run.LockOwner("Agilent.SA.xSA.exe", "SA"));
            }
        }

        [Theory]
        [InlineData(0, true, "/n")]
        [InlineData(0, true, "/q /n")]     // no status form
        [InlineData(1, false, "/n")]
        public void LedPinMapIsAddedToA6UPanelWithoutTheFlag(byte extra, bool updated, string options)
        {
            // A 62-byte header with "SASSI 6U FP" at offset 32. Bit 0 of byte 60 is the flag: when
            // it is already set (extra = 1), nothing is written.
            byte[] header = new byte[62];
            Encoding.ASCII.GetBytes("SASSI 6U FP").CopyTo(header, 32);
            header[60] = extra;
            string panelState = $"mode normal\nfirmware 1.0\nheader {Hex(header)}\nsavedheader {Hex(header)}\n";

            using (LauncherRun run = PanelRun("N9041B", panelState))
            {
                // The options are split on spaces, so "/q /n" becomes two arguments.
                Assert.Equal(0, run.Launch((options + " /t:100:100:1").Split(' ')));
                string state = File.ReadAllText(run.PanelStateFile);
                if (updated)
                {
                    // After the update, bit 0 of byte 60 is set in both the live header and the
                    // saved header, and the pin map is saved.
                    header[60] |= 1;
                    Assert.Contains("\nheader " + Hex(header) + "\n", state);
                    Assert.Contains("\nsavedheader " + Hex(header) + "\n", state);
                    Assert.Contains("\nsavedpinmap 4c024400" + "4c034401\n", state);
                }
                else
                {
                    Assert.Equal(panelState, state);
                }
            }
        }
    }
}
