/*
 * Runs every job of the library against the stand-in sync server, as a caller would, and prints
 * each result. The server is started here on the port of the setting SyncServerPort, on a copy of
 * data/serverdata; the caches and the client configuration file go to a fresh work folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

using TalleRia.InterActive.DataSync;
using TalleRia.Interop.SmIa;

/// <summary>
/// Drives the library end to end against a server it starts itself. It writes one console line per
/// call, so the printout shows each answer and how each sync changes it.
/// </summary>
public static class Program
{
    public static int Main()
    {
        // The server's content and the job files are read from the data folder beside the
        // executable.
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        // The GUID in N format (32 hex digits, no hyphens) gives each run its own temp folder, so
        // caches left by an earlier run cannot change this one's answers.
        string work = Path.Combine(Path.GetTempPath(), "datasync-example-" + Guid.NewGuid().ToString("N"));
        // The same port text goes into the config file and into int.Parse when the server starts.
        // If the setting is absent it is null: the file then gets port="" and int.Parse throws
        // before any client is created.
        string port = ConfigurationManager.AppSettings["SyncServerPort"];
        string serverData = Path.Combine(work, "serverdata");
        // The server works on a copy inside the work folder, so whatever it changes is removed
        // with that folder and data/serverdata stays as it was.
        Copy(Path.Combine(data, "serverdata"), serverData);

        string configFile = Path.Combine(work, "DataSyncClient.xml");
        // Written in the form XmlConfiguration reads: one Server element, with the port as decimal
        // text and the alias main.
        File.WriteAllText(configFile, "<Configuration><Servers><Server name=\"localhost\" port=\"" + port + "\" alias=\"main\" /></Servers></Configuration>");

        // Disposed at the end of this block, before the work folder holding its data is deleted.
        using (var server = new TalleRia.InterActive.SyncServer.SyncServer(serverData))
        {
            server.Start(int.Parse(port));

            // Each address is host:port and is split at its last colon. The first uses port 1 and
            // the second the server's own port, so the next line shows which one the lookup
            // returns.
            string[] addresses = { "localhost:1", "localhost:" + port };
            Console.WriteLine("GetFirstAccessibleServer({0}) = {1}", string.Join(", ", addresses), Client.GetFirstAccessibleServer(addresses));
            Console.WriteLine("GetFirstAccessibleServer(config file) = {0}", Client.GetFirstAccessibleServer(configFile));

            // Collects every percent reported through OnProgress. Take empties it after each sync,
            // so each printed line holds only that call's values.
            var progress = new List<int>();
            var channel = new SInputChannel { type = InputChannelId.ID_MICROPHONE, bw = Bandwidth.BW_16KHZ, res = Resolution.RES_16BIT };

            using (var client = new Client())
            {
                client.OnProgress += p => progress.Add(p);

                // cache1 is a new path under the fresh work folder, so the first checks see a
                // cache with nothing synced yet.
                client.OpenForCache(addresses, Path.Combine(work, "cache1"), "DSN=SmIaCache1");
                Console.WriteLine("OpenForCache(cache1)");
                // Each readiness question is asked once before and once after Synchronize, so the
                // two printouts can be compared.
                Console.WriteLine("  IsReadyForSpeechRecognition(alice, radiology) = {0}", client.IsReadyForSpeechRecognition("alice", channel, "radiology"));
                Console.WriteLine("  IsReadyForInitialTraining(alice, LID_EN_US) = {0}", client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US));
                Console.WriteLine("  IsReadyForPhoneticTranscription(LID_EN_US, \"\") = {0}", client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, ""));
                client.Synchronize("alice", channel, "radiology");
                Console.WriteLine("  Synchronize(alice, radiology): progress {0}", Take(progress));
                Console.WriteLine("  IsReadyForSpeechRecognition(alice, radiology) = {0}", client.IsReadyForSpeechRecognition("alice", channel, "radiology"));
                Console.WriteLine("  IsReadyForInitialTraining(alice, LID_EN_US) = {0}", client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US));
                Console.WriteLine("  IsReadyForPhoneticTranscription(LID_EN_US, \"\") = {0}", client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, ""));

                // A second cache, opened from the configuration file instead of an address list;
                // cache2 also starts empty.
                client.OpenForCacheWithConfigFile(configFile, Path.Combine(work, "cache2"), "DSN=SmIaCache2");
                Console.WriteLine("OpenForCacheWithConfigFile(cache2)");
                Console.WriteLine("  IsReadyForInitialTraining(alice, LID_EN_US) = {0}", client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US));
                client.SynchronizeForInitialTraining("alice", channel, LanguageId.LID_EN_US);
                Console.WriteLine("  SynchronizeForInitialTraining: progress {0}", Take(progress));
                Console.WriteLine("  IsReadyForInitialTraining(alice, LID_EN_US) = {0}", client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US));
                Console.WriteLine("  IsReadyForPhoneticTranscription(LID_EN_US, radiology) = {0}", client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, "radiology"));
                client.SynchronizeForPhoneticTranscription(LanguageId.LID_EN_US, "radiology");
                Console.WriteLine("  SynchronizeForPhoneticTranscription: progress {0}", Take(progress));
                Console.WriteLine("  IsReadyForPhoneticTranscription(LID_EN_US, radiology) = {0}", client.IsReadyForPhoneticTranscription(LanguageId.LID_EN_US, "radiology"));

                string jobs = Path.Combine(data, "jobs");
                // J1 comes with a text file. J2 passes null for it and adds a meta file instead,
                // so the two registrations differ in what they carry.
                client.RegisterAdaptationData("J1", Path.Combine(jobs, "J1.smx"), Path.Combine(jobs, "J1.wav"), Path.Combine(jobs, "J1.txt"));
                client.RegisterAdaptationDataWithMetaFile("J2", Path.Combine(jobs, "J2.smx"), Path.Combine(jobs, "J2.wav"), null, Path.Combine(jobs, "J2.meta.xml"));
                // Lists the job folders that cache2 holds before anything is sent.
                Console.WriteLine("  RegisterAdaptationData(J1), RegisterAdaptationDataWithMetaFile(J2): cache holds {0}", string.Join(", ", Folders(Path.Combine(work, "cache2", "adaptation"))));
                client.SynchronizeAdaptationData();
                Console.WriteLine("  SynchronizeAdaptationData: progress {0}; server holds {1}; cache holds [{2}]", Take(progress),
                    string.Join(", ", Folders(Path.Combine(serverData, "adaptation"))), string.Join(", ", Folders(Path.Combine(work, "cache2", "adaptation"))));

                // After Close, calls that need the sync client throw until the next Open. Only
                // DataSyncException is caught below, so any other exception ends the program.
                client.Close();
                Console.WriteLine("Close()");
                try
                {
                    client.IsReadyForInitialTraining("alice", channel, LanguageId.LID_EN_US);
                }
                catch (DataSyncException exception)
                {
                    Console.WriteLine("  IsReadyForInitialTraining after Close: {0}: {1}", exception.Error, exception.Message);
                }
            }
            Console.WriteLine("Dispose()");

            // cache1 still holds what the first client left there, since nothing deletes it before
            // the end of Main. This client asks without having synced.
            using (var client = new Client())
            {
                client.OpenForCache(addresses, Path.Combine(work, "cache1"), "DSN=SmIaCache1");
                Console.WriteLine("new Client, OpenForCache(cache1), not yet connected: IsReadyForSpeechRecognition(alice, radiology) = {0}", client.IsReadyForSpeechRecognition("alice", channel, "radiology"));
            }

            Console.WriteLine("Statistics received by the server:");
            // Only some counters are printed; _connects and _users are left out.
            foreach (var s in server.Statistics)
            {
                Console.WriteLine("  user={0} sessions={1} queries={2} jobs={3} errors={4} warnings={5} download={6} upload={7}",
                    s._user, s._sessions, s._queries, s._jobs, s._errors, s._warnings, s._downloadSize, s._uploadSize);
            }
            Console.WriteLine("Prepare calls received by the server: {0}", string.Join(", ", server.PrepareCalls));
        }

        // Removes the caches, the config file and the server's copy together. This line is reached
        // only when every step above returned normally.
        Directory.Delete(work, true);
        return 0;
    }

    /// <summary>
    /// Joins the collected percents with spaces and empties the list; for example, [50, 100] gives
    /// "50 100".
    /// </summary>
    private static string Take(List<int> progress)
    {
        string text = string.Join(" ", progress);
        progress.Clear();
        return text;
    }

    /// <summary>
    /// Lazy: a missing folder yields nothing, so string.Join prints an empty string. Only files
    /// directly inside each subfolder are counted; for example, a folder J1 with three files gives
    /// "J1 (3 files)".
    /// </summary>
    private static IEnumerable<string> Folders(string folder)
    {
        if (!Directory.Exists(folder))
            yield break;
        foreach (string sub in Directory.GetDirectories(folder))
            yield return Path.GetFileName(sub) + " (" + Directory.GetFiles(sub).Length + " files)";
    }

    /// <summary>
    /// Copies files and subfolders recursively. File.Copy does not overwrite, so the target must
    /// not already hold these files, and the fresh work folder ensures it does not.
    /// </summary>
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string folder in Directory.GetDirectories(from))
            Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
}
