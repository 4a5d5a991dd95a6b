/*
 * Holds per-document notation defaults that protobuf serialises as fields 1 to 7, plus two derived
 * read-only directions. CreateNew gives the starting values, and DeepClone copies the instance
 * member by member.
 */
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class MusoSettings : IDeepCloneable
    {
        private StemDirection _fermataStemDirection;
        private AboveBelowAuto _tupletsRelativeToStave;
        private StemDirection _crescendoDefaultSD;
        private bool _tuplateBracketsRangeOverLeftMostGracenotes;
        private bool _allowBarNumbers;
        private bool _bracketedToPrevStave_Sq;
        private bool _bracketedToPrevStave_Curly;
        
        [ProtoMember(1)] public StemDirection FermataStemDirection { get => _fermataStemDirection; set => _fermataStemDirection = value; }
        /// <summary>
        /// Maps the fermata's stem direction to the opposite arrange direction: Down gives Up, and
        /// every other value gives Down. With the CreateNew default of Down, this yields Up.
        /// </summary>
        public AutoArrangeDirection FermataAAD { get => FermataStemDirection == StemDirection.Down ? AutoArrangeDirection.Up : AutoArrangeDirection.Down; }

        [ProtoMember(2)] public AboveBelowAuto TupletsRelativeToStave { get => _tupletsRelativeToStave; set => _tupletsRelativeToStave = value; }
        
        [ProtoMember(3)] public StemDirection CrescendoDefaultSD { get => _crescendoDefaultSD; set => _crescendoDefaultSD = value; }
        /// <summary>
        /// Uses the same inversion as FermataAAD. The CreateNew default crescendo direction of Up
        /// therefore yields Down.
        /// </summary>
        public AutoArrangeDirection CrescendoDefaultAAD { get => CrescendoDefaultSD == StemDirection.Down ? AutoArrangeDirection.Up : AutoArrangeDirection.Down; }
                
        [ProtoMember(4)] public bool TuplateBracketsRangeOverLeftMostGracenotes { get => _tuplateBracketsRangeOverLeftMostGracenotes; set => _tuplateBracketsRangeOverLeftMostGracenotes = value; }
        [ProtoMember(5)] public bool AllowBarNumbers { get => _allowBarNumbers; set => _allowBarNumbers = value; }

        [ProtoMember(6)] public bool BracketedToPrevStave_Sq { get => _bracketedToPrevStave_Sq; set => _bracketedToPrevStave_Sq = value; }
        [ProtoMember(7)] public bool BracketedToPrevStave_Curly { get => _bracketedToPrevStave_Curly; set => _bracketedToPrevStave_Curly = value; }

        /// <summary>
        /// Sets explicit defaults: crescendo Up, fermata Down, tuplets Auto and bar numbers on,
        /// with both bracket flags and the grace-note bracket flag off. The parameterless
        /// constructor instead leaves every field at its type default.
        /// </summary>
        public static MusoSettings CreateNew()
        {
            return new MusoSettings() { _crescendoDefaultSD = StemDirection.Up, _tuplateBracketsRangeOverLeftMostGracenotes = false, _fermataStemDirection = StemDirection.Down, _tupletsRelativeToStave = AboveBelowAuto.Auto, _allowBarNumbers = true, _bracketedToPrevStave_Sq = false, _bracketedToPrevStave_Curly = false };
        }

        /// <summary>
        /// Passing true reads the square-bracket flag, and false reads the curly one.
        /// </summary>
        public bool IsBracketedToPrevious(bool sqTrueCurlyFalse)
        {
            return sqTrueCurlyFalse ? _bracketedToPrevStave_Sq : _bracketedToPrevStave_Curly;
        }
        /// <summary>
        /// MemberwiseClone makes a shallow copy of every field in one step.
        /// </summary>
        public IDeepCloneable DeepClone()
        {
            return (MusoSettings)this.MemberwiseClone();
        }
    }


}
