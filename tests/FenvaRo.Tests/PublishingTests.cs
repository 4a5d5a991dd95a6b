using System;
using System.IO;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.Templates;
using FenvaRo.Data;
using ST.Web;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The publisher bridge as the start registers it (a PubBridge as the IPublisherBridge), on a
    /// template database in a temporary folder. Laying out and drawing pages needs WPF, which
    /// Mono lacks, so publishing is followed here up to the template lookup.
    /// </summary>
    [Collection("database")]
    public class PublishingTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "FenvaRoPub" + Guid.NewGuid().ToString("N"));
        readonly IPublisherBridge bridge = (IPublisherBridge)Activator.CreateInstance(typeof(EntityQueries).Assembly.GetType("FenvaRo.PubBridge"), true);

        public PublishingTests()
        {
            Database.Folder = folder;
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void PublishingOnAnUnknownTemplate_GivesNoDocument_AndIsDenied()
        {
            TupleMutable<PublishResult, string>[] result;
            Assert.Null(bridge.Publish(new byte[16], 987654, null, out result));
            Assert.Equal(PublishResult.COMMERCIAL_USAGE_DENIED, Assert.Single(result).Item1);
        }

        [Fact]
        public void ImportingAFileThatIsNoTemplate_Fails()
        {
            string file = Path.Combine(Path.GetTempPath(), "NotATemplate" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "this is not a template file");
            var import = bridge.GetType().GetMethod("ImportTemplate");
            object[] args = { file, true, true, true, null, null };
            var result = (TemplateSubmitMessage)import.Invoke(bridge, args);
            Assert.NotEqual(TemplateSubmitMessage.SubmittedOK, result);
            Assert.Null(args[5]);
            File.Delete(file);
        }
    }
}
