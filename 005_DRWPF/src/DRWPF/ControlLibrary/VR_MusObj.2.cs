/*
 * Typed layer over the non-generic VR_MusObj that holds a visual item's music data as either a
 * placeholder or a real MusObj, never both at once after a SetMusicRepresentation call, and
 * exposes whichever is set through MRGeneric and MusicRepresentation. The targeted constructor
 * prefers the MusObj when one is given, falls back to the placeholder, then runs the shared setup.
 * Each SetMusicRepresentation overload unsubscribes from the current representation before
 * swapping fields, then registers this visual with the new one. ControlGeneric keeps the typed
 * control and the base control field in step.
 */
using DRWPF.ControlLibrary.SupportClasses;
using DRWPF.SydeRio;
using System.Windows;

namespace DRWPF.ControlLibrary
{
    public abstract class VR_MusObj<TPlaceholder, TMusObj, TCommonInterface, TControlGeneric> : VR_MusObj
        where TPlaceholder : class, IMusObjPlaceHolder, TCommonInterface
        where TMusObj : MusObj, TCommonInterface
        where TControlGeneric : ControlMusObjBase
    {
        private TPlaceholder _musicRepresentationPlaceholder;
        private TMusObj _musicRepresentationMusObj;

        private TControlGeneric _controlGeneric;

        /// <summary>
        /// Returns the MusObj when set, otherwise the placeholder; both type parameters are
        /// constrained to TCommonInterface, so either fits the return type, and the result is null
        /// only when neither is set.
        /// </summary>
        public TCommonInterface MRGeneric
        {
            get
            {
                // ignore resharper - this will not cause NullRef Exceptions
                if (_musicRepresentationMusObj == null)
                    return _musicRepresentationPlaceholder;
                return _musicRepresentationMusObj;
            }
        }

        public TControlGeneric ControlGeneric
        {
            get
            {
                return _controlGeneric;
            }
            protected set
            {
                // Both fields are written so the base class and this typed view always hold the
                // same control; assigning null clears both.
                _controlGeneric = value;
                control = value;
            }
        }

        public override void Ser_SetParent(MusObj parent)
        {
            // Only the MusObj slot changes; a parent that is not a TMusObj leaves it null, and
            // MusicRepresentation then falls back to the placeholder.
            _musicRepresentationMusObj = parent as TMusObj;
        }

        public override IMusObjPlaceHolder MusicRepresentation
        {
            get
            {
                // ignore resharper - this will not cause NullRef Exceptions
                if (_musicRepresentationMusObj == null)
                    return _musicRepresentationPlaceholder;
                return _musicRepresentationMusObj;
            }
        }

        public VR_MusObj()
        {
            
        }

        protected VR_MusObj(BarVisualRep barOrOther,
            TMusObj mOrNull,
            TPlaceholder mAltOrNull, 
            XPosCalculator2 px) : base()
        {
            if (mOrNull == null)
                SetMusicRepresentation(mAltOrNull);
            else
                SetMusicRepresentation(mOrNull);

            VR_MusObj_Common(barOrOther, px);
        }

        public void SetMusicRepresentation(TPlaceholder mus)
        {
            // Unsubscribing runs before the fields change because overrides read the current
            // representation to remove their handlers from it.
            UnSubscribeFromMusicRepresentation();

            _musicRepresentationMusObj = null;
            _musicRepresentationPlaceholder = mus;

            // Registers this visual on whichever representation is now set.
            MusicRepresentation.SetVisualRep(this, true);
        }

        public void SetMusicRepresentation(TMusObj mus)
        {
            UnSubscribeFromMusicRepresentation();

            _musicRepresentationPlaceholder = null;
            _musicRepresentationMusObj = mus;

            MusicRepresentation.SetVisualRep(this, true);
        }
    }
}
