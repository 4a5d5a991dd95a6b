using System;
using System.Linq;
using DRWPF.SydeRio;
using DRWPF.Templates;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The rules over the score's enums take every value of them, names added after the first
    /// commit included (they are other names of its members, or values of their own).
    /// </summary>
    public class EnumRulesTests
    {
        [Fact]
        public void EnumRules_TakeEveryValue()
        {
            foreach (MarkType m in Enum.GetValues(typeof(MarkType)))
            {
                m.ToMarkClass();
                m.IsClef();
                m.IsStandalone();
                m.IsAccidental();
                Assert.True(m.MarkTypesAreRelated(m));
                Mark.MarkType2AutoArrangeDir_Default(m, true);
            }
            Assert.All(SymbolAndEnumMethods.GetMarkTypesBarlineTypes(), b => Assert.True(b.IsBarline()));
            Assert.Equal(14, SymbolAndEnumMethods.GetMarkTypesClefTypes().Length);

            foreach (Symbol s in Enum.GetValues(typeof(Symbol)))
            {
                s.IsRest();
                s.ShouldHaveAStalk();
                s.ToShortEquiv();
            }
            Assert.Equal(Symbol.o, Symbol.Circle.ToShortEquiv());
            Assert.Equal(Symbol.x, Symbol.X.ToShortEquiv());

            foreach (TailType t in Enum.GetValues(typeof(TailType)))
            {
                Tail.TailTypeIsRoll(t);
                Tail.TailTypeIsStandardType(t);
            }

            Assert.Equal(Template_PageType.EvenPages, GenMethods.GetNextEnum(Template_PageType.FirstPage));
        }
    }
}
