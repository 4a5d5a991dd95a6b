using System;
using System.Linq;
using DRWPF.SydeRio;
using DRWPF.Templates;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The rules over the score's enums, names added after the first commit included (they are
    /// other names of its members, or values of their own).
    /// </summary>
    [Collection("Session")]
    public class EnumRulesTests
    {
        [Fact]
        public void EnumRules_TakeEveryValue()
        {
            foreach (MarkType m in Enum.GetValues(typeof(MarkType)))
                Assert.True(m.MarkTypesAreRelated(m));
            Assert.All(SymbolAndEnumMethods.GetMarkTypesBarlineTypes(), b => Assert.True(b.IsBarline()));
            Assert.Equal(14, SymbolAndEnumMethods.GetMarkTypesClefTypes().Length);

            Assert.Equal(Symbol.o, Symbol.Circle.ToShortEquiv());
            Assert.Equal(Symbol.x, Symbol.X.ToShortEquiv());

            Assert.Equal(Template_PageType.EvenPages, GenMethods.GetNextEnum(Template_PageType.FirstPage));
        }

        [Fact]
        public void SharpsFlatsAndKeySignatures_MoveThePitchTheirWay()
        {
            var bars = Score.Bars(Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            // E4, F4 and B4 in C major; a smaller Pitch is higher (PitchMethods_Base.ToHigherPitch).
            Notehead e = Automation.AddNote(bars[0], 1, (sbyte)(c4 - 2), Symbol.o), f = Automation.AddNote(bars[0], 2, (sbyte)(c4 - 3), Symbol.o),
                b = Automation.AddNote(bars[0], 3, (sbyte)(c4 - 6), Symbol.o);
            Pitch e4 = e.GetPitch(), f4 = f.GetPitch(), b4 = b.GetPitch();
            Automation.ApplyMark(MarkType.Sharp, new MusObj_NoteType[] { e });
            Automation.ApplyMark(MarkType.Flat, new MusObj_NoteType[] { b });
            // Insert > Key signature at the picked beat 1 of bars 2 (G major) and 3 (F major).
            Score.Picked(() => Score.Internal(typeof(Automation), "AddKeySignature", KeySigType.G_e, bars[1], 1, 1f, false));
            Score.Picked(() => Score.Internal(typeof(Automation), "AddKeySignature", KeySigType.F_d, bars[2], 2, 1f, false));
            Notehead fInG = Automation.AddNote(bars[1], 2, f.line, Symbol.o), bInF = Automation.AddNote(bars[2], 2, b.line, Symbol.o);

            Assert.Equal(new[] { e4 - 1, b4 + 1, f4 - 1, b4 + 1 }, new[] { e.GetPitch(), b.GetPitch(), fInG.GetPitch(), bInF.GetPitch() });
        }
    }
}
