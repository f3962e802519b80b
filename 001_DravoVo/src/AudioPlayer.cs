/*
 * Plays one sound file at a time by sending MCI string commands to winmm. It also renders text to
 * an audio file with System.Speech. The static id holds the alias of the device that Start last
 * opened, and Stop and IsStopped address that alias. Start calls Stop first, so the previous
 * device is stopped and closed before a new one is opened. Failures in Start and CreateAudio are
 * logged through the resolved ILogger instead of being thrown.
 */
using DravoVo.Utils;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DravoVo
{
    //https://msdn.microsoft.com/en-us/library/aa909766
    public class AudioPlayer
    {
        /// <summary>
        /// Suffix joined to the file's safe name to form the MCI alias, giving "&lt;safe
        /// name&gt;:MyAlias".
        /// </summary>
        private static string aliasId = "MyAlias";
        /// <summary>
        /// Alias of the currently opened device; it stays null until a Start opens a file.
        /// </summary>
        private static string id;

        [DllImport("winmm.dll", EntryPoint = "mciSendStringA", CharSet = CharSet.Ansi)]
        private static extern int mciSendString(string lpstrCommand, StringBuilder lpstrReturnString, int uReturnLength, int hwndCallback);
        [DllImport("winmm.dll", EntryPoint = "mciGetErrorStringA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool mciGetErrorString(int fwError, StringBuilder lpszErrorText, int cchErrorText);

        /// <summary>
        /// Turns an MCI error code into its text using a 256-character buffer; the lookup's boolean
        /// result is not checked.
        /// </summary>
        public static string GetMessage(int ErrorCode)
        {
            StringBuilder message = new System.Text.StringBuilder(256);

            mciGetErrorString(ErrorCode, message, 256);
            return message.ToString();
        }

        #region NotificationAudio
        static public bool IsStopped()
        {
            string status = String.Format("status {0} mode", id);
            StringBuilder buf = new StringBuilder(255);
            int ret = mciSendString(status, buf, buf.Capacity, 0);
            // A paused device counts as stopped here, so pausing reports true just as a finished
            // sound does.
            return (buf.ToString() == "stopped" || buf.ToString() == "paused");

        }

        static public void Start(string fileName, bool isLooping)
        {
            try
            {
                // Closing the previous alias first keeps one device open from this class and ends
                // any looping sound before the new file plays.
                Stop();

                string loop = "";
                if (isLooping)
                {
                    loop = String.Format(" repeat");
                }
                // Opens the file under the alias "<safe name>:<aliasId>"; quoting the path lets
                // names that contain spaces through.
                var command = String.Format(@"open ""{0}"" alias {1}:{2}", fileName, FileUtils.GetSafeFileName(fileName), aliasId);
                var error = mciSendString(command, null, 0, 0);
                // id changes only when open returns 0, so a failed open leaves id at the earlier
                // alias, which Stop has already closed.
                if (error == 0)
                {
                    id = FileUtils.GetSafeFileName(fileName) + ":" + aliasId;
                    // With looping the command reads "play <id> repeat from 0"; without it, "play
                    // <id> from 0", which plays once from the start.
                    mciSendString(String.Format(@"play {0}{1} from 0", id, loop), null, 0, 0);
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        static public void Stop()
        {
            if (id != null)
            {
                mciSendString(String.Format("stop {0}", id), null, 0, 0);
                mciSendString(String.Format("close {0}", id), null, 0, 0);
            }
        }

        #endregion
        #region Convert Text-To-Sound Files

        /// <summary>
        /// The default rate is 1.5 × 48000 = 72000 samples per second, written as 16-bit mono audio
        /// to the stream.
        /// </summary>
        public static void CreateAudio(string text, string fileName, int rate = (int)(1.5 * 48000))
        {
            try
            {
                System.Speech.AudioFormat.SpeechAudioFormatInfo formatinfo = new System.Speech.AudioFormat.SpeechAudioFormatInfo(rate,
                       System.Speech.AudioFormat.AudioBitsPerSample.Sixteen,
                       System.Speech.AudioFormat.AudioChannel.Mono);

                FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
                System.Speech.Synthesis.SpeechSynthesizer speechsynt = new System.Speech.Synthesis.SpeechSynthesizer();
                //Change according installed voices on machine
                speechsynt.SelectVoice("Microsoft Hazel Desktop");
                speechsynt.SetOutputToAudioStream(fileStream, formatinfo);
                // Speak blocks until the whole text has been synthesized into the file stream, so
                // the stream can be closed straight after.
                speechsynt.Speak(text);
                fileStream.Close();

            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex, new System.Collections.Generic.KeyValuePair<string, object>("Text", text));
                return;
            }
        }
        #endregion
    }
}
