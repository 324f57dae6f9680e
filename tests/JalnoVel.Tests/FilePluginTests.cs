using System.Collections.Generic;
using System.IO;
using JalnoVel.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreTasks = JalnoVel.Core.Tasks;

namespace JalnoVelTests
{
    /// <summary>
    /// The file-reading publisher plug-ins and file-writing subscriber plug-ins, called through
    /// their interfaces as the Listener and Subscriber services call them.
    /// </summary>
    public class FilePluginTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder. The
        /// file-count checks below rely on this.
        /// </summary>
        private readonly string folder = Db.TempFolder();

        private static string Props(object config) => JsonConvert.SerializeObject(config);

        [Fact]
        public void FlatFileReaderParsesHeadersRowsAndFootersAndFlatFileWriterWritesThemBack()
        {
            string input = Path.Combine(folder, "in.txt"), output = Path.Combine(folder, "out.txt");
            // Lines starting with the identifiers become headers and footers. The rest split on
            // commas, so "c,d" gives Cells ["c","d"].
            File.WriteAllText(input, "HDR 1\na,b\nc,d\nTRL 2");
            IPublisherTask reader = new CoreTasks.Publisher.FlatFileReader();
            var messages = reader.Run(Props(new { FileName = input, HeaderIdentifier = new[] { "HDR" }, FooterIdentifier = new[] { "TRL" } }));

            Assert.Equal(TaskStatus.Success, messages[0].Status);
            var body = JObject.Parse(messages[0].MessageBodyJson);
            Assert.Equal("HDR 1", (string)body["Headers"][0]);
            Assert.Equal("d", (string)body["Rows"][1]["Cells"][1]);
            // The reader deletes the file it has read.
            Assert.False(File.Exists(input));

            ISubscriberTask writer = new CoreTasks.Subscriber.FlatFileWriter();
            writer.Run(messages[0], Props(new { FileName = output, FieldDelimiter = "|" }));
            // The writer puts the delimiter after every cell, the last included. Headers and
            // footers are written as they are, and every line ends with "\n".
            Assert.Equal("HDR 1\na|b|\nc|d|\nTRL 2\n", File.ReadAllText(output));
        }

        [Fact]
        public void MultiFlatFileReaderGivesOneMessagePerMatchingFileAndDeletesIt()
        {
            File.WriteAllText(Path.Combine(folder, "1.csv"), "x;y");
            File.WriteAllText(Path.Combine(folder, "2.csv"), "z");
            File.WriteAllText(Path.Combine(folder, "skip.txt"), "no");
            IPublisherTask reader = new CoreTasks.Publisher.MultiFlatFileReader();
            var messages = reader.Run(Props(new { FolderName = folder, Pattern = "*.csv", RecordDelimiter = new[] { "\n" }, FieldDelimiter = new[] { ";" } }));

            Assert.Equal(2, messages.Count);
            Assert.All(messages, m => Assert.Equal(TaskStatus.Success, m.Status));
            Assert.Contains(messages, m => m.MessageBodyJson.Contains("[\"x\",\"y\"]"));
            // Only files matching the pattern are read and deleted; skip.txt is left.
            Assert.Equal(new[] { Path.Combine(folder, "skip.txt") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void JsonReaderPassesTheFileOnAndJsonWriterWritesTheBody()
        {
            string input = Path.Combine(folder, "in.json"), output = Path.Combine(folder, "out.json");
            File.WriteAllText(input, "{\"a\":1}");
            IPublisherTask reader = new CoreTasks.Publisher.JsonReader();
            var message = reader.Run(Props(new { FileName = input }))[0];

            Assert.Equal(TaskStatus.Success, message.Status);
            Assert.False(File.Exists(input));
            ISubscriberTask writer = new CoreTasks.Subscriber.JsonWriter();
            writer.Run(message, Props(new { FileName = output }));
            Assert.Equal("{\"a\":1}", File.ReadAllText(output));
        }

        [Fact]
        public void JsonMultiFileReaderReadsEveryJsonFile()
        {
            File.WriteAllText(Path.Combine(folder, "1.json"), "{\"n\":1}");
            File.WriteAllText(Path.Combine(folder, "2.json"), "{\"n\":2}");
            IPublisherTask reader = new CoreTasks.Publisher.JsonMultiFileReader();
            var messages = reader.Run(Props(new { DirectoryName = folder }));

            // The order of files is not fixed, so the bodies are compared as a sorted set.
            Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}" }, new SortedSet<string>(messages.ConvertAll(m => m.MessageBodyJson)));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void XmlReadersConvertToJsonAndXmlWriterConvertsBack()
        {
            // The output goes elsewhere so that the multi-file reader below finds only a.xml.
            // in.xml is deleted by its reader.
            string input = Path.Combine(folder, "in.xml"), output = Path.Combine(Db.TempFolder(), "out.xml");
            // A declaration gives the same body as a file without one.
            File.WriteAllText(input, "<?xml version=\"1.0\"?><order><id>7</id></order>");
            IPublisherTask reader = new CoreTasks.Publisher.XmlReader();
            var message = reader.Run(Props(new { FileName = input }))[0];
            // Element text becomes a JSON string: "7", not 7.
            Assert.Equal("{\"order\":{\"id\":\"7\"}}", message.MessageBodyJson);

            ISubscriberTask writer = new CoreTasks.Subscriber.XmlWriter();
            writer.Run(message, Props(new { FileName = output, RootElementName = "doc" }));
            // RootElementName wraps the body's own root element.
            Assert.Equal("<doc><order><id>7</id></order></doc>", File.ReadAllText(output));

            File.WriteAllText(Path.Combine(folder, "a.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><a>1</a>");
            IPublisherTask multiReader = new CoreTasks.Publisher.XmlMultiFileReader();
            var messages = multiReader.Run(Props(new { DirectoryName = folder }));
            Assert.Single(messages);
            Assert.Equal("{\"a\":\"1\"}", messages[0].MessageBodyJson);
        }

        [Fact]
        public void FileTasksReportOrThrowTheirErrors()
        {
            IPublisherTask reader = new CoreTasks.Publisher.JsonReader();
            // Publisher tasks report errors as a Failure message with an ErrorMessage instead of
            // throwing. This covers null properties and a missing file.
            Assert.Equal(TaskStatus.Failure, reader.Run(null)[0].Status);
            var missing = reader.Run(Props(new { FileName = Path.Combine(folder, "none.json") }))[0];
            Assert.Equal(TaskStatus.Failure, missing.Status);
            Assert.NotNull(missing.ErrorMessage);

            IPublisherTask xmlReader = new CoreTasks.Publisher.XmlMultiFileReader();
            File.WriteAllText(Path.Combine(folder, "bad.xml"), "<a>");
            Assert.Equal(TaskStatus.Failure, xmlReader.Run(Props(new { DirectoryName = folder }))[0].Status);
            // An unreadable file is reported and left in place.
            Assert.True(File.Exists(Path.Combine(folder, "bad.xml")));

            ISubscriberTask writer = new CoreTasks.Subscriber.XmlWriter();
            // Subscriber tasks throw instead. The XmlWriter's error names the missing FileName.
            var error = Assert.ThrowsAny<System.Exception>(() => writer.Run(new TaskMessage { MessageBodyJson = "{}" }, "{}"));
            Assert.Contains("FileName", error.Message);
            ISubscriberTask flatWriter = new CoreTasks.Subscriber.FlatFileWriter();
            Assert.ThrowsAny<System.Exception>(() => flatWriter.Run(new TaskMessage { MessageBodyJson = "{}" }, null));
        }
    }
}
