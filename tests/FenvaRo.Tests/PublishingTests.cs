using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DRWPF.ControlLibrary;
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
    /// Mono lacks, so publishing is followed here up to the template lookup; an import stops at
    /// its progress report (Mono's Dispatcher has no Invoke(Action)), so its store is run here as
    /// the import calls it.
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
   
        [Fact]
        public void PlainA4_IsDrawnOnAnA4Page()
        {
            // The Drawer draws a page CanvasSize/6 device-independent units (1/96 inch) large.
            var page = TemplateCode.GenerateTemplate(EntityQueries.GetTemplateXML(1)).Pages.Single().Value;
            Assert.Equal(210 / 25.4 * 96, page.CanvasSize.Width / 6d, 1d);
            Assert.Equal(297 / 25.4 * 96, page.CanvasSize.Height / 6d, 1d);
        }

        [Fact]
        public void PlainA4_IsSeededWithTheTagsAnImportGivesIt()
        {
            var plain = TemplateCode.GenerateTemplate(EntityQueries.GetTemplateXML(1));
            var tags = (long[])bridge.GetType().GetMethod("ProcessTags", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bridge, new object[] { new long[0], plain });
            Assert.Equal(EntityQueries.GetTagsOfTemplate(1).Select(a => a.ID).OrderBy(a => a), tags.OrderBy(a => a));
        }

        [Fact]
        public void TemplateWithALabelWithoutDefaultText_IsLegal()
        {
            // Plain A4 with one label whose default text was saved as null, checked as an import checks it.
            string label = "<Items><TemplateItem><DefTxt i:nil=\"true\" /><Font xmlns:d5p1=\"http://schemas.datacontract.org/2004/07/DRWPF.SydeRio\"><d5p1:Fam>Times New Roman</d5p1:Fam>"
                + "<d5p1:I>false</d5p1:I><d5p1:Size>40</d5p1:Size><d5p1:U>false</d5p1:U><d5p1:Weight>1</d5p1:Weight></Font><Key>Composer</Key><TopCentre>2000,100</TopCentre></TemplateItem></Items>";
            TemplateSubmitMessage message = TemplateSubmitMessage.success;
            Assert.True(TemplateCode.CheckTemplateXMLLegal(EntityQueries.GetTemplateXML(1).Replace("<Items />", label), ref message, out Template read));
            Assert.Null(read.Pages.Single().Value.LabelItems.Single().Text);
        }

        [Fact]
        public void ImportedTemplate_WithFewerPreviewsThanPageKinds_IsStored()
        {
            byte[] icon = { 1 }, preview = { 2 };
            Assert.Equal(TemplateSubmitMessage.SubmittedOK, EntityQueries.SaveOrUpdateTemplate("<T/>", new long[0], TemplateSubmitMessage.SubmittedOK, "T", icon, new[] { preview }, true, Guid.NewGuid()));
            Template_DB saved = EntityQueries.GetTemplates_DB(EntityQueries.SearchForTemplates("T", null, true, Guid.Empty)).Single(a => a.TemplateName == "T");
            Assert.Equal(new[] { icon, preview, preview, preview }, new[] { saved.Icon, saved.PreviewFirstPage, saved.PreviewEvenPages, saved.PreviewOddPages });
        }

        [Fact]
        public void TemplatePreviewMusic_IsWrittenAsAProjectOfTwelveBarsForFluteAndCello()
        {
            Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            var music = (byte[])typeof(EntityQueries).Assembly.GetType("Publisher.GeneratePreview.Resource1")
                .GetProperty("TemplatePreviewMusic", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string failed;
            Section read = IOManager.OpenProject_FromFile(Session.SessionCurrent, music, null, null, out failed).Sections[0];
            Assert.Equal(new[] { "Flute", "Cello" }, read.Music.Select(a => a.Name));
            Assert.All(read.Music, a => Assert.Equal(12, a.Music[0].Bars.Count));
        }

        /// <summary>
        /// An import runs to its progress report (Mono stops it there), then its icon and previews are
        /// rendered on two threads at once as SubmitTemplate starts them: only the caller builds in the
        /// editor's session, and the session's safe actions end.
        /// </summary>
        [Fact]
        public void ImportRenders_OnTwoThreads_LeaveTheEditorsSessionToTheCaller()
        {
            Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            bridge.GetType().Assembly.GetType("Publisher.GeneratePreview.Resource1").GetField("templatePreviewMusic", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            SafeActionHelper sah = Session.SessionCurrent.SafeActionHelper_Global;
            var builders = new System.Collections.Concurrent.ConcurrentBag<Thread>();
            EventHandler started = (s, e) => builders.Add(Thread.CurrentThread);
            sah.SafeActionsStarted += started;
            string xml = EntityQueries.GetTemplateXML(1);
            Action<double> prog = p => { };
            Assert.ThrowsAny<Exception>(() => bridge.GetType().GetMethod("SubmitTemplate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bridge, new object[] { false, xml, new long[0], true, true, Guid.Empty, prog }));
            object[][] args = { new object[] { xml, prog, null }, new object[] { false, xml, null, prog } };
            Task[] renders = new[] { "SubmitTemplate_MakeIcon", "SubmitTemplate_MakePreview" }.Select((m, i) => Task.Run(() => { try { Score.Internal(bridge.GetType(), m, args[i]); } catch { } })).ToArray();
            Task.WaitAll(renders);
            sah.SafeActionsStarted -= started;
            Assert.All(builders, t => Assert.Same(Thread.CurrentThread, t));
            Assert.False(sah.SafeActionInProgress);
            Assert.False(UndoHelper.Undo_RecordingATM || UndoHelper.UndoOperationsAvailable);
        }

        /// <summary>
        /// The first stave's bars as page.row, laid out as File > Publish lays out the editor's
        /// document on Plain A4 (PubBridge.Publish: the project file published in a session of its
        /// own); under Mono the publish stops at drawing, after the rows are made.
        /// </summary>
        static string[] PublishedRows()
        {
            var file = new MemoryStream();
            Serialisation.WriteProjectFile(Session.SessionCurrent.Serialiser.SModel, Session.SessionCurrent.Doc, file);
            using (var pub = new Publisher.Publisher(EntityQueries.GetTemplateXML(1), null, null))
            {
                pub.Publish(file.ToArray(), Publisher.FileFormat.XPS, out _, out _);
                var laidOut = (Document_Silverlight)typeof(Publisher.Publisher).GetField("docPublish", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pub);
                return Score.Bars(laidOut).Select(a => a.PageNo + "." + a.RowNo).ToArray();
            }
        }

        [Fact]
        public void DoNotDropLine_KeepsItsBarOnARowWithTheNext_UntilEditDeleteTakesIt()
        {
            var doc = Score.New(40, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            string[] before = PublishedRows();
            // Plain A4 gives rows of 6 bars here, so bar 6 ends the first row.
            Assert.Equal(new[] { 6, 6, 6, 6, 6, 6, 4 }, before.GroupBy(a => a).Select(a => a.Count()));

            // Insert > Marks > Do Not Drop Line, the end of bar 6 picked.
            var mc = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainControl));
            Score.Picked(() => typeof(MainControl).GetMethod("AddStandaloneMark_BeatPicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(mc, new object[] { MarkType.DoNotDropLine, Tuple.Create(Score.Bars(doc)[5].VR, 5f), new NullableOrDefault<int>(true) }));
            string[] joined = PublishedRows();
            Assert.Equal(joined[5], joined[6]);

            // Edit > Delete of the mark, selected in both staves; undo brings it back.
            NoteEntryTests.EditDelete(new[] { 0, 1 }.SelectMany(s => Score.Bars(doc, s)[5].MyMarks.Marks.Where(a => a.Marktype == MarkType.DoNotDropLine)).Select(a => a.VR));
            Assert.Equal(before, PublishedRows());
            UndoHelper.Undo();
            Assert.Equal(joined, PublishedRows());
        }
    }
}
