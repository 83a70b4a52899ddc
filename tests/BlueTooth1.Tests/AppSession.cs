using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BlueTooth1;
using BlueTooth1.Utility;
using ConsolePlatform;
using Plugin.BLE.Simulated;
using Rg.Plugins.Popup.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlueTooth1.Tests
{
    /// <summary>The app started as BlueTooth1.Console starts it, with a simulated BLE and a reader folder of its own.</summary>
    sealed class AppSession : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bt1-" + Guid.NewGuid().ToString("N"));
        public readonly SimulatedBluetoothLE Ble;
        public readonly ConsoleHost Host;

        public AppSession(string tag = null)
        {
            Directory.CreateDirectory(Folder);
            if (tag != null)
            {
                PutTag(tag);
            }
            // A phone starts the app in a fresh process: no popup, no half-joined reply.
            typeof(TagUtility).GetField("UpdatedMessageLength", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            Ble = new SimulatedBluetoothLE(Folder);
            Host = new ConsoleHost(null);
            App.SetAdapter(Ble.Adapter);
            App.SetBle(Ble);
            Host.Start(() =>
            {
                PopupNavigation.PopAllAsync(false);
                return new App();
            });
        }

        public string TagPath => Path.Combine(Folder, "tag");

        public string Tag => File.ReadAllText(TagPath);

        public void PutTag(string name) => File.Copy(Path.Combine(AppContext.BaseDirectory, "tags", name), TagPath, true);

        public void SwitchOff(bool off)
        {
            if (off)
            {
                File.WriteAllText(Path.Combine(Folder, "off"), "");
            }
            else
            {
                File.Delete(Path.Combine(Folder, "off"));
            }
        }

        /// <summary>Types the commands one after another; each must succeed. A tap that finds nothing yet is
        /// typed again for a while, as a user waits for a closing popup or alert.</summary>
        public void Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                string result = Host.Execute(command);
                for (int i = 0; i < 60 && result != "ok" && !command.StartsWith("wait"); i++)
                {
                    Thread.Sleep(50);
                    result = Host.Execute(command);
                }
                Assert.True(result == "ok", result + "\n" + Host.Screen);
            }
        }

        /// <summary>Scans and waits for the Detect Tag page, connected and polling.</summary>
        public void Connect()
        {
            Do("tap SCAN THE DEVICE", "wait == Detect Tag ==");
            Assert.True(SpinWait.SpinUntil(() => Ble.Reader.Frames.Count > 0, 5000), Host.Screen);
        }

        /// <summary>Scans with a tag on the reader and waits for its memory rows.</summary>
        public void OpenDetails(string lastRow) => Do("tap SCAN THE DEVICE", "wait " + lastRow + " 15");

        public void Dispose()
        {
            Host.Execute("quit");
            Ble.Adapter.DisconnectDeviceAsync(null);
            Directory.Delete(Folder, true);
        }
    }
}
