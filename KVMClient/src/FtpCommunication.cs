namespace KVMClient
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// Static helpers that move single files to and from devices over anonymous FTP. Both
    /// operations run on the thread pool and report failure as a false result rather than an
    /// exception.
    /// </summary>
    public static class FtpCommunication
    {
        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(FtpCommunication));

        #region Download core

        /// <summary>
        /// Downloads a remote FTP file asynchronously to a local path
        /// </summary>
        /// <param name="remoteSourceFile">fully qualified remote source file name</param>
        /// <param name="localDestinationFile">fully qualified local destination file name</param>
        /// <returns>either true if the download succeeded or false if the download failed</returns>
        public static async Task<bool> ReceiveFileAsync(string remoteSourceFile, string localDestinationFile)
        {
            // Task.Run keeps the blocking FtpWebRequest calls off the caller's thread.
            // ConfigureAwait(false) means the continuation does not return to a UI context.
            return await Task.Run(() =>
                                {
                                    Log.Debug(
                                        $"FtpCommunication.ReceiveFile started with remoteSourceFile={remoteSourceFile} and localDestinationFile={localDestinationFile}");
                                    bool ret = false;

                                    try
                                    {
                                        // Any failure from here through the copy is logged and
                                        // turns into false. If the copy fails partway, a partial
                                        // local file may be left at the destination.
                                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(remoteSourceFile);
                                        request.Method = WebRequestMethods.Ftp.DownloadFile;

                                        // Anonymous FTP
                                        request.Credentials = new NetworkCredential("anonymous", "guest@ftp.example");

                                        FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                                        Stream responseStream = response.GetResponseStream();

                                        // File.Create truncates an existing destination, so a
                                        // successful download always replaces the whole local
                                        // file.
                                        using (Stream outputStream = File.Create(localDestinationFile))
                                        {
                                            responseStream.CopyTo(outputStream);
                                        }

                                        // The response is only closed on the success path. An
                                        // exception between GetResponse and this line leaves it to
                                        // be reclaimed by the runtime.
                                        response.Close();

                                        ret = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("FtpCommunication.ReceiveFile threw exception", e);
                                    }

                                    Log.Debug("FtpCommunication.ReceiveFile completed.");

                                    return ret;
                                }).ConfigureAwait(false);
        }

        #endregion

        #region Upload core

        /// <summary>
        /// Uploads a local file asynchronously to a remote FTP path
        /// </summary>
        /// <param name="localSourceFile">fully qualified local source file name</param>
        /// <param name="remoteDestinationFile">fully qualified remote destination file name</param>
        /// <param name="progress">utility to report progress to calling code</param>
        /// <returns>either true if the upload succeeded or false if the upload failed</returns>
        public static async Task<bool> SendFileAsync(
            string localSourceFile,
            string remoteDestinationFile,
            IProgress<double> progress)
        {
            return await Task.Run(
                () =>
                    {
                        Log.Debug(
                            $"FtpCommunication.SendFile started with localSourceFile={localSourceFile} and remoteDestinationFile={remoteDestinationFile}");
                        bool success = false;
                        NetworkCredential credential = new NetworkCredential("anonymous", "guest@ftp.example");

                        FtpWebRequest request = null;
                        FileStream sourceStream = null;
                        long remainingFileSize = 0;
                        Stream requestStream = null;
                        bool writeEnabled = false;

                        // A missing or unreadable source returns false before any network traffic.
                        // Other exception types from the FileStream constructor are not caught
                        // here and fault the task.
                        if (File.Exists(localSourceFile))
                        {
                            try
                            {
                                sourceStream = new FileStream(localSourceFile, FileMode.Open, FileAccess.Read);
                            }
                            catch (IOException)
                            {
                                return false;
                            }
                            catch (System.Security.SecurityException)
                            {
                                return false;
                            }
                        }
                        if (sourceStream == null)
                        {
                            return false;
                        }

                        // The block size is about a twentieth of the file, clamped to between 4
                        // MiB and 64 MiB. For example, a 200 MiB file gives 10 MiB blocks, a 10
                        // MiB file gives 4 MiB, and a 2 GiB file gives 64 MiB.
                        long optimalPayloadSize = sourceStream.Length / 20;
                        long maxBlockSize = Math.Min(64 * 1024 * 1024, Math.Max(4 * 1024 * 1024, optimalPayloadSize));
                        byte[] payload = new byte[maxBlockSize];

                        // Only one full pass completes, because success is set right after it. If
                        // the initial request stream cannot be opened, the upload fails.
                        while (!success)
                        {
                            try
                            {
                                remainingFileSize = sourceStream.Length;
                                request =
                                    (FtpWebRequest)WebRequest.Create(remoteDestinationFile);
                                request.Method = WebRequestMethods.Ftp.UploadFile;
                                request.Credentials = credential;
                                // ContentLength announces the full file size for the initial
                                // upload. Resumed appends announce only the remaining bytes.
                                request.ContentLength = remainingFileSize;
                                requestStream = request.GetRequestStream();
                                writeEnabled = true;
                            }
                            catch (Exception e)
                            {
                                Log.Error(
                                    "FtpCommunication.SendFile request.GetRequestStream() threw exception",
                                    e);
                            }
                            if (!writeEnabled)
                            {
                                sourceStream.Close();
                                break;
                            }

                            long totalSent = 0;
                            long sentSoFar = 0;
                            while (totalSent < remainingFileSize)
                            {
                                long readSize = Math.Min(remainingFileSize - totalSent, maxBlockSize);
                                // The return value of Read is not checked, so the code assumes a
                                // file read always fills the requested count.
                                sourceStream.Read(payload, 0, (int)readSize);

                                // We need to temporarily allow writes to fail incrementally so that we can push on
                                // through what we might have uploaded so far (if any). We don't claim forward progress
                                // on a write operation until it has completed.
                                int payloadOffset = 0;
                                // Each block is written in a loop so that a failed write can be
                                // resumed mid-block once an append stream has been reopened.
                                bool readLoopCompleted = false;
                                long payloadSize = readSize;
                                while (!readLoopCompleted)
                                {
                                    try
                                    {
                                        requestStream.Write(payload, payloadOffset, (int)payloadSize);
                                        readLoopCompleted = true;
                                        payloadOffset = 0;

                                        // sentSoFar only advances after a Write completes.
                                        // Progress therefore never counts bytes from a write that
                                        // threw.
                                        sentSoFar += payloadSize;

                                        // Progress is reported as a percentage from 0 to 100 of
                                        // the whole file, not of the current block. An empty file
                                        // sends no blocks and reports nothing.
                                        progress?.Report((double)sentSoFar / remainingFileSize * 100);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(
                                            "FtpCommunication.SendFile requestStream.Write() threw exception",
                                            e);
                                        writeEnabled = false;
                                    }

                                    // This loop recovers a broken stream. It asks the server how
                                    // many bytes it already holds, then reopens the file in append
                                    // mode from that point. If that fails, the upload fails.
                                    while (!writeEnabled)
                                    {
                                        try
                                        {
                                            FtpWebRequest sizeRequest =
                                                (FtpWebRequest)WebRequest.Create(remoteDestinationFile);
                                            sizeRequest.Credentials = credential;
                                            sizeRequest.Method = WebRequestMethods.Ftp.GetFileSize;
                                            FtpWebResponse response = (FtpWebResponse)sizeRequest.GetResponse();
                                            long partialFileSize = response.ContentLength;
                                            response.Close();

                                            // The resume offset within the current block is the
                                            // server size less the bytes of the earlier blocks.
                                            // With 4 MiB blocks and 9 MiB already stored, writing
                                            // restarts 1 MiB into the block held in payload; with
                                            // the whole block stored, nothing is left to write.
                                            payloadOffset = (int)(partialFileSize - totalSent);
                                            payloadSize = Math.Min(remainingFileSize - totalSent, maxBlockSize) -
                                                          payloadOffset;

                                            request =
                                                (FtpWebRequest)
                                                WebRequest.Create(remoteDestinationFile);
                                            request.Method = WebRequestMethods.Ftp.AppendFile;
                                            request.Credentials = credential;
                                            // The append request declares only the bytes the
                                            // server does not yet have.
                                            request.ContentLength = remainingFileSize - partialFileSize;

                                            requestStream = request.GetRequestStream();

                                            writeEnabled = true;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error(
                                                "FtpCommunication.SendFile access retry threw exception",
                                                e);
                                            sourceStream.Close();
                                            return false;
                                        }
                                    }
                                }

                                // totalSent moves on by the whole block only after the inner loop
                                // finishes, so the next Read continues in step with the sequential
                                // file position.
                                totalSent += readSize;
                            }

                            try
                            {
                                // Closing the request stream finishes the transfer. GetResponse
                                // then collects the server's final reply, so a failure here is
                                // logged and the upload is reported as failed.
                                sourceStream.Close();
                                requestStream.Close();

                                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                                response.Close();
                            }
                            catch (Exception e)
                            {
                                Log.Error(
                                    "FtpCommunication.SendFile cleanup threw exception",
                                    e);
                                return false;
                            }

                            success = true;
                        }

                        Log.Debug("FtpCommunication.SendFile completed.");

                        return success;
                    }).ConfigureAwait(false);
        }

        #endregion
    }
}
