/*
 * Checks how ServerConfigure reads appSettings and announces changes, what IServerPool.GetFileKey
 * returns, and where CoreMesLogger writes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Xunit;

namespace Core.Mes.ServerFrameWork.Tests
{
    public class MiscTests
    {
        [Fact]
        public void SettingsAreReadFromTheConfigFileAndFloored()
        {
            // Writes the settings into the test host's own exe config and builds ServerConfigure
            // from it. The file is deleted in finally, even if the constructor throws.
            Configuration file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            file.AppSettings.Settings.Add("ServerPort", "9100");
            file.AppSettings.Settings.Add("Debug", "TRUE");
            file.AppSettings.Settings.Add("MethodTime", "10");
            file.AppSettings.Settings.Add("CompressThreshold", "500");
            file.AppSettings.Settings.Add("MemoryMaxSize", "abc");
            file.AppSettings.Settings.Add("PriorityFactor", "abc");
            file.Save();
            ServerConfigure conf;
            try { conf = new ServerConfigure(); }
            finally { File.Delete(file.FilePath); }
            Assert.Equal(file.FilePath, conf.ConfigFilePath);
            Assert.Equal("9100", conf.ServerPort);
            // Expected values: "TRUE" lowercased to "true", MethodTime 10 raised to 30,
            // CompressThreshold 500 kept, and the unparsable "abc" giving 1000 for MemoryMaxSize
            // and 1.0 for PriorityFactor.
            Assert.Equal("true", conf.Debug);
            Assert.Equal(30, conf.MethodTime);
            Assert.Equal(500, conf.CompressThreshold);
            Assert.Equal(1000, conf.MemoryMaxSize);
            Assert.Equal(1.0, conf.PriorityFactor);

            List<string> changes = new List<string>();
            conf.OnMasterServerChanged = changes.Add;
            // Setting "A" twice notifies only once, because the handler is expected to fire only
            // when the value changes; changes therefore ends as A, B.
            conf.MasterServer = "A";
            conf.MasterServer = "A";
            conf.MasterServer = "B";
            Assert.Equal(new[] { "A", "B" }, changes);
        }

        [Fact]
        public void FileKeysAreMd5LowerAndSha256Upper()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            string md5, sha256;
            new IServerPool().GetFileKey(path, out md5, out sha256);
            File.Delete(path);
            // These are the well-known MD5 and SHA-256 digests of "abc", written in lower-case and
            // upper-case hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5);
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", sha256);

            // The file was deleted above, so both keys are expected to be empty strings rather
            // than an exception.
            new IServerPool().GetFileKey(path, out md5, out sha256);
            Assert.Equal("", md5 + sha256);
        }

        [Fact]
        public void LoggerWritesWhereTheShippedConfigSendsIt()
        {
            string marker = Guid.NewGuid().ToString();
            CoreMesLogger.log(typeof(MiscTests)).Info(marker);
            // FileShare.ReadWrite lets the log be read while the logger still holds it open for
            // writing.
            using (StreamReader log = new StreamReader(new FileStream("log/Server.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(marker, log.ReadToEnd());
        }
    }
}
