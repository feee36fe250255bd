/*
 * Drives each job of Client end to end against the sync server that a Setup provides, reachable as
 * setup.Server, whose recorded Prepare calls, statistics and open sessions the tests read back.
 * Most tests open a Client through setup.Open. They then check the result in the cache folder, in
 * the server's data folder or in what the server recorded. In the nested using statements the
 * inner one is disposed first, so the Client is closed before the Setup that holds its server and
 * folders.
 */
using System.Collections.Generic;
using System.IO;
using TalleRia.InterActive.DataSync;
using TalleRia.Interop.SmIa;
using Xunit;

/// <summary>
/// One test a job of Client, against the stand-in server and sync client.
/// </summary>
public class JobTests
{
    [Fact]
    public void FirstAccessibleServerIsTheFirstThatAnswers()
    {
        using (Setup setup = new Setup())
        {
            // The dead address comes first, so the result shows that an address that does not
            // answer is passed over rather than ending the search; the config-file overload keeps
            // the same order.
            Assert.Equal(setup.Address, Client.GetFirstAccessibleServer(new[] { setup.DeadAddress, setup.Address }));
            Assert.Equal(setup.Address, Client.GetFirstAccessibleServer(setup.ConfigFile(setup.DeadAddress, setup.Address)));
            // When no server answers, the result is null rather than an exception.
            Assert.Null(Client.GetFirstAccessibleServer(new[] { setup.DeadAddress }));
        }
    }

    [Fact]
    public void OpenWithConfigFileCreatesTheCacheAndKeepsTheServerList()
    {
        using (Setup setup = new Setup())
        using (Client client = new Client())
        {
            // The server list comes from a config file that names the dead address first; opening
            // creates the cache folder.
            client.OpenForCacheWithConfigFile(setup.ConfigFile(setup.DeadAddress, setup.Address), setup.Cache, "DSN=cache");
            Assert.True(Directory.Exists(setup.Cache));

            // The sync can only reach a server through the second, answering address of the file,
            // and the recorded Prepare call shows that it did.
            client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "");
            Assert.Equal(new[] { "PreparePhoneticTranscriberSync" }, setup.Server.PrepareCalls);
        }
    }

    [Fact]
    public void ReadyForSpeechRecognitionFollowsTheServerContent()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            // Not ready before a sync and ready after one; then appending to lm.txt on the server
            // makes the check fail again, so readiness is judged against the server's current
            // content, for which the server reports a size and a hash per file, and not against
            // the cache alone.
            Assert.False(client.IsReadyForSpeechRecognition("alice", Setup.Channel, "radiology"));
            client.Synchronize("alice", Setup.Channel, "radiology");
            Assert.True(client.IsReadyForSpeechRecognition("alice", Setup.Channel, "radiology"));

            File.AppendAllText(Path.Combine(setup.ServerData, "languages", "LID_EN_US", "contexts", "radiology", "lm.txt"), "new sentence\n");
            Assert.False(client.IsReadyForSpeechRecognition("alice", Setup.Channel, "radiology"));
        }
    }

    [Fact]
    public void ReadyForInitialTrainingFollowsTheCachedUserData()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            Assert.True(client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US));

            // Removing this one cached user file is enough to lose readiness for initial training.
            File.Delete(Path.Combine(setup.Cache, "users", "alice", "LID_EN_US", "profile.dat"));
            Assert.False(client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US));
        }
    }

    [Fact]
    public void ReadyForPhoneticTranscriptionCoversToolsAndConTextData()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            // An empty conText syncs the language without any conText data, so the same cache is
            // ready for "" but not for "radiology", whose contexts folder was never fetched.
            client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "");
            Assert.True(client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, ""));
            Assert.False(client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, "radiology"));
        }
    }

    [Fact]
    public void SynchronizeDownloadsWhatDiffers()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");

            string path = Path.Combine("languages", "LID_EN_US", "contexts", "radiology", "lm.txt");
            // The cached lm.txt has the same text as the server's copy, at the same relative path.
            Assert.Equal(File.ReadAllText(Path.Combine(setup.ServerData, path)), File.ReadAllText(Path.Combine(setup.Cache, path)));
            Assert.True(client.IsReadyForSpeechRecognition("alice", Setup.Channel, "radiology"));
            // With the Setup's default server, the version 3 Prepare call is the one chosen.
            Assert.Equal(new[] { "PrepareUserSync3" }, setup.Server.PrepareCalls);

            // A user the server refuses gives an ArgumentException, and no session is left open on
            // the server afterwards.
            Assert.Throws<System.ArgumentException>(() => client.Synchronize("bob", Setup.Channel, "radiology"));
            Assert.Equal(0, setup.Server.OpenSessions);
        }
    }

    [Fact]
    public void SynchronizeForInitialTraining()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            Assert.False(client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US));
            client.SynchronizeForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US);
            Assert.True(client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US));
            // The user data lands in the cache under users/alice/LID_EN_US, the same layout as the
            // server's users/<user>/<LanguageId>.
            Assert.True(File.Exists(Path.Combine(setup.Cache, "users", "alice", "LID_EN_US", "profile.dat")));

            Assert.Throws<System.ArgumentException>(() => client.SynchronizeForInitialTraining("bob", Setup.Channel, LanguageId.LID_EN_US));
            Assert.Equal(0, setup.Server.OpenSessions);
        }
    }

    [Fact]
    public void SynchronizeForPhoneticTranscription()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "radiology");
            Assert.True(client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, "radiology"));
            Assert.True(File.Exists(Path.Combine(setup.Cache, "languages", "LID_EN_US", "contexts", "radiology", "lm.txt")));

            // An unknown conText is refused as an ArgumentException, again leaving no session
            // open.
            Assert.Throws<System.ArgumentException>(() => client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "cardiology"));
            Assert.Equal(0, setup.Server.OpenSessions);
        }
    }

    [Fact]
    public void RegisteredAdaptationDataIsHeldInTheCache()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            // After registration, the audio file and the meta file sit in the cache under
            // adaptation/<jobId>, keeping their file names.
            client.RegisterAdaptationDataWithMetaFile("J2", Path.Combine(Setup.Jobs, "J2.smx"), Path.Combine(Setup.Jobs, "J2.wav"), null, Path.Combine(Setup.Jobs, "J2.meta.xml"));
            Assert.True(File.Exists(Path.Combine(setup.Cache, "adaptation", "J2", "J2.wav")));
            Assert.True(File.Exists(Path.Combine(setup.Cache, "adaptation", "J2", "J2.meta.xml")));
        }
    }

    [Fact]
    public void UploadedAdaptationDataLeavesTheCache()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            setup.Register(client, "J1");
            client.SynchronizeAdaptationData();

            // The server stores each uploaded file under adaptation/J1, so three files there are
            // the registered ones arriving; the cache's adaptation folder is then empty, so an
            // uploaded job is removed locally.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(setup.ServerData, "adaptation", "J1")).Length);
            Assert.Empty(Directory.GetDirectories(Path.Combine(setup.Cache, "adaptation")));
        }
    }

    [Fact]
    public void ProgressReachesTheSubscriber()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            List<int> progress = new List<int>();
            client.OnProgress += p => progress.Add(p);

            client.Synchronize("alice", Setup.Channel, "radiology");
            // Exactly three reports arrive, in this order and ending at 100; 33 and 66 are one and
            // two thirds of 100, rounded down.
            Assert.Equal(new[] { 33, 66, 100 }, progress);
        }
    }

    [Fact]
    public void StatisticsAreSentAndReset()
    {
        using (Setup setup = new Setup())
        using (Client client = setup.Open())
        {
            client.Synchronize("alice", Setup.Channel, "radiology");
            // The last record the server received after the sync counts one session and one query
            // for alice, and a download that is not empty.
            var sent = setup.Server.Statistics[setup.Server.Statistics.Count - 1];
            Assert.Equal("alice", sent._user);
            Assert.Equal(1, sent._sessions);
            Assert.Equal(1, sent._queries);
            Assert.True(sent._downloadSize > 0);

            // A ready check sends a record as well, and it starts from zero, with an empty user
            // and no download, so the counters are reset after each send.
            client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US);
            sent = setup.Server.Statistics[setup.Server.Statistics.Count - 1];
            Assert.Equal("", sent._user);
            Assert.Equal(0, sent._downloadSize);
        }
    }

    [Fact]
    public void CloseReleasesTheSyncClient()
    {
        using (Setup setup = new Setup())
        {
            // This Client is not in a using statement, so that Close and Dispose can be tested as
            // explicit calls.
            Client client = setup.Open();
            client.Synchronize("alice", Setup.Channel, "radiology");
            client.Close();
            // After Close even a ready check throws, because the sync client is gone.
            DataSyncException closed = Assert.Throws<DataSyncException>(() => client.IsReadyForInitialTraining("alice", Setup.Channel, LanguageId.LID_EN_US));
            Assert.Equal("SynchClient not initialized", closed.Message);

            client = setup.Open();
            // Dispose leaves the Client in the same state, so later calls fail with InvalidUsage.
            client.Dispose();
            Assert.Equal(DataSyncError.InvalidUsage, Assert.Throws<DataSyncException>(() => client.SynchronizeAdaptationData()).Error);
        }
    }
}
