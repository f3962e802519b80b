using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    public class DravoVoSettingsTests : IDisposable
    {
        private class RoomSettings : JsonSetting
        {
            private string room;

            // A setting takes the context of the thread that makes it; the program makes its
            // settings on the UI thread.
            public RoomSettings() : base(false) { }

            public static RoomSettings Make()
            {
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                return new RoomSettings();
            }

            public string Room
            {
                get => room;
                set { room = value; OnPropertyChanged(nameof(Room)); }
            }
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), "dravovo-settings-" + Guid.NewGuid().ToString("N"));

        public DravoVoSettingsTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public async Task SettingsSaveEncryptedAndLoadBack()
        {
            var file = Path.Combine(folder, "room.data");
            var saved = RoomSettings.Make();
            await saved.InitializeAsync(file);
            saved.Room = "Board room";

            Assert.True(await saved.SaveToFileAsync(TimeSpan.Zero));
            Assert.DoesNotContain("Board room", File.ReadAllText(file));

            var loaded = RoomSettings.Make();
            await loaded.InitializeAsync(file);
            Assert.Equal("Board room", loaded.Room);
        }

        [Fact]
        public async Task WithoutTheDataFileTheJsonFileIsReadAndSavedAsData()
        {
            var file = Path.Combine(folder, "room.data");
            File.WriteAllText(Path.Combine(folder, "room.json"), "{\"Room\":\"From json\"}");

            var loaded = RoomSettings.Make();
            await loaded.InitializeAsync(file);
            Assert.Equal("From json", loaded.Room);

            // The .data file is saved in the background: wait until it is written whole.
            string saved = null;
            for (int i = 0; i < 100 && saved == null; i++)
            {
                await Task.Delay(50);
                try { saved = EncryptionHelper.Decrypt(File.ReadAllText(file)); }
                catch (IOException) { }
            }
            Assert.Contains("From json", saved);
        }
    }
}
