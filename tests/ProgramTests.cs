/*
 * Tests the widget list program end to end by starting its built executable under mono, once per
 * run, and checking both its console output and the widgetlist.xml it writes. Helpers build a
 * temporary folder whose Widget subfolder holds two zips, each containing only a config.xml with a
 * name and a description. The tests cover help text, building the list, rewriting download
 * addresses with -fip, and silent mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace WidgetListCreator.Tests
{
    public class ProgramTests
    {
        const string Banner = "WidgetList creator v0.9 (c) Melredex";

        // Runs the built program as a user does: one mono process per run.
        static string Run(string args)
        {
            // The executable path is wrapped in quotes so a base directory with spaces stays one
            // argument, but args is appended raw, so callers must quote folder paths themselves.
            var start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WidgetListCreator.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit so a full pipe buffer cannot stall
                // the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Any nonzero exit code fails the calling test, help runs included.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        static string NewFolder()
        {
            // A random name under the temp path gives each call a fresh folder, and the folders
            // are not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string WidgetFolder()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Widget"));
            // The zip file names differ from the titles, so the tests can tell which value ends up
            // in which element.
            WriteZip(folder, "clock_v2.zip", "Clock", "Shows the time");
            WriteZip(folder, "weather.zip", "Weather", "Shows the forecast");
            return folder;
        }

        static void WriteZip(string folder, string name, string title, string description)
        {
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(folder, "Widget", name))))
            {
                zip.PutNextEntry(new ZipEntry("config.xml"));
                // The title and description are joined into the XML without escaping, so they must
                // not contain markup characters.
                byte[] config = Encoding.UTF8.GetBytes("<widget><widgetname>" + title
                    + "</widgetname><description>" + description + "</description></widget>");
                zip.Write(config, 0, config.Length);
            }
        }

        static XElement[] Widgets(string folder)
        {
            // Throws if the file lacks an rsp root or a list child.
            return XDocument.Load(Path.Combine(folder, "widgetlist.xml")).Element("rsp").Element("list").Elements().ToArray();
        }

        /// <summary>
        /// An empty command line and -s -h are both expected to show help, so -h takes effect even
        /// with -s.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("-h")]
        [InlineData("-s -h")]
        public void HelpPrintsBannerAndUsage(string args)
        {
            string output = Run(args);

            Assert.StartsWith(Banner, output);
            Assert.Contains("WidgetListCreator.exe [-s] [-h] [-ip ipaddress] [-fip] [path to widgetlist.xml]", output);
            Assert.Contains("\t-fip\tonly the IP-s updated", output);
        }

        [Fact]
        public void CreateReplacesListWithOneEntryPerZip()
        {
            string folder = WidgetFolder();
            // Seeds a stale entry that the run is expected to drop.
            File.WriteAllText(Path.Combine(folder, "widgetlist.xml"),
                "<rsp stat=\"ok\"><list><widget id=\"old\" /></list></rsp>");

            string output = Run("-ip 127.0.0.1 \"" + folder + "\"");

            Assert.StartsWith(Banner, output);
            Assert.Contains("Added clock_v2.zip", output);
            Assert.Contains("Added weather.zip", output);
            Assert.Equal("ok", (string)XDocument.Load(Path.Combine(folder, "widgetlist.xml")).Root.Attribute("stat"));
            // Sorted by id because the program's output order is not asserted.
            XElement[] widgets = Widgets(folder).OrderBy(w => (string)w.Attribute("id")).ToArray();
            Assert.Equal(new[] { "clock", "weather" }, widgets.Select(w => (string)w.Attribute("id")));
            XElement clock = widgets[0];
            Assert.Equal("Clock", (string)clock.Element("title"));
            // The size attribute must equal the zip's length in bytes on disk.
            Assert.Equal(new FileInfo(Path.Combine(folder, "Widget", "clock_v2.zip")).Length,
                (long)clock.Element("compression").Attribute("size"));
            Assert.Equal("zip", (string)clock.Element("compression").Attribute("type"));
            Assert.Equal("Shows the time", (string)clock.Element("description"));
            Assert.Equal("http://127.0.0.1/Widget/clock_v2.zip", (string)clock.Element("download"));
            Assert.Equal("Weather", (string)widgets[1].Element("title"));
            Assert.Equal("http://127.0.0.1/Widget/weather.zip", (string)widgets[1].Element("download"));
        }

        [Fact]
        public void FixIpRewritesEveryDownloadAddress()
        {
            string folder = WidgetFolder();
            Run("-ip 127.0.0.1 \"" + folder + "\"");
            string[] before = Widgets(folder).Select(w => w.ToString()).ToArray();
            Assert.Equal(2, before.Length);

            string output = Run("-fip -ip 127.0.0.2 \"" + folder + "\"");

            Assert.Contains("Updated all IP entry.", output);
            // Apart from the address, each entry must come out unchanged in its string form.
            Assert.Equal(before.Select(w => w.Replace("127.0.0.1", "127.0.0.2")),
                Widgets(folder).Select(w => w.ToString()));

            // This folder has no list file and no Widget folder, yet -fip is still expected to
            // produce a list file with an empty list.
            string empty = NewFolder();
            Run("-fip -ip 127.0.0.2 \"" + empty + "\"");
            Assert.Empty(Widgets(empty));
        }

        [Fact]
        public void SilentCreateAndFixIpPrintNothing()
        {
            string folder = WidgetFolder();

            // With -s, even the banner must be suppressed.
            Assert.Equal("", Run("-s -ip 127.0.0.1 \"" + folder + "\""));
            Assert.Equal(2, Widgets(folder).Length);
            Assert.Equal("", Run("-s -fip -ip 127.0.0.2 \"" + folder + "\""));
            Assert.All(Widgets(folder), w => Assert.StartsWith("http://127.0.0.2/", (string)w.Element("download")));
        }
    }
}
