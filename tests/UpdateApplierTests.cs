using System.IO;
using ducapi.Update;
using UpdateApplier;
using Xunit;

namespace DUC.Tests
{
    public class UpdateApplierTests
    {
        [Fact]
        public void FailedHealthCheckRollsEveryReplacedFileBack()
        {
            UpdatePaths.RootOverride = TempDir.Create();
            string install = TempDir.Create(), staging = TempDir.Create(), backup = TempDir.Create();
            File.WriteAllText(Path.Combine(install, "ClientSupport.dll"), "old library");
            File.WriteAllText(Path.Combine(staging, "ClientSupport.dll"), "new library");

            // No service control manager here: the health check fails and the run reverts.
            int exitCode = new UpdateApplier2(install, staging, backup, "4.2.0", "4.1.0", "token").Apply();

            // Exit code 2 marks a run that failed its health check and rolled back.
            Assert.Equal(2, exitCode);
            Assert.Equal("old library", File.ReadAllText(Path.Combine(install, "ClientSupport.dll")));
            Assert.Equal("New version failed its health check.", UpdateStatus.Read().LastUpdateError);
            // A rolled-back run leaves no saved update state behind.
            Assert.Null(UpdateStateStore.Read());
        }

        [Fact]
        public void ParserTakesValuesBareFlagsAndTheLastOfARepeatedOption()
        {
            // Option names ignore case, so --INSTALL replaces a with b. A flag followed by another
            // flag or by nothing reads "true". A word without dashes that is not a value is
            // dropped.
            var opts = CommandLine.ParseArgs(new[] { "--apply", "--install", "a", "stray", "--INSTALL", "b", "--from" });
            Assert.Equal("true", opts["apply"]);
            Assert.Equal("b", opts["install"]);
            Assert.Equal("true", opts["from"]);
            Assert.False(opts.ContainsKey("stray"));
        }
    }
}
