using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using ClientSupport;
using ducapi;
using ducapi.Update;
using Microsoft.Win32;
using Xunit;

namespace DUC.Tests
{
    public class RegistrySettingsTests
    {
        [Fact]
        public void SecureValueRoundTripsAndIsNotStoredAsPlainText()
        {
            // Application scope is set first, since the raw value is then looked for under the
            // current user's key opened below.
            RegistrySettings.SetScope(SettingsType.Application);
            string saved = RegistrySettings.GetClientKey();
            // A new random key each run, so a match in the raw bytes can only come from this
            // write.
            string key = "key" + Guid.NewGuid().ToString("N");
            RegistrySettings.SetClientKey(key);
            Assert.Equal(key, RegistrySettings.GetClientKey());

            using (RegistryKey stored = Registry.CurrentUser.OpenSubKey("Software\\TalroVex\\DUC\\v1"))
            {
                byte[] raw = (byte[])stored.GetValue("CKey");
                // Both UTF-8 and UTF-16 decodings are searched, so the key is stored in neither
                // plain-text form.
                Assert.DoesNotContain(key, Encoding.UTF8.GetString(raw));
                Assert.DoesNotContain(key, Encoding.Unicode.GetString(raw));
            }
            // Puts back the key the machine had before the test.
            RegistrySettings.SetClientKey(saved);
        }

        [Fact]
        public void PlainSettingRoundTrips()
        {
            int saved = RegistrySettings.GetRemoteInterval();
            RegistrySettings.SetRemoteInterval(17);
            Assert.Equal(17, RegistrySettings.GetRemoteInterval());
            RegistrySettings.SetRemoteInterval(saved);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void SecretsAndPassValuesNeverReachTheLog()
        {
            string dir = TempDir.Create();
            Logger.Initialize(dir, LogLevel.Debug);
            // The registered value is hidden wherever it appears, and the pass= value is hidden
            // without being registered; the path around them must survive.
            Logger.AddRedaction("s3cretKeyValue");
            Logger.Info("key s3cretKeyValue in /settings.php?username=abc&pass=hunter22&x=1");
            // Stopped before the file is read, since the test expects everything written by then.
            Logger.Stop();
            string text = File.ReadAllText(Directory.GetFiles(dir).Single());
            Assert.Contains("/settings.php", text);
            Assert.DoesNotContain("s3cretKeyValue", text);
            Assert.DoesNotContain("hunter22", text);
        }

        [Fact]
        public void NothingIsWrittenAtLevelNone()
        {
            string dir = TempDir.Create();
            Logger.Initialize(dir, LogLevel.None);
            Logger.Info("visible?");
            Logger.LogException(new Exception("boom"));
            Logger.Stop();
            // At level None not even an exception creates a log file.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }

    public class UpdateRecoveryTests
    {
        [Fact]
        public void SwappingStateIsRolledBackFromTheBackupAndCleared()
        {
            string root = TempDir.Create(), install = TempDir.Create(), backup = TempDir.Create();
            UpdatePaths.RootOverride = root;
            File.WriteAllBytes(Path.Combine(install, "a.dll"), new byte[] { 9, 9, 9 });
            File.WriteAllBytes(Path.Combine(backup, "a.dll"), new byte[] { 1, 2, 3 });
            // The state of a run that died mid-swap: the install holds the new bytes 9,9,9 and the
            // backup holds the old 1,2,3.
            UpdateStateStore.Write(new UpdateState { Phase = UpdatePhase.Swapping, InstallDir = install, BackupDir = backup, ReplacedFiles = new[] { "a.dll" } });

            Assert.Equal(UpdateRecovery.Outcome.RolledBack, UpdateRecovery.RecoverIfNeeded());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(install, "a.dll")));
            // The state is removed after the rollback, so recovery does not run again.
            Assert.Null(UpdateStateStore.Read());
        }

        [Fact]
        public void HealthyStateIsClearedAsCommitted()
        {
            UpdatePaths.RootOverride = TempDir.Create();
            UpdateStateStore.Write(new UpdateState { Phase = UpdatePhase.Healthy });
            Assert.Equal(UpdateRecovery.Outcome.Committed, UpdateRecovery.RecoverIfNeeded());
            // Healthy means the update is kept; only the state file goes.
            Assert.False(File.Exists(UpdatePaths.StateFile));
        }
    }

    public class ServiceMessengerTests
    {
        [Fact]
        public void PublishedSettingArrivesWholeAtTheService()
        {
            byte[] received = null;
            // The event starts signalled and the pipe listens under the messenger's name, playing
            // the part of a running service.
            using (EventWaitHandle wait = new EventWaitHandle(true, EventResetMode.ManualReset, ServiceConstants.WaitEventName))
            using (NamedPipeServerStream server = new NamedPipeServerStream("dnstomeducpipe", PipeDirection.In))
            {
                Thread service = new Thread(() =>
                {
                    server.WaitForConnection();
                    MemoryStream buffer = new MemoryStream();
                    // CopyTo reads until the client closes its end, so the whole message lands in
                    // one buffer.
                    server.CopyTo(buffer);
                    received = buffer.ToArray();
                });
                service.Start();
                ServiceMessenger.PublishApiMessage(new DucSettingMessage("RemoteInterval", 12, false));
                // A 5 s limit turns a hung publish into a failure instead of a stalled run.
                Assert.True(service.Join(5000));
            }
            DucSettingMessage message = (DucSettingMessage)MessageSerializer.FromBytes(received);
            Assert.Equal("RemoteInterval", message.PropertyName);
            Assert.Equal(12, message.PropertyObject);
        }

        [Fact]
        public void WithNoServiceItReturnsAtOnce()
        {
            Stopwatch watch = Stopwatch.StartNew();
            ServiceMessenger.PublishApiMessage(new DucSettingMessage("RemoteInterval", 12, false));
            // With no pipe server listening, publishing must give up within half a second rather
            // than wait for one.
            Assert.True(watch.ElapsedMilliseconds < 500);
        }
    }

    static class TempDir
    {
        public static string Create()
        {
            // One GUID-named directory per call, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "duc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
