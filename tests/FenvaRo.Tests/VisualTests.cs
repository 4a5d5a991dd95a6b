using System;
using System.Linq;
using DRWPF.SydeRio;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The symbol-metrics table that every notehead, mark, tail and text mark is sized from.
    /// </summary>
    public class VisualTests
    {
        [Fact]
        public void SymbolMetricsTableHasAFullRowForEveryKeyLookedUp()
        {
            // Read under the name ResourcesForControls asks for, and split as
            // DrawingParamsHolder_Control.GenerateDictionary splits it: a header row, then key,
            // description and 17-column state blocks whose first one every lookup falls back on.
            var resources = new System.Resources.ResourceManager("Publisher.ControlLibrary.ResourcesForControls", typeof(TabDelimited).Assembly);
            string[][] rows = TabDelimited.readTabDelimitedFile_string(resources.GetString("ControlImageInfo"));
            var byKey = rows.Skip(1).ToDictionary(a => a[0]);

            var keys = Enum.GetValues(typeof(Symbol)).Cast<Enum>()
                .Concat(Enum.GetValues(typeof(MarkType)).Cast<Enum>())
                .Concat(Enum.GetValues(typeof(TailType)).Cast<Enum>())
                .Select(a => a.ToDeclaredName())
                .Concat(Enum.GetValues(typeof(TextMarkType)).Cast<Enum>().Select(a => "TextMark_" + a.ToDeclaredName()))
                .Concat(new[] { "Stem", "StaveBracket_Square", "StaveBracket_Curly" })
                .Concat(Enumerable.Range(0, 10).Select(a => "Num" + a));
            foreach (string key in keys)
            {
                Assert.True(byKey.TryGetValue(key, out string[] row), key);
                Assert.Equal("CatchAll", row[2]);
                Assert.Equal(19, row.Length);
                Assert.All(row.Skip(3), a => float.Parse(a, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
