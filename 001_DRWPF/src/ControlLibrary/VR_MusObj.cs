/*
 * Links a visual representation to its music data, held as either a real music object or a
 * placeholder, and to the control that draws it. Each SetMusicRepresentation overload unsubscribes
 * from the old source, clears the other field, stores the new source and registers this object as
 * its visual rep. MRGeneric and MusicRepresentation both return the music object when one is set
 * and otherwise the placeholder. ControlGeneric keeps the typed control and the base control field
 * in step.
 */
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	public abstract class VR_MusObj<TPlaceholder, TMusObj, TCommonInterface, TControlGeneric> : VR_MusObj
		where TPlaceholder : class, IMusObjPlaceHolder, TCommonInterface
		where TMusObj : MusObj, TCommonInterface
		where TControlGeneric : ControlMusObjBase

	{
		private TPlaceholder _musicRepresentationPlaceholder = null;
		private TMusObj _musicRepresentationMusObj = null;
		/// <summary>
		/// Same choice as MusicRepresentation, but typed to the interface both kinds share, so
		/// callers can use members such as Height without knowing which kind is held.
		/// </summary>
		public TCommonInterface MRGeneric
		{ get => (_musicRepresentationMusObj == null) ? (TCommonInterface)(object)_musicRepresentationPlaceholder : (TCommonInterface)(object)_musicRepresentationMusObj; }

		private TControlGeneric _controlGeneric;
		public TControlGeneric ControlGeneric
		{
			get
			{
				return _controlGeneric;
			}
			protected set
			{
				_controlGeneric = value;
				// Writing the base control field as well lets base-class code that reads control
				// see the same instance as ControlGeneric.
				control = value;
			}
		}

		/// <summary>
		/// Should only be called against objects by the serialiser.
		/// </summary>
		public override void Ser_SetParent(MusObj parent)
		{
			// The as cast gives null for a parent of another type, and the getters then fall back
			// to the placeholder field.
			_musicRepresentationMusObj = parent as TMusObj;
		}

		public override IMusObjPlaceHolder MusicRepresentation
		{
			get { return ((_musicRepresentationMusObj == null) ? (IMusObjPlaceHolder)_musicRepresentationPlaceholder : (IMusObjPlaceHolder)_musicRepresentationMusObj); }
		}

		public VR_MusObj() { }

		protected VR_MusObj(BarVisualRep barOrOther, TMusObj mOrNull, TPlaceholder mAltOrNull, XPosCalculator2 px)
		{
			// A given music object takes precedence over the placeholder.
			if (mOrNull == null) SetMusicRepresentation(mAltOrNull);
			else SetMusicRepresentation(mOrNull);

			VR_MusObj_Common(barOrOther, px);

		}

		public void SetMusicRepresentation(TPlaceholder mus)
		{
			// Unsubscribing must come first, because the override reads MusicRepresentation to
			// detach handlers from the old source before the fields change.
			UnSubscribeFromMusicRepresentation();
			_musicRepresentationMusObj = null;
			_musicRepresentationPlaceholder = mus;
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
