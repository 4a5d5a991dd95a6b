/*
 * Draws a note's stem, backed by either a Stem or a stem placeholder. Controls come from one of
 * two per-thread generators: the guide generator for placeholders, the main one otherwise.
 * RecycleControl returns each control to the generator chosen by the same test. Stem height tracks
 * the music object's height plus HeightExtendedByMatchHeight, kept current through the
 * HeightChanged subscription and followed by an AOI recalculation. Protobuf hooks pack state into
 * Ser_Patch before serialising and apply it afterwards.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using DRWPF.SydeRio;
using System.Windows;

namespace DRWPF.ControlLibrary
{
	[ProtoBuf.ProtoContract]
	public class VR_Stem : VR_MusObj_NoteType<MusObjPlaceHolder_Stem, Stem, IMusObjPlaceHolder_StemExtension, StemControl>
	{
		#region ControlGenerator

		/// <summary>
		/// Control generator for VR_Stem.
		/// </summary>
		[ThreadStatic]
		static ItemControlGenerator<StemControl, VR_Stem> _controlGenerator;
		/// <summary>
		/// Control generator for VR_Stem.
		/// </summary>
		static public ItemControlGenerator<StemControl, VR_Stem> ControlGenerator
		{
			get
			{
				// The backing field is ThreadStatic, so each thread lazily builds its own
				// generator on first read.
				return _controlGenerator ?? (_controlGenerator = new ItemControlGenerator<StemControl, VR_Stem>() { RecordItemsGivenContainer = false });
			}

			set
			{
				_controlGenerator = value;
			}
		}

		/// <summary>
		/// Control generator for VR_Stem. For placeholders only.
		/// </summary>
		[ThreadStatic]
		static ItemControlGenerator<StemControl, VR_Stem> _controlGenerator_Guide;
		/// <summary>
		/// Control generator for VR_Stem. For placeholders only.
		/// </summary>
		static public ItemControlGenerator<StemControl, VR_Stem> ControlGenerator_Guide
		{
			get
			{
				// A separate generator keeps placeholder controls apart from real ones;
				// RecycleControl uses the same placeholder test to return them here.
				return _controlGenerator_Guide ?? (_controlGenerator_Guide = new ItemControlGenerator<StemControl, VR_Stem>() { RecordItemsGivenContainer = false });
			}

			set
			{
				_controlGenerator_Guide = value;
			}
		}
		#endregion



		protected override DockToParentMode DockToParent
		{
            get { return DockToParentMode.DockToParent; }
		}

		#region heightExtendedByMatchHeight
		private double heightExtendedBy;
		private int heightExtendedByMatchHeight;
		public int HeightExtendedByMatchHeight
		{
			get { return heightExtendedByMatchHeight; }
			set
			{
				if (value != heightExtendedByMatchHeight)
				{
					// Example: going from 2 to 5 gives 3. The int overload ignores this delta and
					// recomputes the full height from MRGeneric.Height.
					int lengthIncreasedBy = value - heightExtendedByMatchHeight;
					heightExtendedByMatchHeight = value;
					StemHeightChanged(lengthIncreasedBy);
				}
			}
		}


		internal float HeightOffsetFromLine_LastSaved = 0;

		#endregion

		#region AOI not based on ImageInfo
		protected override Boolean invalidateArrangeIfAOIMoves
		{
			get { return true; }
		}
		protected override Rectangle_ControlAOI CalcAOISize_Override()
		{
			Rectangle_ControlAOI aoir = base.CalcAOISize_Override();
			// The base size is overridden with the stem's current Height, so both bounds and AOI
			// stretch with the stem while the width is left as computed.
			if (aoir.Bounds.Height != Height)
			{
				aoir.Bounds.Height = Height;
				aoir.AOI.Height = Height;
			}
			return aoir;
		}
		#endregion

		public override Boolean RecyclesControl
		{
			get { return true; }
		}

		#region serialisation
		[ProtoBuf.ProtoAfterDeserialization]
        public override void PostDes()
		{
			// The patch is applied and then cleared, so it does not stay on the object after
			// loading.
			Ser_ApplyPatch(Ser_Patch);
			Ser_Patch = null;
		}

		[ProtoBuf.ProtoMember(1, IsRequired = false)]
		public Serialisation_VRMusObjPatch Ser_Patch;
		[ProtoBuf.ProtoBeforeSerialization]
        public override void PreDes()
		{
            // The snapshot is taken from the live object just before protobuf writes Ser_Patch.
            Ser_Patch = new Serialisation_VRMusObjPatch(this);
			
		}
		#endregion serialisation

		public VR_Stem() { }

		public VR_Stem(BarVisualRep barOrOther, Stem stem, MusObjPlaceHolder_Stem s, XPosCalculator2 px)
			: base(barOrOther, stem, s, px)
		{
			// Runs after the base constructor has set the representation, so the parent container
			// can resolve tail and control for this stem.
			ParentContainer.RequestTailAndControlForControl(this);
		}


		public override ControlMusObjBase GenerateControlAndAttach()
		{

			StemControl control;
			bool created;
			// Placeholder-backed stems draw with guide controls.
			if (MusicRepresentation is MusObjPlaceHolder)
			{
				control = ControlGenerator_Guide.GetOrGenerateNext(this, out created);
			}
			else
			{
				control = ControlGenerator.GetOrGenerateNext(this, out created);
			}



			return control;

		}

		void StemHeightChanged(object sender, EventArgs_ChangedGeneric<int> e)
		{
			//Note e (from MR's PropertyChanges does not account for HeightExtendedByMatchHeight

			StemHeightChanged(e.oldValue - e.newValue);
		}
		private void StemHeightChanged(int lengthIncreasedBy)
		{
			// Example: MR height 30 with 4 extra gives 34. Height and the AOI are only updated
			// when the value actually changes.
			double newHeight = MRGeneric.Height + HeightExtendedByMatchHeight;
			if (Height != newHeight)
			{
				Height = newHeight;
				CalcAOI();
			}
		}

		protected override void SetUpAOIInitialStarted()
		{
			base.SetUpAOIInitialStarted();
			// Initial width comes from the session's stem width and height from the music data, as
			// in SetUpAOI_Initial_SetSize.
			this.Width = GetSession().P.stemWidth;
			this.Height = MRGeneric.Height;
		}
		protected override void SetUpAOI_Initial_SetSize()
		{
			this.Width = GetSession().P.stemWidth;
			this.Height = MRGeneric.Height;
		}

		public Point GetNoteheadAttachmentPosition()
		{
			// The notehead sits at the bottom of an up stem and at the top otherwise, centred
			// horizontally in the AOI.
			double yPos = (MusicRepresentation.GetStemDirection() != StemDirection.Up) ? AreaOfInfluenceDouble.AOI.Top : AreaOfInfluenceDouble.AOI.Bottom;

			return new Point(AreaOfInfluenceDouble.AOI.Left + AreaOfInfluenceDouble.AOI.Width / 2, yPos);
		}

		protected override string[] GetAllStatesRelevantToAOIAndBounds()
		{
			return new string[] { };
		}

		public override void SetImageInfo()
		{
			// The image is picked by the "Stem" name at grace-note or normal size; it is refreshed
			// on stem direction change before the base handler runs.
			imageInfo = GetSession().P.GetImageInfo_NoModifiers("Stem", MusicRepresentation.IsGraceNoteSize);
		}


		protected override void MRStemDirChanged(object sender, EventArgs_Generic<StemDirection> newBeat)
		{
			SetImageInfo();

			base.MRStemDirChanged(sender, newBeat);
		}

		internal override float GetChildBindPositionY()
		{
			return imageInfo.BindY_Child(AreaOfInfluence.Top, (float)AreaOfInfluence.Height, MusicRepresentation.GetStemDirection());
		}

		public Point GetTailBindingPos_RelativeToAOI()
		{
			// The tail binds at the end opposite the notehead: the top plus heightExtendedBy for
			// an up stem, the bottom minus it otherwise.
			double yPos = StemDir != StemDirection.Up ? AreaOfInfluenceDouble.AOI.Bottom - heightExtendedBy : AreaOfInfluenceDouble.AOI.Top + heightExtendedBy;
			return new Point(AreaOfInfluenceDouble.AOI.Left + AreaOfInfluenceDouble.AOI.Width / 2, yPos);
		}



		#region Subscription
		protected override void SubcribeToMusicRepresentation()
		{
			base.SubcribeToMusicRepresentation();
			// MRGeneric returns the same object as MusicRepresentation, so the null check also
			// guards the event subscription.
			if (MusicRepresentation != null) MRGeneric.HeightChanged += StemHeightChanged;

		}
		protected override void UnSubscribeFromMusicRepresentation()
		{
			base.UnSubscribeFromMusicRepresentation();
			if (MusicRepresentation != null) MRGeneric.HeightChanged -= StemHeightChanged;
		}
		#endregion

		/// <summary>
		/// Stems are not selectable, replacing the All default of the note-type base.
		/// </summary>
		protected override Selectability IsSelectable_Override() { return Selectability.None; }

		/// <summary>
		/// Note this will always be a raw positive hp.
		/// </summary>
		/// <returns></returns>
		internal float CalculateAndSaveOffsetFromLine()
		{
			float somH;
			float lineToBindTo = MusicRepresentation.GetParent().GetLocationY().Line * GetSession().P.distBetweenLines;


			if (MusicRepresentation.GetStemDirection() == StemDirection.Up)
			{
				somH = ((float)AreaOfInfluence.Bottom - lineToBindTo);
			}
			else
			{
				somH = -((float)AreaOfInfluence.Top - lineToBindTo);
			}
			HeightOffsetFromLine_LastSaved = (somH);
			return (somH);
		}
		internal bool RequiresExtendFor32NoteTail()
		{
			// True if any dependent tail extension is in the 32nd cancellation state with a
			// connected line state other than None, or is in the clipping-32 state.
			return MusicRepresentation.GetAllAOIDependants_Yield()
				.Where(a => a is IMusObjPlaceHolder_TailExtension)
				.Select(a => a as IMusObjPlaceHolder_TailExtension)
				.Where(a =>
					(a.TType == TailType.On32CancellationState && a.TailConnectedLineState32nd != TailConnectedLineState.None) ||
					  a.TType == TailType.Clipping32LevelsState
					).Any();
        }

		public override void RecycleControl()
		{
			if (Control != null)
			{
				// Returns the control to the generator chosen by the same placeholder test used in
				// GenerateControlAndAttach. Clearing ControlGeneric also clears the base control
				// field.
				if (MusicRepresentation is MusObjPlaceHolder) ControlGenerator_Guide.Recycle(this);
				else ControlGenerator.Recycle(this);
				ControlGeneric = null;
			}
		}

		internal void SetControl(StemControl v)
		{
			// Assigning through the property keeps the base control field in step.
			ControlGeneric = v;
		}
	}
}
