/*
 * Checks the rules that the jobs rest on. These are which bad argument fails with which
 * ArgumentException message, and when a missing server or an unopened Client gives a
 * DataSyncException with which DataSyncError. They also cover how the server version picks the
 * Prepare call and how each refusal of an adaptation upload treats the cached job. Failures are
 * asserted on the exception's Message or on its Error value. The retry test runs in an AppDomain
 * of its own, so that the Client reads a configuration file written for each case.
 */
using System;
using System.IO;
using TalleRia.InterActive.DataSync;
using TalleRia.Interop.SmIa;
using Xunit;

/// <summary>
/// The argument checks, connection rules and upload error handling that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ArgumentErrorsOfTheServerListAndOpen()
    {
        using (Setup setup = new Setup())
        using (Client client = new Client())
        {
            Assert.Equal("Invalid address list", Assert.Throws<ArgumentException>(() => Client.GetFirstAccessibleServer(new string[0])).Message);
            // The first entry answers, yet the call throws, so every entry is validated before any
            // server is tried.
            Assert.Equal("Invalid address (port missing)", Assert.Throws<ArgumentException>(() => Client.GetFirstAccessibleServer(new[] { setup.Address, "localhost" })).Message);
            Assert.Equal("Invalid configuration file", Assert.Throws<ArgumentException>(() => Client.GetFirstAccessibleServer("")).Message);
            // Open checks its data root and connection string and rejects an empty one with its
            // own message.
            Assert.Equal("Invalid data root", Assert.Throws<ArgumentException>(() => client.OpenForCache(new[] { setup.Address }, "", "DSN=cache")).Message);
            Assert.Equal("Invalid connection string", Assert.Throws<ArgumentException>(() => client.OpenForCacheWithConfigFile(setup.ConfigFile(setup.Address), setup.Cache, "")).Message);
        }
    }

    [Fact]
    public void NoAnsweringServerIsANetworkProblemAndAnEmptyListIsInvalidUsage()
    {
        using (Setup setup = new Setup())
        using (Client client = new Client())
        {
            // Opening with a dead address succeeds; the failure only shows as NetworkProblem at
            // the first sync.
            client.OpenForCache(new[] { setup.DeadAddress }, setup.Cache, "DSN=cache");
            Assert.Equal(DataSyncError.NetworkProblem, Assert.Throws<DataSyncException>(() => client.SynchronizeForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US)).Error);

            // A config file naming no server is a DataSyncException with InvalidUsage, whereas an
            // empty address array is an ArgumentException.
            Assert.Equal(DataSyncError.InvalidUsage, Assert.Throws<DataSyncException>(() => Client.GetFirstAccessibleServer(setup.ConfigFile())).Error);
        }
    }

    [Fact]
    public void CallsBeforeOpenNeedTheSyncClient()
    {
        using (Client client = new Client())
        {
            // Before any Open, sync and register calls throw with InvalidUsage, while the ready
            // check for phonetic transcription returns false instead.
            Assert.Equal("SynchClient not initialized", Assert.Throws<DataSyncException>(() => client.Synchronize("alice", Setup.Channel, "radiology")).Message);
            Assert.Equal(DataSyncError.InvalidUsage, Assert.Throws<DataSyncException>(() => client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "")).Error);
            Assert.Equal(DataSyncError.InvalidUsage, Assert.Throws<DataSyncException>(() => client.RegisterAdaptationData("J1", "a.smx", "a.wav", null)).Error);
            Assert.False(client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, ""));
        }
    }

    [Fact]
    public void ReadyCheckRejectsAnInvalidChannelUserOrConText()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            // SInputChannel is a struct, so this copy can be changed without touching
            // Setup.Channel.
            SInputChannel channel = Setup.Channel;
            channel.bw = Bandwidth.INVALID;
            Assert.Equal("Invalid input channel", Assert.Throws<ArgumentException>(() => client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US)).Message);
            Assert.Equal("Invalid user", Assert.Throws<ArgumentException>(() => client.Synchronize("", Setup.Channel, "radiology")).Message);
            // An empty conText is refused for speech recognition, though phonetic transcription
            // accepts one.
            Assert.Equal("Invalid ConText", Assert.Throws<ArgumentException>(() => client.IsReadyForSpeechRecognition("alice", Setup.Channel, "")).Message);
        }
    }

    [Theory]
    [InlineData(null, "PrepareUserSync")]
    [InlineData("2", "PrepareUserSync2")]
    [InlineData("3", "PrepareUserSync3")]
    public void ServerVersionChoosesThePrepareCall(string version, string prepareCall)
    {
        // Each version leads to its own Prepare call; the server faults on PrepareUserSync2 below
        // version 2 and on PrepareUserSync3 below version 3, so the Client has to pick by the
        // version it is told.
        using (Setup setup = new Setup(version))
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            Assert.Equal(new[] { prepareCall }, setup.Server.PrepareCalls);
            // Without a version (0) no statistics are sent.
            Assert.Equal(version == null, setup.Server.Statistics.Count == 0);
        }
    }

    [Fact]
    public void UnknownJobIsSkippedAndKept()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            // J3 is a job the server refuses as unknown; the upload call still returns, and the
            // job's cache folder stays for a later attempt.
            setup.Register(client, "J3");
            client.SynchronizeAdaptationData();
            Assert.True(Directory.Exists(Path.Combine(setup.Cache, "adaptation", "J3")));
        }
    }

    [Fact]
    public void DataTheServerHoldsAlreadyIsDeleted()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            setup.Register(client, "J1");
            client.SynchronizeAdaptationData();
            // The second upload of J1 finds the server's adaptation/J1 folder already there and is
            // refused as already uploaded; the Client then deletes its cached copy and counts one
            // error in the statistics.
            setup.Register(client, "J1");
            client.SynchronizeAdaptationData();

            Assert.False(Directory.Exists(Path.Combine(setup.Cache, "adaptation", "J1")));
            Assert.Equal(1, setup.Server.Statistics[setup.Server.Statistics.Count - 1]._errors);
        }
    }

    [Fact]
    public void DataErrorStopsTheUploadWithInternalError()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            // Naming bob as the owner of J1 makes the server refuse alice's upload as coming from
            // the wrong user.
            File.WriteAllText(Path.Combine(setup.ServerData, "jobs", "J1"), "bob");
            client.Synchronize("alice", Setup.Channel, "radiology");
            setup.Register(client, "J1");

            // This refusal ends the upload with InternalError, and the job stays in the cache.
            Assert.Equal(DataSyncError.InternalError, Assert.Throws<DataSyncException>(() => client.SynchronizeAdaptationData()).Error);
            Assert.True(Directory.Exists(Path.Combine(setup.Cache, "adaptation", "J1")));
        }
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("0", true)]
    public void FailedUploadIsRetriedAfterTheConfiguredDelay(string delaySeconds, bool retriedAtOnce)
    {
        // The setting is read from the application configuration, so each case runs in a domain of its own.
        string config = Path.Combine(Path.GetTempPath(), "datasync-test-" + Guid.NewGuid().ToString("N") + ".config");
        // Without a delay the file holds an empty appSettings, so the Client falls back to its own
        // default delay.
        File.WriteAllText(config, "<configuration><appSettings>" + (delaySeconds == null ? "" : "<add key=\"AdaptationDataUploadRetryDelaySeconds\" value=\"" + delaySeconds + "\" />") + "</appSettings></configuration>");
        // The new domain loads from the test's base directory but reads the file written above as
        // its configuration.
        AppDomain domain = AppDomain.CreateDomain("retry", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            // UploadTwice derives from MarshalByRefObject, so this is a proxy and Run executes
            // inside the new domain; only the string array comes back.
            UploadTwice run = (UploadTwice)domain.CreateInstanceAndUnwrap(typeof(UploadTwice).Assembly.FullName, typeof(UploadTwice).FullName);
            string[] errors = run.Run();
            // The first upload fails with the server's storage error, 0x8032000C, which the
            // message shows as a signed int.
            Assert.Equal("InternalError: Job: J1 failed, with error: " + unchecked((int)0x8032000C), errors[0]);
            // A second upload right after the failure tries again only when the delay is 0; with
            // the default delay it ends without an exception.
            Assert.Equal(retriedAtOnce, errors[1] != null);
        }
        finally
        {
            // The domain is unloaded and the file removed even when an assertion fails.
            AppDomain.Unload(domain);
            File.Delete(config);
        }
    }

    public sealed class UploadTwice : MarshalByRefObject
    {
        public string[] Run()
        {
            using (Setup setup = new Setup())
            using (Client client = setup.Open())
            {
                // The server cannot store adaptation data while a file stands in the way.
                File.WriteAllText(Path.Combine(setup.ServerData, "adaptation"), "");
                client.Synchronize("alice", Setup.Channel, "radiology");
                setup.Register(client, "J1");
                // Both uploads target the same registered job, one right after the other.
                return new[] { Upload(client), Upload(client) };
            }
        }

        private static string Upload(Client client)
        {
            try
            {
                client.SynchronizeAdaptationData();
                return null;
            }
            catch (DataSyncException e)
            {
                // Each failure becomes an "Error: Message" string that can be compared in the
                // calling domain; a success gives null.
                return e.Error + ": " + e.Message;
            }
        }
    }
}
