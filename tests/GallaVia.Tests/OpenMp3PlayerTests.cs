/*
 * Exercises the static OpenMp3Player members against real processes, loopback UDP and the
 * current-user registry. Because idx, _message, the listener port and the stub processes are
 * shared by every test, the assembly disables test parallelization, and Dispose kills leftover
 * stub players after each test. Tests launch a stub executable found relative to the build output.
 * Bounded polling helpers wait for asynchronous UDP receipt instead of assuming it is immediate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GallaVia;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallaVia.Tests
{
    public class OpenMp3PlayerTests : IDisposable
    {
        const string Name = "mp3player";
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER whose display values Repair is expected to reset.
        /// </summary>
        const string KeyPath = "SOFTWARE\\VelreRoEducation\\VelreRoEducation";
        // tests/GallaVia.Tests/bin/<configuration>/net48/ -> stubs/mp3player, built by the README's test command
        static readonly string PlayerPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", Name));

        /// <summary>
        /// xUnit calls this after every test, so each test starts with no players running even if
        /// the previous one failed midway.
        /// </summary>
        public void Dispose()
        {
            foreach (Process p in Process.GetProcessesByName(Name))
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        static int Players()
        {
            return Process.GetProcessesByName(Name).Length;
        }

        /// <summary>
        /// Polls every 50 ms up to 100 times (about 5 s) while idx is below expected, then asserts
        /// equality, so both a timeout and an overshoot fail.
        /// </summary>
        static void WaitForIdx(int expected)
        {
            for (int i = 0; i < 100 && OpenMp3Player.idx < expected; i++)
                Thread.Sleep(50);
            Assert.Equal(expected, OpenMp3Player.idx);
        }

        /// <summary>
        /// Sends a valid "play|ok" to 9966 and expects idx unchanged after 300 ms; this only proves
        /// nothing is counting within that fixed delay.
        /// </summary>
        static void AssertNotListening(int idx)
        {
            OpenMp3Player.UDPSendMessage("play|ok", 9966);
            Thread.Sleep(300);
            Assert.Equal(idx, OpenMp3Player.idx);
        }

        [Fact]
        public void StartUDP_CountsOnlyOkMessages_AndSecondCallStopsListening()
        {
            OpenMp3Player.StartUDP();
            try
            {
                // Neither "play" nor "play|no" should raise idx; only the third message should,
                // giving idx 1 and _message "ok".
                OpenMp3Player.UDPSendMessage("play", 9966);
                OpenMp3Player.UDPSendMessage("play|no", 9966);
                OpenMp3Player.UDPSendMessage("play|ok", 9966);
                WaitForIdx(1);
                Assert.Equal("ok", OpenMp3Player._message);

                // A second StartUDP call is expected to stop the listener rather than open
                // another, which AssertNotListening(1) checks.
                OpenMp3Player.StartUDP();
                AssertNotListening(1);
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving port 9966 bound for
                // later tests.
                OpenMp3Player.Close();
            }
        }

        [Fact]
        public void UDPSendMessage_SendsUnicodeFromPort12345()
        {
            // Uses 9967 so the receiver cannot clash with StartUDP's port; the 5 s timeout makes
            // Receive throw instead of hanging.
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9967)))
            {
                receiver.Client.ReceiveTimeout = 5000;
                OpenMp3Player.UDPSendMessage("play|ok", 9967);
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = receiver.Receive(ref remote);
                // Encoding.Unicode is UTF-16 little-endian, so the bytes must decode back exactly
                // to the sent text.
                Assert.Equal("play|ok", Encoding.Unicode.GetString(data));
                Assert.Equal(12345, remote.Port);
            }
        }

        [Fact]
        public void OpenMp3PlayerFuntion_StartsOnePlayer_OnlyWhenFileExistsAndNoneRuns()
        {
            OpenMp3Player.OpenMp3PlayerFuntion(PlayerPath + ".missing", Name);
            Thread.Sleep(200);
            Assert.Equal(0, Players());

            OpenMp3Player.OpenMp3PlayerFuntion(PlayerPath, Name);
            // Waits up to 5 s for the first player to appear, so the second call sees it running
            // and should start nothing.
            for (int i = 0; i < 100 && Players() == 0; i++)
                Thread.Sleep(50);
            OpenMp3Player.OpenMp3PlayerFuntion(PlayerPath, Name);
            Thread.Sleep(200);
            Assert.Equal(1, Players());
        }

        [Fact]
        public void CheckPlayerFuntion_KillsAllButOne()
        {
            // Three stubs are started directly; exactly two should exit within 5 s, leaving one.
            Process[] started = Enumerable.Range(0, 3).Select(i => Process.Start(PlayerPath)).ToArray();
            OpenMp3Player.CheckPlayerFuntion(Name);
            Assert.Equal(2, started.Count(p => p.WaitForExit(5000)));
            Assert.Equal(1, Players());
        }

        [Fact]
        public void KillProcessFunction_KillsEveryPlayer()
        {
            Process[] started = Enumerable.Range(0, 2).Select(i => Process.Start(PlayerPath)).ToArray();
            OpenMp3Player.KillProcessFunction(Name);
            Assert.All(started, p => Assert.True(p.WaitForExit(5000)));
            Assert.Equal(0, Players());
        }

        [Fact]
        public void Repair_ResetsDisplayValues_AndIgnoresMissingKey()
        {
            // Passing false makes the delete a no-op when the key is absent; Repair must then not
            // create it.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\VelreRoEducation", false);
            OpenMp3Player.Repair();
            Assert.Null(Registry.CurrentUser.OpenSubKey(KeyPath));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                // Seeds non-default values; afterwards width 800 should become 1920, height 600
                // become 1080, mode 3 become 1, and quality stay 2.
                key.SetValue("Screenmanager Resolution Width_h182942802", 800);
                key.SetValue("Screenmanager Resolution Height_h2627697771", 600);
                key.SetValue("Screenmanager Fullscreen mode_h3630240806", 3);
                key.SetValue("UnityGraphicsQuality_h1669003810", 2);
            }
            OpenMp3Player.Repair();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                Assert.Equal(1920, key.GetValue("Screenmanager Resolution Width_h182942802"));
                Assert.Equal(1080, key.GetValue("Screenmanager Resolution Height_h2627697771"));
                Assert.Equal(1, key.GetValue("Screenmanager Fullscreen mode_h3630240806"));
                Assert.Equal(2, key.GetValue("UnityGraphicsQuality_h1669003810"));
            }
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\VelreRoEducation", false);
        }

        [Fact]
        public void Close_ResetsStateAndStopsListener()
        {
            OpenMp3Player.StartUDP();
            OpenMp3Player.UDPSendMessage("play|ok", 9966);
            WaitForIdx(1);
            // Close should reset idx to 0 and _message to the empty string, and stop the listener.
            OpenMp3Player.Close();
            Assert.Equal(0, OpenMp3Player.idx);
            Assert.Equal("", OpenMp3Player._message);
            AssertNotListening(0);

            OpenMp3Player.StartUDP();
            OpenMp3Player.UDPSendMessage("play|ok", 9966);
            WaitForIdx(1);
            OpenMp3Player.Close();
            // A repeated Close is expected not to throw and to leave the listener stopped.
            OpenMp3Player.Close();
            AssertNotListening(0);
        }
    }
}
