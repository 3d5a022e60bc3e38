/*
 * xUnit tests for Network's check worker and Interface.Log. Each test runs in a fresh temporary
 * folder that is made the current directory, because the code under test uses relative paths.
 * Private static fields of Network are read and set through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BasePatcher.Components;
using Xunit;

namespace BasePatcher.Tests
{
    public class PatcherTests : IDisposable
    {
        readonly string gameFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string previousFolder = Directory.GetCurrentDirectory();

        public PatcherTests()
        {
            Directory.CreateDirectory(gameFolder);
            Directory.SetCurrentDirectory(gameFolder);
            // NewFiles is static and shared, so it is emptied to keep files queued by an earlier
            // test out of the assertions.
            Queued().Clear();
        }

        public void Dispose()
        {
            // The old directory is restored first so the temporary folder is no longer the working
            // directory when it is deleted.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(gameFolder, true);
        }

        static object Field(string name) =>
            typeof(Network).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        static List<Newfile> Queued() => (List<Newfile>)Field("NewFiles");

        // The state that Network.Check() sets before it runs the worker.
        // Returns the lines that the worker reports as up to date.
        static List<string[]> CheckList(params string[] list)
        {
            typeof(Network).GetField("list", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, list);
            var worker = (System.ComponentModel.BackgroundWorker)Field("CheckWorker");
            // ReportProgress throws InvalidOperationException unless this is true.
            worker.WorkerReportsProgress = true;
            var reported = new List<string[]>();
            System.ComponentModel.ProgressChangedEventHandler collect = (s, e) => reported.Add((string[])e.UserState);
            worker.ProgressChanged += collect;
            // Called directly with null sender and arguments, so the check runs on the test thread
            // instead of in the background.
            Network.CheckWorker_DoWork(null, null);
            // The worker is static, so the handler is removed to keep it from collecting reports
            // in later calls.
            worker.ProgressChanged -= collect;
            return reported;
        }

        [Fact]
        public void CheckQueuesOnlyFilesThatAreMissingOrChanged()
        {
            Directory.CreateDirectory("data");
            File.WriteAllText("good.txt", "up to date");
            File.WriteAllText("data/size.txt", "short");
            File.WriteAllText("crc.txt", "same size");
            string good = Network.GetFileHash("good.txt");
            Assert.Matches("^[0-9a-f]{8}$", good);

            // Each line is "name hash size". good.txt matches both hash and its 10 bytes; size.txt
            // has the right hash but 5 bytes, not 6; crc.txt has the right 9 bytes but another
            // hash. The test expects the path outside the folder to be neither queued nor
            // reported.
            var reported = CheckList(
                "good.txt " + good + " 10",
                "data/size.txt " + Network.GetFileHash("data/size.txt") + " 6",
                "crc.txt 00000000 9",
                "missing.txt 12345678 42",
                "../outside.txt 12345678 7");

            Assert.Equal(new[] { "data/size.txt 6", "crc.txt 9", "missing.txt 42" },
                Queued().Select(f => f.Name + " " + f.Size));
            // Only good.txt is reported as current, and a report's first element is the file name.
            Assert.Equal("good.txt", Assert.Single(reported)[0]);
        }

        [Fact]
        public void LogAppendsOnlyWhenEnabled()
        {
            Interface.enablelog = false;
            Interface.Log("off");
            // With logging off, not even an empty file is created.
            Assert.False(File.Exists(Interface.logname));

            Interface.enablelog = true;
            Interface.Log("first");
            Interface.Log("second");
            // Each call appends one line, in call order.
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(Interface.logname));
        }
    }
}
