/*
 * Checks that ProcessFile.Load reads the port from a JSON file, including while another handle
 * holds the file open for writing. It also checks that Port stays 0 when the text is unreadable.
 */
using System.IO;
using Xunit;

namespace DiagnosticTool.Tests
{
    public class ProcessFileTests
    {
        private const string ProcessJson = "{\"timestamp\":\"1\",\"port\":8123,\"time\":\"t\",\"user.name\":\"agent\",\"user.dir\":\"C:\\\\ITE\"}";

        /// <summary>
        /// Writes the text to a fresh temp file, loads it and deletes the file, so each call stands
        /// on its own.
        /// </summary>
        private static ProcessFile Load(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            var process = new ProcessFile();
            process.Load(path);
            File.Delete(path);
            return process;
        }

        [Fact]
        public void LoadReadsThePort()
        {
            var process = Load(ProcessJson);

            Assert.Equal(8123, process.Port);
        }

        [Fact]
        public void LoadReadsThePortWhileTheServiceHoldsTheFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, ProcessJson);
            var process = new ProcessFile();
            // This handle has write access and shares only reading, so Load passes only if it
            // opens the file with a share mode that allows writers.
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                process.Load(path);
            }
            File.Delete(path);

            Assert.Equal(8123, process.Port);
        }

        [Fact]
        public void LoadLeavesPortZeroWhenUnreadable()
        {
            // Neither bad JSON nor a missing port may throw; both leave the default 0.
            Assert.Equal(0, Load("not json").Port);
            Assert.Equal(0, Load("{\"timestamp\":\"1\"}").Port);
        }
    }
}
