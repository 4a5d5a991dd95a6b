/*
 * Tests template storage through EntityQueries against a real SQLite database. The constructor
 * points the static Database.Folder at a new uniquely named temporary folder before any query
 * runs. The first query creates the database file there, and Dispose deletes the folder and
 * everything in it. Because Database.Folder is static, the Collection keeps these tests from
 * running in parallel.
 */
using System;
using System.IO;
using System.Linq;
using DRWPF.Templates;
using FenvaRo.Data;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The template database through EntityQueries, on a real SQLite file that each test makes
    /// anew in a temporary folder.
    /// </summary>
    [Collection("database")]
    public class TemplateDatabaseTests : IDisposable
    {
        /// <summary>
        /// The ID of the one template a new database already holds.
        /// </summary>
        const long BuiltIn = 1;
        /// <summary>
        /// Two authors that differ on every run; searches and name lookups are filtered by author.
        /// </summary>
        static readonly Guid me = Guid.NewGuid(), other = Guid.NewGuid();
        /// <summary>
        /// Distinct one-byte arrays, so images returned in the wrong slot fail the equality check.
        /// </summary>
        static readonly byte[] icon = { 1 }, first = { 2 }, even = { 3 }, odd = { 4 };
        /// <summary>
        /// A unique folder per test instance; the "N" format is the GUID's hex digits without
        /// hyphens.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "FenvaRoDb" + Guid.NewGuid().ToString("N"));

        public TemplateDatabaseTests()
        {
            Database.Folder = folder;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        static long Tag(string name)
        {
            // Looks up a tag's ID by name among all tags, automated ones included. Single throws
            // if the name is missing or appears twice.
            return EntityQueries.GetTags(true).Single(a => a.HumanReadableName == name).ID;
        }

        static long Save(string name, Guid author, params string[] tags)
        {
            // Stores the XML "<name/>", so Save("Mine") stores "<Mine/>". Tag names are turned
            // into IDs, and the previews are passed in first, even, odd order.
            return EntityQueries.SaveOrUpdateTemplate_DB("<" + name + "/>", tags.Select(Tag).ToArray(), name, icon, new[] { first, even, odd }, true, author);
        }

        [Fact]
        public void NewDatabase_HoldsTheTagsTheCodeNames_AndABuiltInTemplate()
        {
            string[] autoTags = { "Diff First Page", "Title Page", "Diff Even/Odd Pages", "All Pages Identical", "Landscape", "Portrait", "Wide", "Tall",
                "A4", "Letter", "Very Small Notes", "Small Notes", "Medium-Sized Notes", "Large Notes", "Very Large Notes" };
            // Except leaves nothing, so every listed automated tag exists; other tags may exist
            // too.
            Assert.Empty(autoTags.Except(EntityQueries.GetTags(true).Select(a => a.HumanReadableName)));
            Assert.True(File.Exists(Path.Combine(folder, "db")));
            // GetTags(false) leaves out automated tags but still returns a tag of family 1.
            Assert.Contains(EntityQueries.GetTags(false), a => a.Family == 1);
            Assert.DoesNotContain(EntityQueries.GetTags(false), a => a.Automated);

            // The built-in template, whose author is Guid.Empty, appears only when the flag asks
            // for all authors.
            Assert.Equal(new[] { BuiltIn }, EntityQueries.SearchForTemplates(null, null, true, me));
            Assert.Empty(EntityQueries.SearchForTemplates(null, null, false, me));
            Template_DB builtIn = EntityQueries.GetTemplates_DB(new[] { BuiltIn }).Single();
            Assert.False(builtIn.Deleteable);
            Assert.Equal(Guid.Empty, builtIn.AuthorID);
            Assert.Contains("<Name>Plain A4</Name>", EntityQueries.GetTemplateXML(BuiltIn));
        }

        [Fact]
        public void Search_ByText_ByTag_AndBoth_OwnOrAll()
        {
            long blues = Save("Blues Sheet", me, "Landscape");
            long hymn = Save("Hymn Sheet", me, "Portrait");
            long theirs = Save("Their Sheet", other, "Landscape");

            // Text matching ignores case. The false flag keeps only this author's templates, so
            // "theirs" is left out.
            Assert.Equal(new[] { blues, hymn }, EntityQueries.SearchForTemplates("sheet", null, false, me));
            Assert.Equal(new[] { blues, hymn, theirs }, EntityQueries.SearchForTemplates("SHEET", null, true, me));
            Assert.Equal(new[] { blues, theirs }, EntityQueries.SearchForTemplates(null, new[] { Tag("Landscape") }, true, me));
            // Several tags match templates holding any of them; the built-in holds one of the two.
            Assert.Equal(new[] { hymn, BuiltIn }, EntityQueries.SearchForTemplates(null, new[] { Tag("Portrait"), Tag("Wide") }, true, me));
            // Text and tags together must both match.
            Assert.Equal(new[] { hymn }, EntityQueries.SearchForTemplates("hymn", new[] { Tag("Portrait") }, true, me));
            Assert.Empty(EntityQueries.SearchForTemplates("blues", new[] { Tag("Portrait") }, true, me));
        }

        [Fact]
        public void SaveThenGet_GivesBackXmlTagsAndImages_AndTheSameNameIsOverwrittenPerAuthor()
        {
            long ID = Save("Mine", me, "Formal", "A4");
            Template_DB saved = EntityQueries.GetTemplates_DB(new[] { ID }).Single();
            Assert.Equal("<Mine/>", saved.XML);
            Assert.Equal(me, saved.AuthorID);
            // The arrays are compared by content, in icon, first, even, odd order.
            Assert.Equal(new[] { icon, first, even, odd }, new[] { saved.Icon, saved.PreviewFirstPage, saved.PreviewEvenPages, saved.PreviewOddPages });
            Assert.Equal(new[] { "Formal", "A4" }, EntityQueries.GetTagsOfTemplate(ID).Select(a => a.HumanReadableName));
            Assert.Equal(ID, EntityQueries.GetTemplateOfSameName("Mine", me).ID);
            // Lookup by name is per author.
            Assert.Null(EntityQueries.GetTemplateOfSameName("Mine", other));

            // Saving an existing name for the same author updates that record, keeping its ID and
            // replacing its tags.
            Assert.Equal(ID, Save("Mine", me, "Informal"));
            Assert.Equal(new[] { "Informal" }, EntityQueries.GetTemplateByTags(new[] { ID }).Select(a => EntityQueries.GetTags(true).Single(t => t.ID == a.TagID).HumanReadableName));
            // Another author saving the same name gets a new record, so two templates named "Mine"
            // exist.
            Assert.NotEqual(ID, Save("Mine", other));
            Assert.Equal(2, EntityQueries.SearchForTemplates("Mine", null, true, me).Length);
        }

        [Fact]
        public void Delete_RefusesABuiltInTemplate_AndRemovesAnOwnOneWithItsTags()
        {
            // Deleting the built-in is refused, and both its XML and its tags remain.
            Assert.False(EntityQueries.DeleteTemplate(BuiltIn));
            Assert.NotNull(EntityQueries.GetTemplateXML(BuiltIn));
            Assert.NotEmpty(EntityQueries.GetTemplateByTags(new[] { BuiltIn }));

            long ID = Save("Mine", me, "Formal");
            Assert.True(EntityQueries.DeleteTemplate(ID));
            Assert.Null(EntityQueries.GetTemplateXML(ID));
            Assert.Empty(EntityQueries.GetTemplateByTags(new[] { ID }));
            // A second delete of the same ID finds nothing and returns false.
            Assert.False(EntityQueries.DeleteTemplate(ID));
        }

        [Fact]
        public void TemplateFile_ForImportIsRead_AndOneWithBadXmlThrows()
        {
            string file = Path.Combine(folder, "t.xml");
            // No query has run yet, so the folder may not exist until it is created here.
            Directory.CreateDirectory(folder);
            // The XML uses the DataContract namespaces. The template's own XML is written escaped
            // as text.
            File.WriteAllText(file, "<ExportedTemplate xmlns=\"http://schemas.datacontract.org/2004/07/DRWPF.Templates\"><AuthorID>" + other + "</AuthorID>"
                + "<ForcesOverwriteUponImport>true</ForcesOverwriteUponImport><ReadOnly>true</ReadOnly><Tags xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\">"
                + "<a:string>Formal</a:string></Tags><XML>&lt;Template/&gt;</XML></ExportedTemplate>");
            ExportedTemplate read = ExportedTemplate.Deserialise(file);
            Assert.Equal("<Template/>", read.XML);
            Assert.Equal(other, read.AuthorID);
            Assert.True(read.ReadOnly && read.ForcesOverwriteUponImport);
            Assert.Equal(new[] { "Formal" }, read.GetTags());

            // Truncated XML; ThrowsAny accepts any exception type.
            File.WriteAllText(file, "<ExportedTemplate><XML>");
            Assert.ThrowsAny<Exception>(() => ExportedTemplate.Deserialise(file));
        }
    }
}
