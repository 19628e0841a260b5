/*
 * Helpers that build the machine the tests run against: settings from Name=Value strings, the
 * Win32_PnPEntity.txt listing, an in-memory NLog target, a polling wait, and pty pairs made with
 * socat for serial devices. SerialPair needs socat on the path. Its Dispose must run so the links
 * are gone before another test uses the same name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DeviceService.Tests
{
    /// <summary>What the kiosk's machine would hold: its settings, its WMI listing, its serial devices, its log.</summary>
    public static class Hardware
    {
        public static ConfigurationService.ConfigurationService Settings(params string[] nameValues)
        {
            // Each entry is split at its first '=' only, so values may contain '='. An entry with
            // no '=' throws on p[1], and a repeated name makes ToDictionary throw.
            return new ConfigurationService.ConfigurationService(nameValues.Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));
        }

        /// <summary>Writes the Win32_PnPEntity listing that the WMI stand-in reads: one "DeviceID|Caption" a device.</summary>
        public static void Listing(params string[] devices)
        {
            // Overwrites the file on each call, so calling with no devices empties the listing.
            File.WriteAllLines("Win32_PnPEntity.txt", devices.Select(d => d.Split('|')).Select(d => $"DeviceID={d[0]}\tCaption={d[1]}"));
        }

        public static MemoryTarget Log()
        {
            var target = new MemoryTarget { Layout = "${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            // Replaces the global NLog configuration, so earlier targets stop receiving messages.
            LogManager.Configuration = config;
            return target;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
        {
            // Checks first, then sleeps 20 ms between checks. With the 3000 ms default that is
            // about 150 checks, and false means the condition never held in time.
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(20))
            {
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>A socat pty pair: the program opens Port, the test plays the device on Device.</summary>
    public sealed class SerialPair : IDisposable
    {
        private readonly Process socat;

        public SerialPair(string port)
        {
            Port = port;
            // Makes two linked raw ptys without echo: the program opens the one named by port, and
            // the test uses port.device.
            socat = Process.Start("socat", $"pty,link={port},raw,echo=0 pty,link={port}.device,raw,echo=0");
            // socat creates the links asynchronously, so both are awaited before the device side
            // is opened.
            Hardware.WaitFor(() => File.Exists(port) && File.Exists(port + ".device"));
            // The timeout makes Read throw after 3 s of silence instead of blocking a test
            // forever.
            Device = new SerialPort(port + ".device") { ReadTimeout = 3000 };
            Device.Open();
        }

        public string Port { get; }

        public SerialPort Device { get; }

        public void Send(string text)
        {
            Device.Write(text);
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            // SerialPort.Read may return fewer bytes than asked for, so reading continues at the
            // offset until count bytes have arrived.
            for (int read = 0; read < count; read += Device.Read(data, read, count - read))
            {
            }
            return data;
        }

        public void Dispose()
        {
            // The device side is closed before socat is killed, and the links are deleted after
            // socat exits so a later pair can reuse the name.
            Device.Dispose();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Port);
            File.Delete(Port + ".device");
        }
    }
}
