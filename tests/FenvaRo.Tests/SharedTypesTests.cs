/*
 * Checks small shared types on their own, without a session. It covers location equality by undo
 * level, PointInt's text form, the two change events of ObservableCollection2, the product version
 * against the assembly's file version, and the circular buffer's discard callback.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The small shared types the undo engine, the template files and the collections rest on.
    /// </summary>
    public class SharedTypesTests
    {
        [Fact]
        public void LocationDoc_Doc_ComparesDownToTheGivenLevel()
        {
            // LocationDoc_Doc is copied on assignment, as the Equals results prove, so each
            // variable differs from the one before in one more field, from the bar up to the
            // section.
            var bar = new LocationDoc_Doc { SectionIndex = 1, MusicianNumber = 2, VoiceIndex = 3, BarNumber = 4 };
            var otherBar = bar; otherBar.BarNumber = 5;
            var otherVoice = otherBar; otherVoice.VoiceIndex = 0;
            var otherMuso = otherVoice; otherMuso.MusicianNumber = 0;
            var otherSection = otherMuso; otherSection.SectionIndex = 0;

            // Equals at a level compares only the fields from the section down to that level: a
            // different bar still matches at Voice, and anything matches at Document. Plain Equals
            // compares every field, and Distinct relies on it to keep two of the three.
            Assert.True(bar.Equals(bar, UndoLevel.Bar));
            Assert.False(bar.Equals(otherBar, UndoLevel.Bar));
            Assert.True(bar.Equals(otherBar, UndoLevel.Voice));
            Assert.False(bar.Equals(otherVoice, UndoLevel.Voice));
            Assert.True(bar.Equals(otherVoice, UndoLevel.Musician));
            Assert.False(bar.Equals(otherMuso, UndoLevel.Musician));
            Assert.True(bar.Equals(otherMuso, UndoLevel.Section));
            Assert.False(bar.Equals(otherSection, UndoLevel.Section));
            Assert.True(bar.Equals(otherSection, UndoLevel.Document));
            Assert.False(bar.Equals(otherBar));
            Assert.Equal(2, new[] { bar, bar, otherBar }.Distinct().Count());
        }

        [Fact]
        public void PointInt_TextRoundTrips()
        {
            // The text form must round-trip both a negative and a multi-digit coordinate.
            PointInt p = PointInt.FromString(new PointInt(-12, 340).ToString());
            Assert.Equal(-12, p.X);
            Assert.Equal(340, p.Y);
        }

        [Fact]
        public void ObservableCollection2_SuppressedEventsSkipOnlyTheSuppressable()
        {
            var c = new ObservableCollection2<string>();
            var always = new List<string>();
            var suppressable = new List<string>();
            // The expected strings show that both item lists are present on every event, empty
            // where unused, and that Clear reports Reset carrying the removed items.
            c.CollectionChanged2 += (s, e) => always.Add(e.Action + ":" + string.Join(",", e.NewItems) + "/" + string.Join(",", e.OldItems));
            c.CollectionChanged_Suppressable += (s, e) => suppressable.Add(e.Action.ToString());

            // Suppression silences only CollectionChanged_Suppressable, so "a" shows in one log
            // and not the other.
            c.SuppressEvents(true);
            c.Add("a");
            c.SuppressEvents(false);
            c.AddRange(new[] { "b" });
            c.Clear();

            Assert.Equal(new[] { "Add:a/", "Add:b/", "Reset:/a,b" }, always);
            Assert.Equal(new[] { "Add", "Reset" }, suppressable);
        }

        [Fact]
        public void ProductVersion_IsTheProgramFilesVersion_AndLite()
        {
            // Constants.ProductVersion must print exactly as the product version in the assembly's
            // file version resource, and this build must be the lite one.
            string fileVersion = FileVersionInfo.GetVersionInfo(typeof(Constants).Assembly.Location).ProductVersion;
            Assert.Equal(fileVersion, Constants.ProductVersion.ToString());
            Assert.True(Constants.ProductVersion.IsLite);
        }

        [Fact]
        public void CircularBuffer_DropsTheOldestWhenFull_AndPopsTheNewest()
        {
            var discarded = new List<int>();
            // With a capacity of 2, the third Enqueue pushes 1 out through the callback. Pop then
            // takes the newest, 3, leaving 2 to Peek.
            var b = new CircularBuffer<int>(2, discarded.Add);
            b.Enqueue(1);
            b.Enqueue(2);
            b.Enqueue(3);

            Assert.Equal(new[] { 1 }, discarded);
            Assert.Equal(2, b.Length);
            Assert.Equal(3, b.Pop());
            Assert.Equal(2, b.Peek());

            // After 4 is added the buffer holds 2 and 4. Clear hands both to the callback newest
            // first, giving 1, 4, 2.
            b.Enqueue(4);
            b.Clear();
            Assert.Equal(new[] { 1, 4, 2 }, discarded);
            Assert.Equal(0, b.Length);
        }
    }
}
