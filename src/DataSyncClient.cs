/*
 * Declares what a scripting caller sees of local speech-data caching: an error-kind enumeration,
 * the IClient interface and the int progress callback type. IClient carries a fixed Guid, which
 * keeps its interface identity for COM callers stable while that attribute value is kept. Its own
 * documentation requires one of the two Open calls before Synchronize: one takes a server address
 * list, the other a configuration file, and both also take a data root and a connection string.
 * Close ends the cache client. Each readiness query takes the same parameters as one synchronize
 * method: user, input channel and context string; user, input channel and language id; or language
 * id and context. SynchronizeAdaptationData takes no arguments. Subscribers to OnProgress get each
 * notification as one int.
 */
namespace TalleRia.InterActive.DataSync
{
   using System;
   using System.IO;
   using System.Runtime.InteropServices;
   using System.Diagnostics.Contracts;

   using Interop.SmIa;

   /// <summary>
   /// error kinds for DataSyncClient
   /// </summary>
   public enum DataSyncError
   {
      /// <summary>
      /// Underlying value 0, because no member has an explicit initializer. It is also what a
      /// default or zero-filled DataSyncError holds, so an unset value reads as this kind.
      /// </summary>
      InternalError,
      /// <summary>
      /// Value 1. Members are numbered by their position, so moving a member or inserting one above
      /// this line changes the number seen by any code that stores or compares the raw integer.
      /// </summary>
      InvalidUsage,
      /// <summary>
      /// Value 2, counted up from InternalError at 0 in declaration order.
      /// </summary>
      SecurityViolation,
      /// <summary>
      /// Value 3. Any integer, including one outside 0 to 4, can be cast to DataSyncError without
      /// error, so code that switches on this type needs a default branch.
      /// </summary>
      NetworkProblem,
      /// <summary>
      /// Value 4, the highest member. New kinds added after it leave every existing number
      /// unchanged.
      /// </summary>
      UnknownError
   };

   //
   // this is what we offer to script
   //
   /// <summary>
   /// Interface to be used by the programmer to use the SmIa DataSync functionality. 
   /// </summary>
   [Guid("B55AA1E1-EF20-4BFB-9550-6051D317C0D6")]
   public interface IClient
   {
      /// <summary>
      /// probide event-handler for progress notification events
      /// </summary>
      event OnProgressDelegate OnProgress;

      /// <summary>
      /// Open a client for the given addresses. 
      /// This method must be called before synchronize is called. It prepares caching
      /// of data.
      /// </summary>
      /// <param name="addressList">addresses of the master server to request data from</param>
      /// <param name="dataRoot">data root directory in which to store downloaded data. It must be equal to dataRoot parameter in SmIabld -d and SmIabld -s</param>
      /// <param name="connnectionString">connection string to the database to use</param>
      void OpenForCache(
     string[] addressList,
     string dataRoot,
     string connnectionString);

      /// <summary>
      /// Open a client using a client configuration file.Prior to caching data from a master server,
      /// this method needs to be called.
      /// </summary>
      /// <param name="configFileName">name of the configuration file to be used</param>
      /// <param name="dataRoot">data root directory in which to store downloaded data. It must be equal to dataRoot parameter in SmIabld -d and SmIabld -s</param>
      /// <param name="connnectionString">connection string to the database to use</param>
      void OpenForCacheWithConfigFile(
     string configFileName,
     string dataRoot,
     string connnectionString);

      /// <summary>
      /// Close cache client.
      /// </summary>
      void Close();


      /// <summary>
      /// Determines if the iNewsPad is ready for speech recognition, initial training, phonetic transcription.
      /// </summary>
      /// <param name="user">User account.</param>
      /// <param name="inputChannel">Input Channel</param>
      /// <param name="conText">context</param>
      bool IsReadyForSpeechRecognition(string user, SInputChannel inputChannel, string conText);

      /// <summary>
      /// Determines if the iNewsPad is ready for speech recognition, initial training, phonetic transcription.
      /// </summary>
      /// <param name="user">User account.</param>
      /// <param name="inputChannel">Input Channel</param>
      /// <param name="languageId">llanguage id</param>
      bool IsReadyForInitialTraining(string user, SInputChannel inputChannel, LanguageId languageId);

      /// <summary>
      /// Determines if the iNewsPad is ready for speech recognition, initial training, phonetic transcription.
      /// </summary>
      /// <param name="languageId">llanguage id</param>
      /// <param name="conText">context</param>
      bool IsReadyForPhoneticTranscription(LanguageId languageId, string conText);

      /// <summary>
      /// Synchronize the speech recognition data on the local iNewsPad with the master iNews site.
      /// </summary>
      /// <remarks>
      /// SM CC, etc.
      /// </remarks>
      /// <param name="user">User account.</param>
      /// <param name="inputChannel">Input Channel</param>
      /// <param name="conText">context</param>
      void Synchronize(string user, SInputChannel inputChannel, string conText);

      /// <summary>
      /// Synchronize data wich is necessary for phonetic transcription
      /// </summary>
      /// <param name="languageId">llanguage id</param>
      /// <param name="conText">context</param>
      void SynchronizeForPhoneticTranscription(LanguageId languageId, string conText);

      /// <summary>
      /// Synchronize the speech recognition data on the local iNewsPad with the master iNews site.
      /// </summary>
      /// <remarks>
      /// SM CC, etc. 
      /// </remarks>
      /// <param name="user">User account.</param>
      /// <param name="inputChannel">InputChannel</param>
      /// <param name="languageId">LanguageId</param>
      void SynchronizeForInitialTraining(string user, SInputChannel inputChannel, LanguageId languageId);

      /// <summary>
      /// Synchronize the speech recognition data on the local iNewsPad with the master iNews site.
      /// </summary>
      /// <remarks>
      /// SM CC, etc. 
      /// </remarks>
      void SynchronizeAdaptationData();


      /// <summary>
      /// Register adaptation data in local speech recognition archive and allow master hub to sync the 
      /// archive with other hubs or speech recognition servers
      /// </summary>
      /// <param name="jobId">Job id used to map logging</param>
      /// <param name="speechRecognitionResultFile">File containing the result in SMX format</param>
      /// <param name="soundFile">Corrresponding wave file</param>
      /// <param name="textFile">Script text</param>
      void RegisterAdaptationData(string jobId, string speechRecognitionResultFile, string soundFile, string textFile);

      /// <summary>
      /// Sets an optional meta file which for example contains quality attributes for the act of dictation.
      /// The meta file content will be stored along with the adaptation data in the data collection.
      /// </summary>
      void RegisterAdaptationDataWithMetaFile(string jobId, string speechRecognitionResultFile, string soundFile, string textFile, string metaFile);
   }

   //
   // callback definition. - clients have to provide a callback in scipt language style
   //
   /// <summary>
   /// Declaration of the delegate to be used for progress notification
   /// </summary>
   public delegate void OnProgressDelegate(int progress);
}
